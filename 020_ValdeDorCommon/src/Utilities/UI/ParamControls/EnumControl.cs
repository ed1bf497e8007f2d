/*
 * Shows any enum-typed parameter in a TMP dropdown. Bind fills the dropdown with one option per
 * value of the target's wrapped enum type. Both directions treat the dropdown index and the enum's
 * numeric value as the same number.
 */
using ValdeDor.Common.Utilities.UI.Binding;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace ValdeDor.Common.Utilities.UI.ParamControls
{
	public class EnumControl : ParamControl<Enum>
	{
		//===serialized
		[SerializeField]
		private TMP_Dropdown dropdown;
		//===public
		public override UnityEvent<Enum> UIValueChanged { get { return uiValueChanged; } }
		//===private
		protected UnityEvent<Enum> uiValueChanged = new UnityEvent<Enum>();

		//==============================================================================
		//== Binding

		public override void Bind(IBindableParam target)
		{
			dropdown.onValueChanged.AddListener(AdaptUIEvent);
			dropdown.ClearOptions();
			foreach (var value in Enum.GetValues(target.WrappedType))
			{
				// An empty or missing label falls back to the value's ToString name.
				var displayName = EnumUtility.GetLabel(value);
				displayName = string.IsNullOrEmpty(displayName) ? value.ToString() : displayName;
				dropdown.options.Add(new TMP_Dropdown.OptionData(displayName));
			}

			base.Bind(target);
		}

		public override void Unbind()
		{
			if (!IsBound) return;

			dropdown.onValueChanged.RemoveListener(AdaptUIEvent);
			base.Unbind();
		}

		//==============================================================================
		//== ParamControl Methods

		protected override void UpdateUI(object sender, EventArgs args)
		{
			// The enum's integer from EnumUtility.AsInt is used directly as the option index.
			// SetValueWithoutNotify keeps this refresh from raising onValueChanged.
			var intValue = EnumUtility.AsInt(Target.GetValue<Enum>());
			dropdown.SetValueWithoutNotify(intValue);
			dropdown.RefreshShownValue();
		}

		//==============================================================================
		//== Events

		protected virtual void AdaptUIEvent(int value)
		{
			// The option index becomes an enum value by number: for an enum with A = 0, B = 1, C =
			// 2, picking the second option gives B.
			var enumValue = Enum.ToObject(Target.WrappedType, value);
			uiValueChanged.Invoke(enumValue as Enum);
		}

		//==============================================================================
		//== IKeywordContainer

		public override IEnumerable<string> GetKeywords()
		{
			foreach (var keyword in base.GetKeywords()) yield return keyword;
			if (Target == null) yield break;
			yield return EnumUtility.GetLabel(Target.GetValue<Enum>());
		}
	}
}
