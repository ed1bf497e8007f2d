using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace ValdeDor.Common.Utilities
{
  /// <summary>
  /// Static helper to ease migration from legacy Input Manager calls to the new Input System.
  /// </summary>
  /// <example>
  /// Existing: if (Input.GetKeyDown(KeyCode.Escape)) -> if (InputManager.GetButtonDown("Escape"))
  /// Existing: float horizontal = Input.GetAxis("Horizontal");
  /// </example>
  public static class InputManager
  {
    private const string HORIZONTAL_AXIS_NAME = "Horizontal";
    private const string VERTICAL_AXIS_NAME = "Vertical";
    private const string MOUSE_X_AXIS_NAME = "Mouse X";
    private const string MOUSE_Y_AXIS_NAME = "Mouse Y";
    private const string MOUSE_SCROLL_WHEEL_AXIS_NAME = "Mouse ScrollWheel";

    // Keyboard.current.<key> examples:
    // delete -> Keyboard.current.deleteKey
    // escape -> Keyboard.current.escapeKey
    // enter -> Keyboard.current.enterKey
    // space -> Keyboard.current.spaceKey
    // anyShift -> Keyboard.current.leftShiftKey or Keyboard.current.rightShiftKey
    private static readonly Dictionary<string, Key> s_keyMap = new Dictionary<string, Key>(StringComparer.OrdinalIgnoreCase)
    {
      { "Delete", Key.Delete },
      { "Backspace", Key.Backspace },
      { "Escape", Key.Escape },
      { "Esc", Key.Escape },
      { "Return", Key.Enter },
      { "Enter", Key.Enter },
      { "Space", Key.Space },
      { "Tab", Key.Tab },
      { "LeftShift", Key.LeftShift },
      { "RightShift", Key.RightShift },
      { "LeftCtrl", Key.LeftCtrl },
      { "RightCtrl", Key.RightCtrl },
      { "LeftAlt", Key.LeftAlt },
      { "RightAlt", Key.RightAlt }
    };

    // Mouse.current.<button> examples:
    // LeftMouse -> Mouse.current.leftButton
    // RightMouse -> Mouse.current.rightButton
    // MiddleMouse -> Mouse.current.middleButton
    private static readonly Dictionary<string, MouseButtonType> s_mouseButtonMap = new Dictionary<string, MouseButtonType>(StringComparer.OrdinalIgnoreCase)
    {
      { "Fire1", MouseButtonType.Left },
      { "Fire2", MouseButtonType.Right },
      { "Fire3", MouseButtonType.Middle },
      { "LeftMouse", MouseButtonType.Left },
      { "RightMouse", MouseButtonType.Right },
      { "MiddleMouse", MouseButtonType.Middle },
      { "Mouse0", MouseButtonType.Left },
      { "Mouse1", MouseButtonType.Right },
      { "Mouse2", MouseButtonType.Middle }
    };

    /// <summary>
    /// Fires once when the player presses delete this frame and the state is builder.
    /// </summary>
    public static event Action DeleteKeyPressed;

    /// <summary>
    /// Gets if either shift key is currently held.
    /// </summary>
    public static bool IsShiftHeld
    {
      get
      {
        Keyboard keyboard = Keyboard.current;
        // No keyboard connected means no shift, rather than an exception.
        if (keyboard == null)
        {
          return false;
        }

        return keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed;
      }
    }

    /// <summary>
    /// Gets if a platform multi-select modifier is currently held.
    /// macOS: left/right command.
    /// Windows and Linux: left/right control.
    /// </summary>
    public static bool IsMultiSelectModifierHeld
    {
      get
      {
        Keyboard keyboard = Keyboard.current;
        if (keyboard == null)
        {
          return false;
        }

        bool controlHeld = keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed;
        // Command only counts on macOS player or editor; on other platforms the meta keys are
        // ignored and only control counts.
        bool commandHeld = Application.platform == RuntimePlatform.OSXPlayer ||
          Application.platform == RuntimePlatform.OSXEditor;

        commandHeld = commandHeld &&
          (keyboard.leftMetaKey.isPressed || keyboard.rightMetaKey.isPressed);

        // On macOS either control or command is accepted, so control still works there too.
        return controlHeld || commandHeld;
      }
    }

    /// <summary>
    /// Static constructor that wires the input update loop.
    /// </summary>
    static InputManager()
    {
      // Runs once, on first use of any member, so the delete polling only starts after something
      // touches this class.
      Lifecycle.OnUpdate(InputUpdate);
    }

    /// <summary>
    /// Polls keyboard input and dispatches events.
    /// </summary>
    private static void InputUpdate()
    {
      // Only builder state raises the delete event; other states ignore the key entirely, so
      // listeners never see a delete press outside build mode.
      if (Singleton<StateData>.Instance.CurrentState != Constants.SystemState.Authoring)
      {
        return;
      }

      // Goes through the same name lookup as callers, so "Delete" resolves through the key map and
      // fires once per press, not while held.
      if (!GetButtonDown("Delete"))
      {
        return;
      }

      DeleteKeyPressed?.Invoke();
    }

    /// <summary>
    /// Gets a standard input axis value.
    /// </summary>
    /// <param name="axisName">Axis name such as Horizontal, Vertical, Mouse X, Mouse Y, or Mouse ScrollWheel.</param>
    /// <returns>Axis value where keyboard movement is normalized to -1 to 1.</returns>
    public static float GetAxis(string axisName)
    {
      // No smoothing is applied; this returns exactly what the raw variant does, so keyboard axes
      // jump straight between -1, 0 and 1.
      return GetAxisRaw(axisName);
    }

    /// <summary>
    /// Gets a raw standard input axis value.
    /// </summary>
    /// <param name="axisName">Axis name such as Horizontal, Vertical, Mouse X, Mouse Y, or Mouse ScrollWheel.</param>
    /// <returns>Raw axis value where keyboard movement uses -1, 0, or 1.</returns>
    public static float GetAxisRaw(string axisName)
    {
      // Null, empty or whitespace names, and any unknown name below, yield 0 rather than throwing.
      if (string.IsNullOrWhiteSpace(axisName))
      {
        return 0f;
      }

      if (axisName.Equals(HORIZONTAL_AXIS_NAME, StringComparison.OrdinalIgnoreCase))
      {
        return GetHorizontalAxis();
      }

      if (axisName.Equals(VERTICAL_AXIS_NAME, StringComparison.OrdinalIgnoreCase))
      {
        return GetVerticalAxis();
      }

      if (axisName.Equals(MOUSE_X_AXIS_NAME, StringComparison.OrdinalIgnoreCase))
      {
        // Mouse axes return the per-frame pixel delta from the input layer, not a scaled legacy
        // value.
        return GetMouseDelta().x;
      }

      if (axisName.Equals(MOUSE_Y_AXIS_NAME, StringComparison.OrdinalIgnoreCase))
      {
        return GetMouseDelta().y;
      }

      if (axisName.Equals(MOUSE_SCROLL_WHEEL_AXIS_NAME, StringComparison.OrdinalIgnoreCase))
      {
        // Only the vertical scroll component is reported; horizontal scrolling is dropped.
        return GetMouseScroll().y;
      }

      return 0f;
    }

    /// <summary>
    /// Gets if an input button is currently held.
    /// </summary>
    /// <param name="buttonName">Name such as Escape, Delete, LeftMouse, or Fire1.</param>
    /// <returns>True while the input is held.</returns>
    public static bool GetButton(string buttonName)
    {
      ButtonControl button = GetButtonControl(buttonName);
      if (button == null)
      {
        return false;
      }

      return button.isPressed;
    }

    /// <summary>
    /// Gets if an input button was pressed this frame.
    /// </summary>
    /// <param name="buttonName">Name such as Escape, Delete, LeftMouse, or Fire1.</param>
    /// <returns>True only on the frame the input starts.</returns>
    public static bool GetButtonDown(string buttonName)
    {
      ButtonControl button = GetButtonControl(buttonName);
      if (button == null)
      {
        return false;
      }

      return button.wasPressedThisFrame;
    }

    /// <summary>
    /// Gets if an input button was released this frame.
    /// </summary>
    /// <param name="buttonName">Name such as Escape, Delete, LeftMouse, or Fire1.</param>
    /// <returns>True only on the frame the input ends.</returns>
    public static bool GetButtonUp(string buttonName)
    {
      ButtonControl button = GetButtonControl(buttonName);
      if (button == null)
      {
        return false;
      }

      return button.wasReleasedThisFrame;
    }

    /// <summary>
    /// Gets the current mouse position in screen pixels.
    /// </summary>
    /// <returns>Current mouse position.</returns>
    public static Vector2 GetMouseScreenPoint()
    {
      Mouse mouse = Mouse.current;
      if (mouse == null)
      {
        return Vector2.zero;
      }

      return mouse.position.ReadValue();
    }

    /// <summary>
    /// Gets normalized horizontal keyboard movement.
    /// </summary>
    /// <returns>-1 for left, 0 for none, 1 for right.</returns>
    private static float GetHorizontalAxis()
    {
      Keyboard keyboard = Keyboard.current;
      if (keyboard == null)
      {
        return 0f;
      }

      // Left is checked first, so holding A and D together gives -1 instead of cancelling to 0.
      if (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed)
      {
        return -1f;
      }

      if (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed)
      {
        return 1f;
      }

      return 0f;
    }

    /// <summary>
    /// Gets normalized vertical keyboard movement.
    /// </summary>
    /// <returns>-1 for down, 0 for none, 1 for up.</returns>
    private static float GetVerticalAxis()
    {
      Keyboard keyboard = Keyboard.current;
      if (keyboard == null)
      {
        return 0f;
      }

      // Down is checked first, so holding S and W together gives -1 instead of 0.
      if (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed)
      {
        return -1f;
      }

      if (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed)
      {
        return 1f;
      }

      return 0f;
    }

    /// <summary>
    /// Gets the current mouse delta.
    /// </summary>
    /// <returns>Mouse movement delta for this frame.</returns>
    private static Vector2 GetMouseDelta()
    {
      Mouse mouse = Mouse.current;
      if (mouse == null)
      {
        return Vector2.zero;
      }

      return mouse.delta.ReadValue();
    }

    /// <summary>
    /// Gets the current mouse scroll delta.
    /// </summary>
    /// <returns>Mouse scroll movement for this frame.</returns>
    private static Vector2 GetMouseScroll()
    {
      Mouse mouse = Mouse.current;
      if (mouse == null)
      {
        return Vector2.zero;
      }

      return mouse.scroll.ReadValue();
    }

    /// <summary>
    /// Gets a new Input System control from a legacy input name.
    /// </summary>
    /// <param name="buttonName">Legacy input name.</param>
    /// <returns>Matching control, or null when unsupported.</returns>
    private static ButtonControl GetButtonControl(string buttonName)
    {
      if (string.IsNullOrWhiteSpace(buttonName))
      {
        return null;
      }

      // Keyboard is tried before mouse, so a name that matched both maps would always resolve to
      // the key.
      if (TryGetKeyboardButton(buttonName, out ButtonControl keyboardButton))
      {
        return keyboardButton;
      }

      if (TryGetMouseButton(buttonName, out ButtonControl mouseButton))
      {
        return mouseButton;
      }

      return null;
    }

    /// <summary>
    /// Tries to get a keyboard control from a legacy input name.
    /// </summary>
    /// <param name="buttonName">Legacy input name.</param>
    /// <param name="button">Matching button control.</param>
    /// <returns>True when matched.</returns>
    private static bool TryGetKeyboardButton(string buttonName, out ButtonControl button)
    {
      button = null;

      Keyboard keyboard = Keyboard.current;
      if (keyboard == null)
      {
        return false;
      }

      // Aliases come first so legacy names such as "Esc" or "Return" reach keys whose enum name
      // differs.
      if (s_keyMap.TryGetValue(buttonName, out Key mappedKey))
      {
        button = keyboard[mappedKey];
        return button != null;
      }

      // New Input System Key enum naming examples:
      // Delete, Enter, Space, Tab, LeftShift, RightShift, LeftCtrl, RightCtrl, LeftAlt, RightAlt
      // Letters: A, B, Q
      // Function keys: F1, F2, F3
      if (!Enum.TryParse(buttonName, true, out Key key))
      {
        return false;
      }

      // A parsed value that the keyboard has no control for yields false.
      button = keyboard[key];
      return button != null;
    }

    /// <summary>
    /// Tries to get a mouse control from a legacy input name.
    /// </summary>
    /// <param name="buttonName">Legacy input name.</param>
    /// <param name="button">Matching button control.</param>
    /// <returns>True when matched.</returns>
    private static bool TryGetMouseButton(string buttonName, out ButtonControl button)
    {
      button = null;

      Mouse mouse = Mouse.current;
      if (mouse == null)
      {
        return false;
      }

      // Mouse names must be in the map; there is no enum fallback as for keys.
      if (!s_mouseButtonMap.TryGetValue(buttonName, out MouseButtonType mouseButtonType))
      {
        return false;
      }

      button = GetMouseButton(mouse, mouseButtonType);
      return button != null;
    }

    /// <summary>
    /// Gets a specific mouse button control.
    /// </summary>
    /// <param name="mouse">Current mouse.</param>
    /// <param name="mouseButtonType">Mouse button.</param>
    /// <returns>Matching button control, or null when unsupported.</returns>
    private static ButtonControl GetMouseButton(Mouse mouse, MouseButtonType mouseButtonType)
    {
      switch (mouseButtonType)
      {
        case MouseButtonType.Left:
          return mouse.leftButton;
        case MouseButtonType.Right:
          return mouse.rightButton;
        case MouseButtonType.Middle:
          return mouse.middleButton;
        // Unreachable with the three enum values, but keeps the method total if values are added.
        default:
          return null;
      }
    }

    /// <summary>
    /// Internal tag for the mouse map so the controls are read from the current mouse at call time,
    /// not cached.
    /// </summary>
    private enum MouseButtonType
    {
      Left,
      Right,
      Middle
    }
  }
}
