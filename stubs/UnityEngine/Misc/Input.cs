// Stand-in for the legacy UnityEngine.Input and KeyCode (Unity is not available here): the keys
// pressed this frame and the mouse position, as the device reports them; nothing is pressed unless
// the device says so.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        static int s_DownFrame = -1;

        public static Vector3 mousePosition { get; internal set; }

        /// <summary>True in the frame the key went down.</summary>
        public static bool GetKeyDown(KeyCode key) => s_DownFrame == Time.frameCount && s_Down.Contains(key);

        /// <summary>The device presses a key for the coming frame.</summary>
        internal static void PressKey(KeyCode key)
        {
            if (s_DownFrame != Time.frameCount + 1)
                s_Down.Clear();
            s_DownFrame = Time.frameCount + 1;
            s_Down.Add(key);
        }
    }
}
