/*
 * Shows a DynamicEnum parameter in a TMP dropdown, with an optional tooltip naming the current
 * choice. Bind makes sure the target holds a DynamicEnum, then listens to its DisplayNames
 * collection, its CurrentIndexChanged event, the target's Mutated event and the dropdown's
 * selection. Unbind removes those four subscriptions. Every refresh path, Poll included, ends in
 * UpdateOptions, which rebuilds the options and selection from the DynamicEnum.
 */
using ValdeDor.Common.Utilities.UI.Binding;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI.Extensions;

namespace ValdeDor.Common.Utilities.UI.ParamControls
{
	public class DynamicEnumControl : ParamControl<DynamicEnum>, IPoll
	{
		//===serialized
		[SerializeField]
		private TooltipTrigger tooltipTrigger;
		[SerializeField]
		private TMP_Dropdown dropdown;
		//===public
		public override UnityEvent<DynamicEnum> UIValueChanged { get { return uiValueChanged; } }
		//===private
		private DynamicEnum DynamicEnum
		{
			get
			{
				// Read from the target on each access. A null result is logged and returned as is.
				var result = Target.GetValue<DynamicEnum>();
				if (result == null) LogUtility.LogError("The target's wrapped value of type DynamicEnum is null.");
				return result;
			}
		}

		private List<string> Options
		{
			get
			{
				if (DynamicEnum?.DisplayNames == null) LogUtility.LogError("DynamicEnum.DisplayNames is null.");
				return DynamicEnum?.DisplayNames?.ToList();
			}
		}

		protected UnityEvent<DynamicEnum> uiValueChanged = new UnityEvent<DynamicEnum>();

		//==============================================================================
		//== Binding

		public override void Bind(IBindableParam target)
		{
			var dynamicEnum = target.GetValue<DynamicEnum>();
			if (dynamicEnum == null)
			{
				LogUtility.LogError("Attempting to bind to a param with a null DynamicEnum. Creating a dummy one to prevent disaster.");
				// The placeholder is written back into the target so the subscriptions below and
				// the DynamicEnum property have an object to work on.
				dynamicEnum = new DynamicEnum();
				target.SetValue(dynamicEnum);
			}

			base.Bind(target);

			dynamicEnum.DisplayNames.CollectionChanged += UpdateUI;
			dynamicEnum.CurrentIndexChanged += UpdateOptions;
			dropdown.onValueChanged.AddListener(AdaptUIEvent);
			Target.Mutated += UpdateUI;
		}

		public override void Unbind()
		{
			if (!IsBound) return;

			Target.Mutated -= UpdateUI;

			var dynamicEnum = Target.GetValue<DynamicEnum>();
			if (dynamicEnum != null)
			{
				dynamicEnum.DisplayNames.CollectionChanged -= UpdateUI;
				dynamicEnum.CurrentIndexChanged -= UpdateOptions;
			}
			dropdown.onValueChanged.RemoveListener(AdaptUIEvent);

			base.Unbind();
		}

		protected override void UpdateUI(object sender, EventArgs args)
		{
			UpdateOptions();
		}

		//==============================================================================
		//== IPoll

		public void Poll()
		{
			UpdateOptions();
		}

		//==============================================================================
		//== Events

		protected virtual void AdaptUIEvent(int value)
		{
			// The index is set on the shared DynamicEnum instance itself, and listeners receive
			// that same instance.
			DynamicEnum.CurrentIndex = value;
			uiValueChanged.Invoke(DynamicEnum);
		}

		//==============================================================================
		//== IKeywordContainer

		public override IEnumerable<string> GetKeywords()
		{
			foreach (var keyword in base.GetKeywords()) yield return keyword;
			if (Target == null || DynamicEnum == null) yield break;
			yield return DynamicEnum.Label;
		}

		//==============================================================================
		//== Private Methods

		private void UpdateOptions()
		{
			// MakeIdenticalWith matches the dropdown's option list to the current display names,
			// using the lambda to build an OptionData from a name. The index is then set without
			// raising onValueChanged, so a refresh does not come back as a user choice.
			dropdown.options.MakeIdenticalWith(Options, text => new TMP_Dropdown.OptionData(text));
			dropdown.SetValueWithoutNotify(DynamicEnum.CurrentIndex);
			dropdown.RefreshShownValue();

			if (tooltipTrigger != null)
			{
				if (DynamicEnum.DisplayNames.Count == 0)
				{
					tooltipTrigger.text = string.Empty;
					tooltipTrigger.enabled = false;
				}
				else
				{
					// Clamping keeps the lookup in range. With three names, an index of 5 shows
					// the third name and -1 shows the first.
					var index = Mathf.Clamp(DynamicEnum.CurrentIndex, 0, DynamicEnum.DisplayNames.Count - 1);
					tooltipTrigger.text = DynamicEnum.DisplayNames[index];
					tooltipTrigger.enabled = true;
				}
			}
		}
	}
}
