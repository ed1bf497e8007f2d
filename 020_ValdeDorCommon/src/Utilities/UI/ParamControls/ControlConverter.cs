/*
 * Presents a TThis parameter through a sibling ParamControl of type TOther on the same GameObject.
 * Binding creates a private BindableParam<TOther> under the target's label, seeds it with the
 * converted value and binds the sibling to it. UpdateUI keeps that proxy in step with the target.
 * The sibling's UI edits return through AdaptUIEvent, converted back to TThis. Subclasses supply
 * both ConvertValue overloads, one per direction.
 */
using ValdeDor.Common.Utilities.UI.Binding;
using System;
using UnityEngine;
using UnityEngine.Events;

namespace ValdeDor.Common.Utilities.UI.ParamControls
{
	public abstract class ControlConverter<TThis, TOther> : ParamControl<TThis>
	{
		//===public
		public ParamControl<TOther> Control { get; private set; }
		public override UnityEvent<TThis> UIValueChanged { get { return uiValueChanged; } }
		//===private
		private BindableParam<TOther> converterParam;
		private readonly UnityEvent<TThis> uiValueChanged = new UnityEvent<TThis>();

		//==============================================================================
		//== Abstract Methods

		protected abstract TThis ConvertValue(TOther value);

		protected abstract TOther ConvertValue(TThis value);

		//==============================================================================
		//== UI Methods

		protected override void Awake()
		{
			base.Awake();

			Control = GetComponent<ParamControl<TOther>>();
			Control.UIValueChanged.AddListener(AdaptUIEvent);
		}

		//==============================================================================
		//== Binding

		public override void Bind(IBindableParam target)
		{
			// The previous binding is dropped first, so a null target or a missing sibling control
			// leaves this control unbound.
			Unbind();

			if (target == null) return;
			if (!Control) return;

			converterParam = new BindableParam<TOther>(target.Label);
			converterParam.SetValue(ConvertValue(target.GetValue<TThis>()));

			Control.Bind(converterParam);
			base.Bind(target);
		}

		public override void Unbind()
		{
			if (Target == null) return;
			
			Control.Unbind();
			base.Unbind();
		}

		//==============================================================================
		//== ParamControl Methods

		protected override void UpdateUI(object sender, EventArgs args)
		{
			// Converts the target's current value and stores it in the proxy param the sibling
			// control is bound to.
			Control.Target.SetValue(ConvertValue(Target.GetValue<TThis>()));
		}

		//==============================================================================
		//== Private Methods

		private void AdaptUIEvent(TOther value)
		{
			uiValueChanged.Invoke(ConvertValue(value));
		}
	}
}
