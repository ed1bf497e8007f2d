using System;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common
{
    /// <summary>
    /// Rebinding of the player's rebindable inputs. Listeners (PlayerMovement) apply the control
    /// path of the new gamepad button or key to the action of the input type.
    /// It sits in ValdeDor.Common so that code under this namespace finds it before
    /// UnityEngine.InputSystem.InputControl.
    /// </summary>
    public static class InputControl
    {
        public enum InputType
        {
            Attack,
            Duck,
            Grab,
            Interact,
            Jump
        }

        /// <summary>
        /// Gamepad controls; each name is its Input System control name with an upper-case first
        /// letter.
        /// </summary>
        public enum GamepadType
        {
            ButtonSouth,
            ButtonEast,
            ButtonWest,
            ButtonNorth,
            LeftShoulder,
            RightShoulder,
            LeftTrigger,
            RightTrigger,
            LeftStickPress,
            RightStickPress
        }

        /// <summary>
        /// Keyboard keys; each name is its Input System control name with an upper-case first
        /// letter.
        /// </summary>
        public enum KeyboardType
        {
            Space,
            LeftCtrl,
            LeftShift,
            C,
            E,
            F,
            Q,
            R,
            X,
            Z
        }

        public static event Action<InputType, GamepadType> OnDataChangedGamepad;
        public static event Action<InputType, KeyboardType> OnDataChangedKeyboard;

        /// <summary>
        /// The Input System path of the control, e.g. ButtonSouth gives "&lt;Gamepad&gt;/buttonSouth".
        /// </summary>
        public static string GetControlPath(GamepadType control) => "<Gamepad>/" + ToControlName(control);

        /// <summary>
        /// The Input System path of the key, e.g. LeftCtrl gives "&lt;Keyboard&gt;/leftCtrl".
        /// </summary>
        public static string GetControlPath(KeyboardType control) => "<Keyboard>/" + ToControlName(control);

        /// <summary>
        /// Called when a new book is being prepared. Bindings come from the player's settings
        /// (PlayerControls applies the saved "rebinds"); no book carries bindings of its own in this
        /// build, so a book change has no input state to swap and nothing is queued on activation.
        /// </summary>
        public static void PrepareBookChange(DeferredActivation activation)
        {
        }

        private static string ToControlName(Enum control)
        {
            string name = control.ToString();
            return char.ToLowerInvariant(name[0]) + name.Substring(1);
        }
    }
}
