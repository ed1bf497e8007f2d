// Stand-in for UnityEngine.InputSystem.InputSystem (Unity is not available here): the devices (one
// keyboard, one mouse), their enabling, and the input update that the player runs at the start of
// each frame: state changes queued by the device commands are applied in order, and after each one
// the enabled actions fire started, performed and canceled.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum InputDeviceChange
    {
        Added,
        Removed,
        Disconnected,
        Reconnected,
        Enabled,
        Disabled
    }

    public static class InputSystem
    {
        internal static readonly Keyboard s_Keyboard = new Keyboard();
        internal static readonly Mouse s_Mouse = new Mouse();
        static readonly List<InputDevice> s_Devices = new List<InputDevice> { s_Keyboard, s_Mouse };
        static readonly List<(InputDevice device, Action change)> s_Queue = new List<(InputDevice, Action)>();
        internal static readonly List<InputAction> s_EnabledActions = new List<InputAction>();

        static InputSystem()
        {
            foreach (InputDevice device in s_Devices)
                device.added = true;
            Host.Player.BeforeFrame += Update;
        }

        public static IReadOnlyList<InputDevice> devices => s_Devices;

        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;

        /// <summary>A disabled device gives no input: its controls go back to rest and its state changes are dropped.</summary>
        public static void DisableDevice(InputDevice device, bool sendChangeEvent = false)
        {
            if (!device.enabled)
                return;
            device.enabled = false;
            foreach (InputControl control in device.allControls)
            {
                if (control is Controls.AxisControl)
                    control.Write(0f);
            }

            Evaluate();
            if (sendChangeEvent)
                onDeviceChange?.Invoke(device, InputDeviceChange.Disabled);
        }

        public static void EnableDevice(InputDevice device)
        {
            if (device.enabled)
                return;
            device.enabled = true;
            onDeviceChange?.Invoke(device, InputDeviceChange.Enabled);
        }

        /// <summary>A state change of the device, applied at the next input update.</summary>
        internal static void Queue(InputDevice device, Action change) => s_Queue.Add((device, change));

        /// <summary>Sets a control's state at the next input update (keys, on-screen controls).</summary>
        internal static void Queue(InputControl control, object value) => Queue(control.device, () => control.Write(value));

        /// <summary>The input update, run by the player at the start of each frame.</summary>
        static void Update()
        {
            foreach (InputDevice device in s_Devices)
            {
                foreach (InputControl control in device.allControls)
                    control.BeginUpdate();
            }

            // With new state to apply, the deltas go straight to it (no cancel in between).
            if (s_Queue.Count == 0)
                Evaluate();
            (InputDevice device, Action change)[] queued = s_Queue.ToArray();
            s_Queue.Clear();
            foreach ((InputDevice device, Action change) in queued)
            {
                if (!device.enabled)
                    continue;
                change();
                Evaluate();
            }
        }

        static void Evaluate()
        {
            foreach (InputAction action in s_EnabledActions.ToArray())
                action.Evaluate();
        }

        /// <summary>The controls of enabled devices that a binding path names, e.g. "&lt;Keyboard&gt;/delete", "&lt;Mouse&gt;/delta".</summary>
        internal static IEnumerable<InputControl> FindControls(string path)
        {
            if (string.IsNullOrEmpty(path) || !path.StartsWith("<"))
                return Enumerable.Empty<InputControl>();
            int close = path.IndexOf('>');
            int slash = path.IndexOf('/', close + 1);
            if (close < 0 || slash < 0)
                return Enumerable.Empty<InputControl>();
            string layout = path.Substring(1, close - 1);
            string controlName = path.Substring(slash + 1);
            return s_Devices.Where(d => d.enabled && d.IsLayout(layout))
                .Select(d => d.FindControl(controlName)).Where(c => c != null);
        }
    }
}
