// Stand-in for UnityEngine.InputSystem.PlayerInput (Unity is not available here): the component that
// holds a player's action asset, enables one action map at a time and keeps the control scheme in
// use ("Keyboard", "Touch").
using System;

namespace UnityEngine.InputSystem
{
    public class PlayerInput : MonoBehaviour
    {
        InputActionAsset m_Actions;
        InputActionMap m_CurrentActionMap;

        public InputActionAsset actions
        {
            get => m_Actions;
            set
            {
                if (m_Actions == value)
                    return;
                m_CurrentActionMap?.Disable();
                m_CurrentActionMap = null;
                m_Actions = value;
                if (isActiveAndEnabled)
                    ActivateDefaultMap();
            }
        }

        /// <summary>The map enabled when the component is enabled.</summary>
        public string defaultActionMap { get; set; }

        public string defaultControlScheme { get; set; }

        public string currentControlScheme { get; private set; }

        public event Action<PlayerInput> onControlsChanged;

        /// <summary>The enabled map; setting it disables the one before.</summary>
        public InputActionMap currentActionMap
        {
            get => m_CurrentActionMap;
            set
            {
                m_CurrentActionMap?.Disable();
                m_CurrentActionMap = value;
                m_CurrentActionMap?.Enable();
            }
        }

        public void SwitchCurrentActionMap(string mapNameOrId) =>
            currentActionMap = m_Actions?.FindActionMap(mapNameOrId, true);

        /// <summary>Uses the scheme from now on; onControlsChanged fires when it changes.</summary>
        public bool SwitchCurrentControlScheme(string controlScheme, params InputDevice[] devices)
        {
            if (currentControlScheme == controlScheme)
                return true;
            currentControlScheme = controlScheme;
            onControlsChanged?.Invoke(this);
            return true;
        }

        void OnEnable()
        {
            if (currentControlScheme == null)
                currentControlScheme = defaultControlScheme;
            ActivateDefaultMap();
        }

        void OnDisable() => m_CurrentActionMap?.Disable();

        void ActivateDefaultMap()
        {
            if (m_Actions == null)
                return;
            InputActionMap map = m_CurrentActionMap ??
                (string.IsNullOrEmpty(defaultActionMap) ? null : m_Actions.FindActionMap(defaultActionMap)) ??
                (m_Actions.actionMaps.Count > 0 ? m_Actions.actionMaps[0] : null);
            currentActionMap = map;
        }
    }
}
