using System;
using System.Collections;
using System.Linq;

using ValdeDor.Common.Architecture.Components;
using ValdeDor.Common.Utilities.UI.Binding;

using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI.AssetControls
{
    using ValdeDor.Common.Architecture.Components;
    using ValdeDor.Common.Utilities.UI.ParamControls;
    using UGUIWrappers;
    using UnityEngine;
    using UnityEngine.Events;
    using UnityEngine.UI;

    /// <summary>
    /// Control mediating between a rotation core component and its UI element.
    /// </summary>
    public class RotationControl : ParamControl<Rotation>
    {
        /// <summary>
        /// The field displaying the x value of the euler angles representation of
        /// this rotation.
        /// </summary>
        [SerializeField]
        private NumberInput x = null;

        /// <summary>
        /// The field displaying the y value of the euler angles representation of
        /// this rotation.
        /// </summary>
        [SerializeField]
        private NumberInput y = null;

        /// <summary>
        /// The field displaying the z value of the euler angles representation of
        /// this rotation.
        /// </summary>
        [SerializeField]
        private NumberInput z = null;

        /// <summary>
        /// A flag value for whether of not the UI element is in the middle of
        /// editing by the user right now.
        /// </summary>
        private bool isEditing;

        /// <summary>
        /// Backing variable for <see cref="UIValueChanged"/>.
        /// </summary>
        private readonly UnityEvent<Rotation> uiValueChanged = new UnityEvent<Rotation>();

        /// <inheritdoc />
        public override UnityEvent<Rotation> UIValueChanged
        {
            get { return this.uiValueChanged; }
        }

        /// <summary>
        /// Gets a value indicating whether any of the UI elements portraying this
        /// rotation are focused.
        /// </summary>
        /// <value>
        /// Whether any of the UI elements portraying this
        /// rotation are focused.
        /// </value>
        private bool IsFocused
        {
            // True while the user has any of the three fields focused; UpdateUI checks each
            // field's focus separately instead.
            get { return this.x.IsFocused || this.y.IsFocused || this.z.IsFocused; }
        }

        /// <inheritdoc />
        protected override void Awake()
        {
            base.Awake();

            Check.Dependency(this, this.x, nameof(this.x));
            Check.Dependency(this, this.y, nameof(this.y));
            Check.Dependency(this, this.z, nameof(this.z));

            // Two axes sharing one input would get a second subscription per event in Bind and
            // would overwrite each other in UpdateUI.
            if (this.x == this.y)
            {
                Debug.LogError($"{this.GetType()}: The x and y inputs have the same reference.");
            }

            if (this.x == this.z)
            {
                Debug.LogError($"{this.GetType()}: The x and z inputs have the same reference.");
            }

            if (this.y == this.z)
            {
                Debug.LogError($"{this.GetType()}: The y and z inputs have the same reference.");
            }
        }

        /// <inheritdoc />
        public override void Bind(IBindableParam target)
        {
            // Each input raises three events: begin, value change and end. The end event commits
            // the change, and value changes push live updates.
            base.Bind(target);

            this.x.EditSessionBeginning += this.GetInitialValue;
            this.x.PropertyChanged += this.AdaptUIEvent;
            this.x.EditSessionEnded += this.FinishEditing;

            this.y.EditSessionBeginning += this.GetInitialValue;
            this.y.PropertyChanged += this.AdaptUIEvent;
            this.y.EditSessionEnded += this.FinishEditing;

            this.z.EditSessionBeginning += this.GetInitialValue;
            this.z.PropertyChanged += this.AdaptUIEvent;
            this.z.EditSessionEnded += this.FinishEditing;
        }

        /// <inheritdoc />
        public override void Unbind()
        {
            this.x.EditSessionBeginning -= this.GetInitialValue;
            this.x.PropertyChanged -= this.AdaptUIEvent;
            this.x.EditSessionEnded -= this.FinishEditing;

            this.y.EditSessionBeginning -= this.GetInitialValue;
            this.y.PropertyChanged -= this.AdaptUIEvent;
            this.y.EditSessionEnded -= this.FinishEditing;

            this.z.EditSessionBeginning -= this.GetInitialValue;
            this.z.PropertyChanged -= this.AdaptUIEvent;
            this.z.EditSessionEnded -= this.FinishEditing;

            base.Unbind();
        }

        /// <inheritdoc />
        protected override void UpdateUI(object sender, EventArgs args)
        {
            // While a change made here is going round through the bound value, the fields are not
            // rewritten, so the user's text stays as typed until the next frame.
            if (this.isEditing)
            {
                return;
            }

            Rotation rotationValue = this.CurrentValue;
            // Quaternion to Euler gives back angles in 0 to 360, which can differ from what was
            // typed, for example -90 shows as 270.
            Vector3 eulerAngles = rotationValue.value.eulerAngles;

            // A focused field is left alone so that typing is not overwritten mid-edit.
            if (!this.x.IsFocused)
            {
                this.x.SetValueWithoutNotify(eulerAngles.x);
            }

            if (!this.y.IsFocused)
            {
                this.y.SetValueWithoutNotify(eulerAngles.y);
            }

            if (!this.z.IsFocused)
            {
                this.z.SetValueWithoutNotify(eulerAngles.z);
            }
        }

        /// <summary>
        /// Adapts a UI event from the UI elements holding the values for this
        /// rotation to a UnityEvent from this control to the owner of this control.
        /// </summary>
        /// <param name="sender">The object sending this event.</param>
        /// <param name="e">The event arguments.</param>
        private void AdaptUIEvent(object sender, EventArgs e)
        {
            // Set before Invoke because the invoke can call UpdateUI again synchronously.
            this.isEditing = true;
            this.uiValueChanged.Invoke(Quaternion.Euler(new Vector3(this.x.Value, this.y.Value, this.z.Value)));

            // Wraps typed angles, for example 450 becomes 90. C# % keeps the sign, so -370 becomes
            // -10.
            this.x.SetValueWithoutNotify(this.x.Value % 360);
            this.y.SetValueWithoutNotify(this.y.Value % 360);
            this.z.SetValueWithoutNotify(this.z.Value % 360);

            // Cleared one frame later, so UpdateUI calls caused by this edit within the same frame
            // are skipped.
            this.StartCoroutine(this.SetIsEditingFalse());
        }

        /// <summary>
        /// The method to the coroutrine which sets <see cref="isEditing"/> to false.
        /// </summary>
        /// <returns>An iterator.</returns>
        private IEnumerator SetIsEditingFalse()
        {
            // Waits one frame before clearing the flag.
            yield return null;
            this.isEditing = false;
        }

        private void FinishEditing(object sender, EventArgs e)
        {
            // Commits only when an edit session ends, so the live changes made while typing become
            // a single recorded change.
            this.RecordChange();
        }
    }
}
