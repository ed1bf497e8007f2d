// Stand-in for the devices of UnityEngine.InputSystem (Unity is not available here): the keyboard and
// mouse of the machine. The device's key command presses keys; the pointer commands move the mouse
// and press its buttons through the internal setters of Mouse.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Keyboard makes one KeyControl per Key value at construction and stores it at the enum's
    /// integer index. Mouse registers its six controls up front and changes them only through
    /// closures queued for the next input update.
    /// </summary>
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert,
        Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class InputDevice
    {
        readonly List<InputControl> m_Controls = new List<InputControl>();
        readonly string[] m_Layouts;

        internal InputDevice(string name, params string[] layouts)
        {
            this.name = name;
            m_Layouts = layouts;
        }

        public string name { get; }

        public bool enabled { get; internal set; } = true;

        public bool added { get; internal set; }

        public IReadOnlyList<InputControl> allControls => m_Controls;

        public override string ToString() => name;

        protected T Add<T>(T control) where T : InputControl
        {
            m_Controls.Add(control);
            return control;
        }

        internal bool IsLayout(string layout) => Array.Exists(m_Layouts, l => string.Equals(l, layout, StringComparison.OrdinalIgnoreCase));

        internal InputControl FindControl(string controlName) =>
            m_Controls.Find(c => string.Equals(c.name, controlName, StringComparison.OrdinalIgnoreCase));
    }

    public class Keyboard : InputDevice
    {
        readonly KeyControl[] m_Keys;

        internal Keyboard() : base("Keyboard", "Keyboard")
        {
            Key[] keys = (Key[])Enum.GetValues(typeof(Key));
            m_Keys = new KeyControl[keys.Length];
            foreach (Key key in keys)
            {
                // Slot 0 stays null, so the indexer gives null for Key.None and for values past
                // F12 in this stub, unlike Unity's Keyboard indexer, which throws
                // ArgumentOutOfRangeException.
                if (key != Key.None)
                    m_Keys[(int)key] = Add(new KeyControl(this, ControlName(key), key));
            }
        }

        public static Keyboard current => InputSystem.s_Keyboard;

        /// <summary>The key's control, or null for Key.None.</summary>
        public KeyControl this[Key key] => (int)key >= 0 && (int)key < m_Keys.Length ? m_Keys[(int)key] : null;

        public KeyControl aKey => this[Key.A];
        public KeyControl dKey => this[Key.D];
        public KeyControl sKey => this[Key.S];
        public KeyControl wKey => this[Key.W];
        public KeyControl deleteKey => this[Key.Delete];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl leftMetaKey => this[Key.LeftMeta];
        public KeyControl rightMetaKey => this[Key.RightMeta];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];

        /// <summary>The name in binding paths: "a", "1", "leftShift", "numpadEnter".</summary>
        static string ControlName(Key key)
        {
            string name = key.ToString();
            if (name.StartsWith("Digit", StringComparison.Ordinal))
                return name.Substring(5);
            return char.ToLowerInvariant(name[0]) + name.Substring(1);
        }
    }

    public class Mouse : InputDevice
    {
        /// <summary>
        /// Unlike Unity's Mouse, which derives from Pointer, this class derives straight from
        /// InputDevice and counts as a pointer only through the "Pointer" layout name.
        /// </summary>
        internal Mouse() : base("Mouse", "Mouse", "Pointer")
        {
            position = Add(new Vector2Control(this, "position"));
            delta = Add(new Vector2Control(this, "delta", true));
            scroll = Add(new Vector2Control(this, "scroll", true));
            leftButton = Add(new ButtonControl(this, "leftButton"));
            rightButton = Add(new ButtonControl(this, "rightButton"));
            middleButton = Add(new ButtonControl(this, "middleButton"));
        }

        public static Mouse current => InputSystem.s_Mouse;

        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }

        /// <summary>Moves the pointer to a screen position at the next input update; delta adds the move.</summary>
        internal void MoveTo(Vector2 screenPosition) => InputSystem.Queue(this, () =>
        {
            delta.m_Value += screenPosition - position.m_Value;
            position.m_Value = screenPosition;
        });

        /// <summary>Presses or releases leftButton, rightButton or middleButton at the next input update.</summary>
        internal void SetButton(ButtonControl button, bool down) => InputSystem.Queue(this, () => button.Write(down ? 1f : 0f));

        /// <summary>Scrolls by the given amount at the next input update.</summary>
        internal void AddScroll(Vector2 amount) => InputSystem.Queue(this, () => scroll.m_Value += amount);
    }
}
