/*
 * Binds a float parameter to a UGUI Slider and exposes the slider's own onValueChanged as
 * UIValueChanged. UpdateUI sets the value without notify so refreshes do not echo back.
 */
using ValdeDor.Common.Utilities.UI.Binding;
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI.ParamControls
{
	public class FloatSliderControl : ParamControl<float>
	{
		//===serialized
		[SerializeField]
		private Slider slider;
		//===public
		public override UnityEvent<float> UIValueChanged { get { return slider.onValueChanged; } }

		//==============================================================================
		//== ParamControl Methods

		protected override void UpdateUI(object sender, EventArgs args)
		{
			slider.SetValueWithoutNotify(Target.GetValue<float>());
		}
	}
}
