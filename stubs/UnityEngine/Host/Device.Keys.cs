// Stand-in for the keyboard of the machine the player runs on (no keyboard here): the device's key
// command presses keys of the Input System's keyboard, and the legacy Input's keys of the same name,
// for one frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.Host
{
    public static partial class Device
    {
        static readonly Dictionary<string, Key> s_KeyAliases = new Dictionary<string, Key>(StringComparer.OrdinalIgnoreCase)
        {
            { "ctrl", Key.LeftCtrl }, { "control", Key.LeftCtrl }, { "shift", Key.LeftShift }, { "alt", Key.LeftAlt },
            { "cmd", Key.LeftMeta }, { "command", Key.LeftMeta }, { "meta", Key.LeftMeta }, { "esc", Key.Escape },
            { "del", Key.Delete }, { "return", Key.Enter }, { "up", Key.UpArrow }, { "down", Key.DownArrow },
            { "left", Key.LeftArrow }, { "right", Key.RightArrow }
        };

        static partial void AddKeyCommands(Dictionary<string, Func<string, string>> commands) => commands["key"] = PressKeys;

        /// <summary>
        /// key KEY[+KEY...]: the keys (Key names such as Delete, A, LeftShift, or ctrl, shift, alt, cmd,
        /// esc) go down together at the next frame, which then runs, and come up at the frame after,
        /// so the actions bound to them fire started and performed, then canceled.
        /// </summary>
        static string PressKeys(string arg)
        {
            var keys = new List<KeyControl>();
            foreach (string name in arg.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                Key key;
                if (name.Length == 1 && char.IsDigit(name[0]))
                    key = name[0] == '0' ? Key.Digit0 : Key.Digit1 + (name[0] - '1');
                else if (!s_KeyAliases.TryGetValue(name, out key) && (!Enum.TryParse(name, true, out key) || name.All(char.IsDigit)))
                    return $"unknown key: {name}\n";
                KeyControl control = Keyboard.current[key];
                if (control == null)
                    return $"unknown key: {name}\n";
                keys.Add(control);
            }

            if (keys.Count == 0)
                return "key: no key given\n";
            foreach (KeyControl control in keys)
            {
                UnityEngine.InputSystem.InputSystem.Queue(control, 1f);
                if (Enum.TryParse(control.keyCode.ToString(), out KeyCode legacy))
                    Input.PressKey(legacy);
            }

            Player.Frame();
            foreach (KeyControl control in keys)
                UnityEngine.InputSystem.InputSystem.Queue(control, 0f);
            return "";
        }
    }
}
