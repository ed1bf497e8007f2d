/*
 * Number-field controls for vector params, mapping one NumberInput to each component of a Vector2,
 * Vector3 or Vector4. Whenever any input changes, the whole vector is rebuilt from all inputs and
 * raised through UIValueChanged. Edit-session start and end run the base class's GetInitialValue
 * and RecordChange. UpdateUI writes the current value back without notifying and skips any focused
 * input, so typing is not overwritten and no change event loops back. The Vector2 control adds an
 * optional fixed-ratio toggle that scales both axes from a snapshot, and the Vector3 control can
 * reorder axes through BuilderAxisConvention.
 */
using System;
using ValdeDor.Common.Utilities.UI.UGUIWrappers;
using Toggle = UnityEngine.UI.Toggle;
using ValdeDor.Common.Utilities.UI.Binding;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI.ParamControls
{
    /// <summary>
    /// Supports an IParam{Vector2} where each axis is a distinct endpoint.
    /// </summary>
    public class Vector2TextControl : ParamControl<Vector2>, INotifyEditSession
    {

        /// <summary>
        /// Inputs for the x and y components; both are required and must be distinct objects.
        /// </summary>
        [SerializeField] private NumberInput x = default;
        [SerializeField] private NumberInput y = default;
        /// <summary>
        /// Optional; when absent the two axes are always independent.
        /// </summary>
        [SerializeField] private Toggle _toggleFixedRatio = default;

        /// <summary>
        /// Raised once per underlying input session, after the ratio snapshot is taken.
        /// </summary>
        public event EventHandler EditSessionBeginning;
        public event EventHandler EditSessionEnded;
        private readonly UnityEvent<Vector2> uiValueChanged = new UnityEvent<Vector2>();
        public override UnityEvent<Vector2> UIValueChanged { get { return uiValueChanged; } }
        /// <summary>
        /// Snapshot that fixed-ratio scaling multiplies; retaken when an edit session begins, when
        /// binding to a ratio target, and when the toggle flips.
        /// </summary>
        private Vector2 _fixedRatioStart = Vector2.one;
        /// <summary>
        /// Object whose ShouldMaintainFixedRatio flag the toggle mirrors; null means ratio locking
        /// never applies.
        /// </summary>
        private IHaveFixedRatio _fixedRatioTarget;

        protected override void Awake()
        {
            base.Awake();
            Check.Dependency(this, x);
            Check.Dependency(this, y);
            // A shared reference is only logged; setup continues.
            if (x == y)
            {
                Debug.LogError(string.Format("{0}: The x and y inputs have the same reference.", GetType()));
            }
            // Both inputs use the same handlers; sender tells AdaptUIEvent and GetFixedRatioValue
            // which axis was edited.
            x.EditSessionBeginning += BeginEditSession;
            x.PropertyChanged += AdaptUIEvent;
            x.EditSessionEnded += EndEditSession;
            y.EditSessionBeginning += BeginEditSession;
            y.PropertyChanged += AdaptUIEvent;
            y.EditSessionEnded += EndEditSession;
            if (_toggleFixedRatio != null)
            {
                _toggleFixedRatio.onValueChanged.AddListener(InitRatios);
            }
        }

        protected override void OnDestroy()
        {
            // Mirrors the subscriptions made in Awake before base cleanup runs.
            x.EditSessionBeginning -= BeginEditSession;
            x.PropertyChanged -= AdaptUIEvent;
            x.EditSessionEnded -= EndEditSession;
            y.EditSessionBeginning -= BeginEditSession;
            y.PropertyChanged -= AdaptUIEvent;
            y.EditSessionEnded -= EndEditSession;
            if (_toggleFixedRatio != null)
            {
                _toggleFixedRatio.onValueChanged.RemoveListener(InitRatios);
            }
            base.OnDestroy();
        }

        public override void Bind(IBindableParam target)
        {
            // Base binding runs first so Target is set before the fixed-ratio target is looked up
            // from it.
            base.Bind(target);
            BindFixedRatioControl();
        }

        protected override void UpdateUI(object sender, EventArgs args)
        {
            // Markers are refreshed on every update, so a target that switches its color option is
            // picked up.
            UpdateAxisMarkers();
            var currentValue = CurrentValue;
            // A focused input keeps what the user is typing.
            if (!x.IsFocused)
            {
                x.SetValueWithoutNotify(currentValue.x);
            }
            if (!y.IsFocused)
            {
                y.SetValueWithoutNotify(currentValue.y);
            }
        }

        private void UpdateAxisMarkers()
        {
            var builderAxisOptions = Target as IBuilderAxisColorOptions;
            // Coloured axis markers are used only when the target implements
            // IBuilderAxisColorOptions and enables them.
            bool useBuilderAxes = builderAxisOptions != null && builderAxisOptions.UseBuilderAxisColors;
            x.SetAxisMarker(BuilderAxisConvention.XColor, useBuilderAxes);
            y.SetAxisMarker(BuilderAxisConvention.YColor, useBuilderAxes);
        }

        private void AdaptUIEvent(object sender, EventArgs e)
        {
            // With ratio on, the edited axis sets a multiplier on the snapshot; e.g. start (2, 4)
            // and x typed as 3 gives multiplier 1.5, value (3, 6), and y is set to 6 without
            // notifying.
            Vector2 value = new Vector2(x.Value, y.Value);
            if (IsFixedRatioOn())
            {
                value = GetFixedRatioValue(sender, value);
                if (sender == x)
                {
                    y.SetValueWithoutNotify(value.y);
                }
                else if (sender == y)
                {
                    x.SetValueWithoutNotify(value.x);
                }
            }
            // NaN components, such as from a NaN snapshot, are sent as 0.
            value.x = float.IsNaN(value.x) ? 0 : value.x;
            value.y = float.IsNaN(value.y) ? 0 : value.y;
            uiValueChanged.Invoke(value);
        }

        private void BeginEditSession(object sender, EventArgs e)
        {
            // The snapshot is taken at session start so every keystroke scales from the value
            // before the edit, not from the previous keystroke.
            GetInitialValue();
            _fixedRatioStart = CurrentValue;
            EditSessionBeginning?.Invoke(this, EventArgs.Empty);
        }

        private void EndEditSession(object sender, EventArgs e)
        {
            // Records the undoable change before forwarding the end to listeners.
            RecordChange(sender, e);
            EditSessionEnded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns the snapshot times the edited axis's new-to-start ratio.
        /// </summary>
        private Vector2 GetFixedRatioValue(object sender, Vector2 value)
        {
            // Stays 1 when the edited axis started at zero, so the snapshot comes back unchanged;
            // e.g. start (0, 5) and x typed as 7 still gives (0, 5).
            float multi = 1;
            if (sender == x && _fixedRatioStart.x != 0)
            {
                multi = value.x / _fixedRatioStart.x;
            }
            else if (sender == y && _fixedRatioStart.y != 0)
            {
                multi = value.y / _fixedRatioStart.y;
            }
            return _fixedRatioStart * multi;
        }

        private void BindFixedRatioControl()
        {
            // Decides the toggle state and input locking for the newly bound target.
            _fixedRatioTarget = GetFixedRatioTarget();
            if (_toggleFixedRatio == null)
            {
                // If Toggle not present, no constraint should be applied.
                x.IsInteractable = true;
                y.IsInteractable = true;
            }
            else if (_fixedRatioTarget == null)
            {
                // If there is no target to fixed the ratio for, the toggle should indicate the
                // inputs are independent and should both be interactable.
                _toggleFixedRatio.SetIsOnWithoutNotify(false);
                x.IsInteractable = true;
                y.IsInteractable = true;
            }
            else
            {
                // The toggle shows the target's stored flag without firing InitRatios, and the
                // snapshot is taken now so locking can check for zero axes.
                _toggleFixedRatio.SetIsOnWithoutNotify(_fixedRatioTarget.ShouldMaintainFixedRatio);
                _fixedRatioStart = CurrentValue;
                SetInputInteractability(_fixedRatioTarget.ShouldMaintainFixedRatio);
            }
        }

        /// <summary>
        /// Toggle handler: resnapshots so scaling starts from the value at the moment of switching,
        /// applies locking, and stores the choice on the target.
        /// </summary>
        private void InitRatios(bool isOn)
        {
            _fixedRatioStart = CurrentValue;
            SetInputInteractability(isOn);
            if (_fixedRatioTarget != null)
            {
                _fixedRatioTarget.ShouldMaintainFixedRatio = isOn;
            }
        }
        private void SetInputInteractability(bool isFixedRatioOn)
        {
            // If the fixed ratio is on and that element of the start value is zero, we can't
            // scale that value easily, so make such inputs uneditable. Instead, make the other
            // input editable so that the user can scale the vector
            // by increasing it from zero.
            x.IsInteractable = !isFixedRatioOn || _fixedRatioStart.x != 0;
            // Example: start (0, 5) with ratio on locks x and leaves y editable; start (3, 0) does
            // the reverse.
            y.IsInteractable = !isFixedRatioOn || _fixedRatioStart.y != 0;
        }

        private bool IsFixedRatioOn()
        {
            // All three must hold; a toggle that is on without a ratio target does not constrain
            // the inputs.
            return _toggleFixedRatio != null
                && _toggleFixedRatio.isOn
                && _fixedRatioTarget != null;
        }

        private IHaveFixedRatio GetFixedRatioTarget()
        {
            // A ParamSync wrapper's inner target is preferred, falling back to Target itself when
            // neither yields IHaveFixedRatio.
            var paramSync = Target as ParamSync<Vector2>;
            if (paramSync != null)
            {
                var targetWithFixedRatio = paramSync.Target as IHaveFixedRatio;
                if (targetWithFixedRatio != null)
                {
                    return targetWithFixedRatio;
                }
            }
            return Target as IHaveFixedRatio;
        }
    }

    /// <summary>
    /// Supports a Vector3Param where each axis is a distinct endpoint.
    /// </summary>
    public class Vector3TextControl : ParamControl<Vector3>
    {
        /// <summary>
        /// Inputs for x, y and z; the displayed order may be remapped, see ToDisplayValue.
        /// </summary>
        [SerializeField] private NumberInput x = default;
        [SerializeField] private NumberInput y = default;
        [SerializeField] private NumberInput z = default;

        /// <summary>
        /// Expose the inputs for external wiring.
        /// </summary>
        public NumberInput X { get { return x; } }
        public NumberInput Y { get { return y; } }
        public NumberInput Z { get { return z; } }

        private readonly UnityEvent<Vector3> uiValueChanged = new UnityEvent<Vector3>();
        public override UnityEvent<Vector3> UIValueChanged { get { return uiValueChanged; } }

        protected override void Awake()
        {
            base.Awake();
            // Each pair of inputs is checked for sharing a reference; a match is only logged.
            Check.Dependency(this, x);
            Check.Dependency(this, y);
            Check.Dependency(this, z);
            if (x == y)
            {
                Debug.LogError(string.Format("{0}: The x and y inputs have the same reference.", GetType()));
            }
            if (x == z)
            {
                Debug.LogError(string.Format("{0}: The x and z inputs have the same reference.", GetType()));
            }
            if (y == z)
            {
                Debug.LogError(string.Format("{0}: The y and z inputs have the same reference.", GetType()));
            }
            // The base edit-session handlers are wired directly, so no separate session events are
            // raised here.
            x.EditSessionBeginning += GetInitialValue;
            x.PropertyChanged += AdaptUIEvent;
            x.EditSessionEnded += RecordChange;
            y.EditSessionBeginning += GetInitialValue;
            y.PropertyChanged += AdaptUIEvent;
            y.EditSessionEnded += RecordChange;
            z.EditSessionBeginning += GetInitialValue;
            z.PropertyChanged += AdaptUIEvent;
            z.EditSessionEnded += RecordChange;
        }

        protected override void OnDestroy()
        {
            x.EditSessionBeginning -= GetInitialValue;
            x.PropertyChanged -= AdaptUIEvent;
            x.EditSessionEnded -= RecordChange;
            y.EditSessionBeginning -= GetInitialValue;
            y.PropertyChanged -= AdaptUIEvent;
            y.EditSessionEnded -= RecordChange;
            z.EditSessionBeginning -= GetInitialValue;
            z.PropertyChanged -= AdaptUIEvent;
            z.EditSessionEnded -= RecordChange;
            base.OnDestroy();
        }

        protected override void UpdateUI(object sender, EventArgs args)
        {
            UpdateAxisMarkers();
            // Values are remapped for display before being written to the unfocused inputs.
            Vector3 displayValue = ToDisplayValue(CurrentValue);
            if (!x.IsFocused)
            {
                x.SetValueWithoutNotify(displayValue.x);
            }
            if (!y.IsFocused)
            {
                y.SetValueWithoutNotify(displayValue.y);
            }
            if (!z.IsFocused)
            {
                z.SetValueWithoutNotify(displayValue.z);
            }
        }

        private void UpdateAxisMarkers()
        {
            var builderAxisOptions = Target as IBuilderAxisColorOptions;
            bool useBuilderAxes = builderAxisOptions != null && builderAxisOptions.UseBuilderAxisColors;
            x.SetAxisMarker(BuilderAxisConvention.XColor, useBuilderAxes);
            y.SetAxisMarker(BuilderAxisConvention.YColor, useBuilderAxes);
            z.SetAxisMarker(BuilderAxisConvention.ZColor, useBuilderAxes);
        }

        private void AdaptUIEvent(object sender, EventArgs e)
        {
            // Input values are remapped back to stored order before being raised.
            uiValueChanged.Invoke(ToStoredValue(new Vector3(x.Value, y.Value, z.Value)));
        }

        /// <summary>
        /// Read from Target on every call, so it follows the currently bound target.
        /// </summary>
        private bool UseBuilderAxisMapping
        {
            get
            {
                var builderAxisOptions = Target as IBuilderAxisMappingOptions;
                return builderAxisOptions != null && builderAxisOptions.UseBuilderAxisMapping;
            }
        }

        /// <summary>
        /// Display and stored conversion call ConvertAxisOrder with the same flag.
        /// </summary>
        private Vector3 ToDisplayValue(Vector3 value)
        {
            return BuilderAxisConvention.ConvertAxisOrder(value, UseBuilderAxisMapping);
        }

        private Vector3 ToStoredValue(Vector3 value)
        {
            return BuilderAxisConvention.ConvertAxisOrder(value, UseBuilderAxisMapping);
        }
    }

    /// <summary>
    /// Supports a Vector4Param where each axis is a distinct endpoint.
    /// </summary>
    public class Vector4TextControl : ParamControl<Vector4>
    {
        /// <summary>
        /// Inputs for the four components; each must be set.
        /// </summary>
        [SerializeField] private NumberInput x = default;
        [SerializeField] private NumberInput y = default;
        [SerializeField] private NumberInput z = default;
        [SerializeField] private NumberInput w = default;

        public NumberInput X { get { return x; } }
        public NumberInput Y { get { return y; } }
        public NumberInput Z { get { return z; } }
        public NumberInput W { get { return w; } }

        private readonly UnityEvent<Vector4> uiValueChanged = new UnityEvent<Vector4>();
        public override UnityEvent<Vector4> UIValueChanged { get { return uiValueChanged; } }

        protected override void Awake()
        {
            base.Awake();
            Check.Dependency(this, x);
            Check.Dependency(this, y);
            Check.Dependency(this, z);
            Check.Dependency(this, w);
            // Logs shared references between the x, y and z inputs; setup continues either way.
            if (x == y)
            {
                Debug.LogError(string.Format("{0}: The x and y inputs have the same reference.", GetType()));
            }
            if (x == z)
            {
                Debug.LogError(string.Format("{0}: The x and z inputs have the same reference.", GetType()));
            }
            if (y == z)
            {
                Debug.LogError(string.Format("{0}: The y and z inputs have the same reference.", GetType()));
            }
            // The base edit-session handlers are wired directly, as in the Vector3 control.
            x.EditSessionBeginning += GetInitialValue;
            x.PropertyChanged += AdaptUIEvent;
            x.EditSessionEnded += RecordChange;
            y.EditSessionBeginning += GetInitialValue;
            y.PropertyChanged += AdaptUIEvent;
            y.EditSessionEnded += RecordChange;
            z.EditSessionBeginning += GetInitialValue;
            z.PropertyChanged += AdaptUIEvent;
            z.EditSessionEnded += RecordChange;
            w.EditSessionBeginning += GetInitialValue;
            w.PropertyChanged += AdaptUIEvent;
            w.EditSessionEnded += RecordChange;
        }

        protected override void OnDestroy()
        {
            x.EditSessionBeginning -= GetInitialValue;
            x.PropertyChanged -= AdaptUIEvent;
            x.EditSessionEnded -= RecordChange;
            y.EditSessionBeginning -= GetInitialValue;
            y.PropertyChanged -= AdaptUIEvent;
            y.EditSessionEnded -= RecordChange;
            z.EditSessionBeginning -= GetInitialValue;
            z.PropertyChanged -= AdaptUIEvent;
            z.EditSessionEnded -= RecordChange;
            w.EditSessionBeginning -= GetInitialValue;
            w.PropertyChanged -= AdaptUIEvent;
            w.EditSessionEnded -= RecordChange;
            base.OnDestroy();
        }

        /// <summary>
        /// Components are written directly, with no axis markers or remapping.
        /// </summary>
        protected override void UpdateUI(object sender, EventArgs args)
        {
            var currentValue = CurrentValue;
            if (!x.IsFocused)
            {
                x.SetValueWithoutNotify(currentValue.x);
            }
            if (!y.IsFocused)
            {
                y.SetValueWithoutNotify(currentValue.y);
            }
            if (!z.IsFocused)
            {
                z.SetValueWithoutNotify(currentValue.z);
            }
            if (!w.IsFocused)
            {
                w.SetValueWithoutNotify(currentValue.w);
            }
        }

        /// <summary>
        /// Rebuilds the full vector from all four inputs whichever one changed.
        /// </summary>
        private void AdaptUIEvent(object sender, EventArgs e)
        {
            uiValueChanged.Invoke(new Vector4(x.Value, y.Value, z.Value, w.Value));
        }
    }

}
