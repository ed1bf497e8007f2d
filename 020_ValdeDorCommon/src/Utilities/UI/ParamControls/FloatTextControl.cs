/*
 * Edits a float parameter in one NumberInput. Its edit-session start and end go to the base
 * GetInitialValue and RecordChange, and each value change goes to UIValueChanged. UpdateUI also
 * shows a Z-axis colour marker when the target opts in.
 */
using ValdeDor.Common.Utilities.UI.Binding;
using ValdeDor.Common.Utilities.UI.UGUIWrappers;
using System;
using UnityEngine;
using UnityEngine.Events;

namespace ValdeDor.Common.Utilities.UI.ParamControls
{
	public class FloatTextControl : ParamControl<float>
	{
		//===serialized
		[SerializeField]
		private NumberInput input;
		//===public
		public override UnityEvent<float> UIValueChanged { get { return uiValueChanged; } }
		//===private
		private readonly UnityEvent<float> uiValueChanged = new UnityEvent<float>();

		//==============================================================================
		//== Unity Methods

		protected override void Awake()
		{
			base.Awake();

			input.EditSessionBeginning	+= GetInitialValue;
			input.PropertyChanged		+= AdaptUIEvent;
			input.EditSessionEnded		+= RecordChange;
		}

		protected override void OnDestroy()
		{
			// Unity's null check skips unsubscribing from an input that has already been
			// destroyed.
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
			// Targets that do not implement IBuilderAxisColorOptions count as not using axis
			// colours.
			bool useAxisColors = (Target as IBuilderAxisColorOptions)?.UseBuilderAxisColors ?? false;
			input.SetAxisMarker(BuilderAxisConvention.ZColor, useAxisColors);

			// A focused input is not overwritten while the user is typing.
			if (!input.IsFocused) input.SetValueWithoutNotify(Target.GetValue<float>());
		}

		//==============================================================================
		//== Events

		private void AdaptUIEvent(object sender, EventArgs e)
		{
			uiValueChanged.Invoke(input.Value);
		}
	}
}
