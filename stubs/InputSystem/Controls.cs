// Stand-in for the controls of UnityEngine.InputSystem (Unity is not available here): a device's
// buttons, keys, axes and 2D vectors, holding the state the device commands give them.
using System;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        protected InputControl(InputDevice device, string name)
        {
            this.device = device;
            this.name = name;
        }

        public string name { get; }

        public InputDevice device { get; }

        public string path => device == null ? "/" + name : $"/{device.name}/{name}";

        public override string ToString() => path;

        internal abstract object ReadValueAsObject();

        /// <summary>How far the control is actuated: 0 at rest.</summary>
        internal abstract float magnitude { get; }

        /// <summary>Sets the state (a float for axes and buttons, a Vector2 for vectors).</summary>
        internal abstract void Write(object value);

        /// <summary>Called at the start of each input update; deltas go back to zero.</summary>
        internal virtual void BeginUpdate()
        {
        }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        protected InputControl(InputDevice device, string name) : base(device, name)
        {
        }

        public abstract TValue ReadValue();

        internal override object ReadValueAsObject() => ReadValue();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float m_Value;

        public AxisControl(InputDevice device, string name) : base(device, name)
        {
        }

        public override float ReadValue() => m_Value;

        internal override float magnitude => Math.Abs(m_Value);

        internal override void Write(object value) => m_Value = Convert.ToSingle(value);
    }

    public class ButtonControl : AxisControl
    {
        /// <summary>The value at or above which the button counts as pressed.</summary>
        public const float pressPoint = 0.5f;

        int m_PressedFrame = -1;
        int m_ReleasedFrame = -1;

        public ButtonControl(InputDevice device, string name) : base(device, name)
        {
        }

        public bool isPressed => m_Value >= pressPoint;

        public bool wasPressedThisFrame => m_PressedFrame == Time.frameCount;

        public bool wasReleasedThisFrame => m_ReleasedFrame == Time.frameCount;

        internal override void Write(object value)
        {
            bool was = isPressed;
            base.Write(value);
            if (!was && isPressed)
                m_PressedFrame = Time.frameCount;
            else if (was && !isPressed)
                m_ReleasedFrame = Time.frameCount;
        }
    }

    public class KeyControl : ButtonControl
    {
        public KeyControl(InputDevice device, string name, Key key) : base(device, name)
        {
            keyCode = key;
        }

        public Key keyCode { get; }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 m_Value;
        readonly bool m_IsDelta;

        /// <param name="isDelta">A per-frame change (mouse delta, scroll): zero again at each update.</param>
        public Vector2Control(InputDevice device, string name, bool isDelta = false) : base(device, name)
        {
            m_IsDelta = isDelta;
        }

        public override Vector2 ReadValue() => m_Value;

        internal override float magnitude => m_Value.magnitude;

        internal override void Write(object value) => m_Value = (Vector2)value;

        internal override void BeginUpdate()
        {
            if (m_IsDelta)
                m_Value = Vector2.zero;
        }
    }
}
