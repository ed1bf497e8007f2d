// Stand-in for UnityEngine.InputSystem.OnScreen.OnScreenControl (Unity is not available here): a UI
// component that feeds a value into the control its path names, as if that control were pressed.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.OnScreen
{
    public abstract class OnScreenControl : MonoBehaviour
    {
        InputControl m_Control;

        public string controlPath
        {
            get => controlPathInternal;
            set => controlPathInternal = value;
        }

        protected abstract string controlPathInternal { get; set; }

        public InputControl control => m_Control;

        protected virtual void OnEnable()
        {
            m_Control = null;
            foreach (InputControl found in InputSystem.FindControls(controlPath))
            {
                m_Control = found;
                break;
            }
        }

        /// <summary>The control goes back to rest when the on-screen control goes away.</summary>
        protected virtual void OnDisable()
        {
            if (m_Control is AxisControl)
                InputSystem.Queue(m_Control, 0f);
            else if (m_Control is Vector2Control)
                InputSystem.Queue(m_Control, Vector2.zero);
            m_Control = null;
        }

        protected void SendValueToControl<TValue>(TValue value) where TValue : struct
        {
            if (m_Control != null)
                InputSystem.Queue(m_Control, value);
        }
    }
}
