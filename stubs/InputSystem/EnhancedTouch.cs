// Stand-in for UnityEngine.InputSystem.EnhancedTouch (Unity is not available here): the touch API. The
// machine here has no touchscreen, so there are no active touches and the finger events never fire.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum TouchPhase
    {
        None,
        Began,
        Moved,
        Ended,
        Canceled,
        Stationary
    }
}

namespace UnityEngine.InputSystem.EnhancedTouch
{
    public static class EnhancedTouchSupport
    {
        public static bool enabled { get; private set; }

        public static void Enable() => enabled = true;

        public static void Disable() => enabled = false;
    }

    public class Finger
    {
    }

    public struct Touch
    {
        static readonly List<Touch> s_ActiveTouches = new List<Touch>();

        public static IReadOnlyList<Touch> activeTouches => s_ActiveTouches;

        public static event Action<Finger> onFingerDown;
        public static event Action<Finger> onFingerUp;
        public static event Action<Finger> onFingerMove;

        public TouchPhase phase { get; internal set; }
        public Vector2 screenPosition { get; internal set; }
        public Vector2 startScreenPosition { get; internal set; }
        public Vector2 delta { get; internal set; }
    }
}
