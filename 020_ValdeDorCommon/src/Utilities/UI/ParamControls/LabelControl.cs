/*
 * Shows the bound string parameter as text in a TMP label.
 */
namespace ValdeDor.Common.Utilities.UI.ParamControls {
	using System;
	using TMPro;
	using UnityEngine;
	using UnityEngine.Events;

	[RequireComponent(typeof(TMP_Text))]
	public class LabelControl : ParamControl<string> {
		[SerializeField]
		private TMP_Text label = default;

		public override UnityEvent<string> UIValueChanged { get; } = new UnityEvent<string>();

		protected override void Awake() {
			base.Awake();
			// Clearing this stops the base Bind from writing the target's label into
			// displayNameComponent.
			this.hasLabelText = false;
		}

		protected override void UpdateUI(object sender, EventArgs args) {
			string value = this.Target.GetValue<string>();
			this.label.text = value;
		}
	}
}
