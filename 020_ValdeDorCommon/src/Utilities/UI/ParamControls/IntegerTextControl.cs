/*
 * Edits an int parameter through a NumberInput, with the same edit-session wiring and focus guard
 * as the float text control. The input's value is converted to int before UIValueChanged is
 * raised.
 */
using ValdeDor.Common.Utilities.UI.Binding;
using ValdeDor.Common.Utilities.UI.UGUIWrappers;
using System;
using UnityEngine;
using UnityEngine.Events;

namespace ValdeDor.Common.Utilities.UI.ParamControls
{
	public class IntegerTextControl : ParamControl<int>
	{
		//===serialized
		[SerializeField]
		private NumberInput input;
		//===public
		public override UnityEvent<int> UIValueChanged { get { return uiValueChanged; } }
		//===private
		private readonly UnityEvent<int> uiValueChanged = new UnityEvent<int>();

		//==============================================================================
		//== Unity Methods

		protected override void Awake()
		{
			base.Awake();

			input.EditSessionBeginning += GetInitialValue;
			input.PropertyChanged += AdaptUIEvent;
			input.EditSessionEnded += RecordChange;
		}

		protected override void OnDestroy()
		{
			// Unity's null check avoids touching an input that was already destroyed.
			if (input)
			{
				input.EditSessionEnded -= RecordChange;
				input.PropertyChanged -= AdaptUIEvent;
				input.EditSessionBeginning -= GetInitialValue;
			}

			base.OnDestroy();
		}

		//==============================================================================
		//== ParamControl Methods

		protected override void UpdateUI(object sender, EventArgs args)
		{
			// Skipped while focused so the user's typing is not replaced.
			if (!input.IsFocused) input.SetValueWithoutNotify(Target.GetValue<int>());
		}

		//==============================================================================
		//== Events

		private void AdaptUIEvent(object sender, EventArgs e)
		{
			// The cast truncates toward zero, so 3.7 becomes 3 and -2.5 becomes -2.
			uiValueChanged.Invoke((int)input.Value);
		}
	}
}
