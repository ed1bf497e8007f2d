// Stand-in for UnityEngine.InputSystem.InputAction (Unity is not available here): an action with its
// bindings (control paths such as "<Keyboard>/delete", "<Mouse>/delta", and the composites 2DVector,
// 1DAxis and OneModifier), overrides, and the started/performed/canceled callbacks fired by the input
// update when its controls change.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// The input update drives each enabled action through Evaluate, which takes the most actuated
    /// binding or composite from ComputeValue and records press and release frames. It then moves
    /// the phase through Fire, which sets the phase before calling handlers and returns a canceled
    /// action to Waiting afterwards.
    /// </summary>
    public enum InputActionType
    {
        Value,
        Button,
        PassThrough
    }

    public enum InputActionPhase
    {
        Disabled,
        Waiting,
        Started,
        Performed,
        Canceled
    }

    [Serializable]
    public struct InputBinding
    {
        public string name { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string groups { get; set; }
        public string action { get; set; }
        public Guid id { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }

        /// <summary>The override if there is one, else the path.</summary>
        public string effectivePath => string.IsNullOrEmpty(overridePath) ? path : overridePath;

        public override string ToString() => isPartOfComposite ? $"{name}:{effectivePath}" : effectivePath;
    }

    public sealed class InputAction
    {
        readonly List<InputBinding> m_Bindings = new List<InputBinding>();
        object m_Value;
        bool m_Pressed;
        int m_PressedFrame = -1;
        int m_ReleasedFrame = -1;
        int m_PerformedFrame = -1;

        /// <summary>
        /// Only name, type and binding are used here; interactions, processors and
        /// expectedControlType are ignored in this stub, whereas Unity applies them to the action.
        /// </summary>
        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null,
            string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name;
            this.type = type;
            if (binding != null)
                AddBinding(binding);
        }

        public string name { get; }

        public InputActionType type { get; }

        public Guid id { get; } = Guid.NewGuid();

        public InputActionMap actionMap { get; internal set; }

        public IReadOnlyList<InputBinding> bindings => m_Bindings;

        public bool enabled { get; private set; }

        public InputActionPhase phase { get; private set; } = InputActionPhase.Disabled;

        /// <summary>The control that drives the action's value now.</summary>
        public InputControl activeControl { get; private set; }

        /// <summary>Whether performed fired this frame.</summary>
        public bool triggered => m_PerformedFrame == Time.frameCount;

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public override string ToString() => actionMap != null ? $"{actionMap.name}/{name}" : name ?? "<Unnamed>";

        public void Enable()
        {
            if (enabled)
                return;
            enabled = true;
            phase = InputActionPhase.Waiting;
            m_Value = null;
            m_Pressed = false;
            activeControl = null;
            InputSystem.s_EnabledActions.Add(this);
        }

        /// <summary>An action in progress is canceled first.</summary>
        public void Disable()
        {
            if (!enabled)
                return;
            InputSystem.s_EnabledActions.Remove(this);
            bool inProgress = phase == InputActionPhase.Started || phase == InputActionPhase.Performed;
            m_Value = null;
            m_Pressed = false;
            activeControl = null;
            if (inProgress)
                Fire(InputActionPhase.Canceled, canceled);
            enabled = false;
            phase = InputActionPhase.Disabled;
        }

        /// <summary>
        /// A stored value of another type gives default in this stub, while Unity throws
        /// InvalidOperationException when TValue does not match the bound control's value type.
        /// </summary>
        public TValue ReadValue<TValue>() where TValue : struct => m_Value is TValue value ? value : default;

        public object ReadValueAsObject() => m_Value;

        public bool IsPressed() => m_Pressed;

        public bool WasPressedThisFrame() => m_PressedFrame == Time.frameCount;

        public bool WasReleasedThisFrame() => m_ReleasedFrame == Time.frameCount;

        public bool WasPerformedThisFrame() => m_PerformedFrame == Time.frameCount;

        /// <summary>
        /// The interactions and processors arguments are dropped here, while Unity stores them on
        /// the binding. Unity also returns a BindingSyntax, which this method does not.
        /// </summary>
        public void AddBinding(string path, string interactions = null, string processors = null, string groups = null) =>
            m_Bindings.Add(new InputBinding { path = path, groups = groups, action = name, id = Guid.NewGuid() });

        /// <summary>A composite ("2DVector", "1DAxis", "OneModifier"); its parts follow through With.</summary>
        public CompositeSyntax AddCompositeBinding(string composite, string interactions = null, string processors = null)
        {
            // As in AddBinding, interactions and processors are ignored here, unlike Unity.
            m_Bindings.Add(new InputBinding { name = composite, path = composite, action = name, id = Guid.NewGuid(), isComposite = true });
            return new CompositeSyntax(this);
        }

        public struct CompositeSyntax
        {
            readonly InputAction m_Action;

            internal CompositeSyntax(InputAction action)
            {
                m_Action = action;
            }

            /// <summary>A part of the composite, e.g. With("Up", "&lt;Keyboard&gt;/w").</summary>
            public CompositeSyntax With(string name, string binding, string groups = null)
            {
                m_Action.m_Bindings.Add(new InputBinding
                {
                    name = name, path = binding, groups = groups, action = m_Action.name, id = Guid.NewGuid(), isPartOfComposite = true
                });
                return this;
            }
        }

        /// <summary>Rebinds every binding (the parts of composites, not the composites) to the new path.</summary>
        public void ApplyBindingOverride(string newPath)
        {
            for (int i = 0; i < m_Bindings.Count; i++)
            {
                if (m_Bindings[i].isComposite)
                    continue;
                InputBinding binding = m_Bindings[i];
                binding.overridePath = newPath;
                m_Bindings[i] = binding;
            }
        }

        internal void SetOverride(Guid bindingId, string overridePath)
        {
            int i = m_Bindings.FindIndex(b => b.id == bindingId);
            if (i < 0)
                return;
            InputBinding binding = m_Bindings[i];
            binding.overridePath = overridePath;
            m_Bindings[i] = binding;
        }

        internal void RemoveOverrides()
        {
            for (int i = 0; i < m_Bindings.Count; i++)
            {
                InputBinding binding = m_Bindings[i];
                binding.overridePath = null;
                m_Bindings[i] = binding;
            }
        }

        /// <summary>Reads the bound controls and fires the callbacks their change calls for.</summary>
        internal void Evaluate()
        {
            object previous = m_Value;
            m_Value = ComputeValue(out float magnitude, out InputControl control);
            activeControl = control;
            bool actuated = magnitude > 0f;
            bool wasPressed = m_Pressed;
            m_Pressed = magnitude >= ButtonControl.pressPoint;
            if (m_Pressed && !wasPressed)
                m_PressedFrame = Time.frameCount;
            else if (!m_Pressed && wasPressed)
                m_ReleasedFrame = Time.frameCount;

            switch (type)
            {
                case InputActionType.Button:
                    if (actuated && phase == InputActionPhase.Waiting)
                        Fire(InputActionPhase.Started, started);
                    if (m_Pressed && !wasPressed && phase == InputActionPhase.Started)
                        Fire(InputActionPhase.Performed, performed);
                    else if (!actuated && (phase == InputActionPhase.Started || phase == InputActionPhase.Performed))
                        Fire(InputActionPhase.Canceled, canceled);
                    break;
                case InputActionType.Value:
                    if (actuated && phase == InputActionPhase.Waiting)
                    {
                        Fire(InputActionPhase.Started, started);
                        Fire(InputActionPhase.Performed, performed);
                    }
                    else if (actuated && phase == InputActionPhase.Performed && !Equals(previous, m_Value))
                        Fire(InputActionPhase.Performed, performed);
                    else if (!actuated && (phase == InputActionPhase.Started || phase == InputActionPhase.Performed))
                        Fire(InputActionPhase.Canceled, canceled);
                    break;
                case InputActionType.PassThrough:
                    if (previous != null && !Equals(previous, m_Value))
                        Fire(InputActionPhase.Performed, performed);
                    break;
            }
        }

        void Fire(InputActionPhase newPhase, Action<CallbackContext> handlers)
        {
            if (!enabled)
                return;
            phase = newPhase;
            if (newPhase == InputActionPhase.Performed)
                m_PerformedFrame = Time.frameCount;
            var context = new CallbackContext(this, newPhase);
            if (handlers != null)
            {
                foreach (Action<CallbackContext> handler in handlers.GetInvocationList())
                {
                    try
                    {
                        handler(context);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }

            if (newPhase == InputActionPhase.Canceled && phase == InputActionPhase.Canceled)
                phase = InputActionPhase.Waiting;
        }

        /// <summary>The value of the most actuated binding (a float or a Vector2); a resting value if none is.</summary>
        object ComputeValue(out float magnitude, out InputControl control)
        {
            object best = null;
            magnitude = 0f;
            control = null;
            for (int i = 0; i < m_Bindings.Count; i++)
            {
                InputBinding binding = m_Bindings[i];
                if (binding.isPartOfComposite)
                    continue;
                if (binding.isComposite)
                {
                    int end = i + 1;
                    while (end < m_Bindings.Count && m_Bindings[end].isPartOfComposite)
                        end++;
                    object value = Composite(binding.effectivePath, i + 1, end, out float m, out InputControl c);
                    Consider(value, m, c, ref best, ref magnitude, ref control);
                    continue;
                }

                foreach (InputControl c in InputSystem.FindControls(binding.effectivePath))
                    Consider(c.ReadValueAsObject(), c.magnitude, c, ref best, ref magnitude, ref control);
            }

            return best;
        }

        static void Consider(object value, float m, InputControl c, ref object best, ref float magnitude, ref InputControl control)
        {
            if (value == null || (best != null && m <= magnitude))
                return;
            best = value;
            magnitude = m;
            control = m > 0f ? c : null;
        }

        object Composite(string kind, int from, int to, out float magnitude, out InputControl control)
        {
            control = null;
            float strongest = 0f;
            InputControl strongestControl = null;
            object bindingValue = null;
            float bindingMagnitude = 0f;

            float Part(string partName)
            {
                float result = 0f;
                for (int i = from; i < to; i++)
                {
                    if (!string.Equals(m_Bindings[i].name, partName, StringComparison.OrdinalIgnoreCase))
                        continue;
                    foreach (InputControl c in InputSystem.FindControls(m_Bindings[i].effectivePath))
                    {
                        result = Math.Max(result, c.magnitude);
                        if (c.magnitude > strongest)
                        {
                            strongest = c.magnitude;
                            strongestControl = c;
                        }
                    }
                }

                return result;
            }

            switch (kind?.ToLowerInvariant())
            {
                case "2dvector":
                case "dpad":
                {
                    var v = new Vector2(Part("right") - Part("left"), Part("up") - Part("down"));
                    if (v != Vector2.zero)
                        v = v.normalized;
                    magnitude = v.magnitude;
                    control = magnitude > 0f ? strongestControl : null;
                    return v;
                }
                case "1daxis":
                case "axis":
                {
                    float v = Part("positive") - Part("negative");
                    magnitude = Math.Abs(v);
                    control = magnitude > 0f ? strongestControl : null;
                    return v;
                }
                case "onemodifier":
                case "buttonwithonemodifier":
                {
                    bool modified = Part("modifier") >= ButtonControl.pressPoint;
                    for (int i = from; i < to; i++)
                    {
                        string part = m_Bindings[i].name;
                        if (!string.Equals(part, "binding", StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(part, "button", StringComparison.OrdinalIgnoreCase))
                            continue;
                        foreach (InputControl c in InputSystem.FindControls(m_Bindings[i].effectivePath))
                        {
                            if (bindingValue == null || c.magnitude > bindingMagnitude)
                            {
                                bindingValue = modified ? c.ReadValueAsObject() : Rest(c.ReadValueAsObject());
                                bindingMagnitude = modified ? c.magnitude : 0f;
                                control = modified && c.magnitude > 0f ? c : null;
                            }
                        }
                    }

                    magnitude = bindingMagnitude;
                    return bindingValue;
                }
                default:
                    magnitude = 0f;
                    return null;
            }
        }

        static object Rest(object value) => value is Vector2 ? Vector2.zero : 0f;

        public struct CallbackContext
        {
            readonly InputAction m_Action;
            readonly InputActionPhase m_Phase;

            internal CallbackContext(InputAction action, InputActionPhase phase)
            {
                m_Action = action;
                m_Phase = phase;
            }

            public InputAction action => m_Action;

            public InputActionPhase phase => m_Phase;

            public bool started => m_Phase == InputActionPhase.Started;

            public bool performed => m_Phase == InputActionPhase.Performed;

            public bool canceled => m_Phase == InputActionPhase.Canceled;

            public InputControl control => m_Action?.activeControl;

            public TValue ReadValue<TValue>() where TValue : struct => m_Action == null ? default : m_Action.ReadValue<TValue>();

            public override string ToString() => $"{{ action={m_Action} phase={m_Phase} }}";
        }
    }
}
