/*
 * Edits a Color32 parameter through four NumberInput fields, one per channel. Awake wires each
 * field's edit-session start, value change and edit-session end to the same three handlers, and
 * OnDestroy removes them again. A change in any field reads all four fields and raises
 * UIValueChanged with the combined colour. UpdateUI pushes the bound value back into every field
 * the user is not typing in.
 */
using ValdeDor.Common.Utilities.UI.Binding;
using ValdeDor.Common.Utilities.UI.UGUIWrappers;
using System;
using UnityEngine;
using UnityEngine.Events;

namespace ValdeDor.Common.Utilities.UI.ParamControls
{
	public class Color32RGBControl : ParamControl<Color32>
	{
		//===serialized
		[SerializeField]
		private NumberInput r;
		[SerializeField]
		private NumberInput g;
		[SerializeField]
		private NumberInput b;
		[SerializeField]
		private NumberInput a;
		//===public
		public NumberInput R { get { return r; } }
		public NumberInput G { get { return g; } }
		public NumberInput B { get { return b; } }
		public NumberInput A { get { return a; } }
		public override UnityEvent<Color32> UIValueChanged { get { return uiValueChanged; } }
		//===private
		private readonly UnityEvent<Color32> uiValueChanged = new UnityEvent<Color32>();

		//==============================================================================
		//== Unity Methods

		protected override void Awake()
		{
			base.Awake();

			Check.Dependency(this, r);
			Check.Dependency(this, g);
			Check.Dependency(this, b);
			Check.Dependency(this, a);

			// A shared reference is only logged, not rejected. That input would then be subscribed
			// twice and feed the same number into two channels.
			if (r == g) Debug.LogError($"{GetType()}: The r and g inputs have the same reference.");
			if (r == b) Debug.LogError($"{GetType()}: The r and b inputs have the same reference.");
			if (r == a) Debug.LogError($"{GetType()}: The r and a inputs have the same reference.");
			if (g == b) Debug.LogError($"{GetType()}: The g and b inputs have the same reference.");
			if (g == a) Debug.LogError($"{GetType()}: The g and a inputs have the same reference.");
			if (b == a) Debug.LogError($"{GetType()}: The b and a inputs have the same reference.");

			// Edit-session start and end go to the base class's GetInitialValue and RecordChange.
			// PropertyChanged fires for each value change in between and goes to AdaptUIEvent.
			r.EditSessionBeginning	+= GetInitialValue;
			r.PropertyChanged		+= AdaptUIEvent;
			r.EditSessionEnded		+= RecordChange;
			g.EditSessionBeginning	+= GetInitialValue;
			g.PropertyChanged		+= AdaptUIEvent;
			g.EditSessionEnded		+= RecordChange;
			b.EditSessionBeginning	+= GetInitialValue;
			b.PropertyChanged		+= AdaptUIEvent;
			b.EditSessionEnded		+= RecordChange;
			a.EditSessionBeginning	+= GetInitialValue;
			a.PropertyChanged		+= AdaptUIEvent;
			a.EditSessionEnded		+= RecordChange;
		}

		protected override void OnDestroy()
		{
			r.EditSessionBeginning	-= GetInitialValue;
			r.PropertyChanged		-= AdaptUIEvent;
			r.EditSessionEnded		-= RecordChange;
			g.EditSessionBeginning	-= GetInitialValue;
			g.PropertyChanged		-= AdaptUIEvent;
			g.EditSessionEnded		-= RecordChange;
			b.EditSessionBeginning	-= GetInitialValue;
			b.PropertyChanged		-= AdaptUIEvent;
			b.EditSessionEnded		-= RecordChange;
			a.EditSessionBeginning	-= GetInitialValue;
			a.PropertyChanged		-= AdaptUIEvent;
			a.EditSessionEnded		-= RecordChange;

			base.OnDestroy();
		}

		//==============================================================================
		//== ParamControl Methods

		protected override void UpdateUI(object sender, EventArgs args)
		{
			// Assigning the Color32 to a Color turns each byte into a 0–1 float, e.g. 255 becomes
			// 1 and 51 becomes 0.2, so the fields show fractions. A focused field is left alone so
			// the user's typing is not overwritten.
			Color c = CurrentValue;
			if (!r.IsFocused) r.SetValueWithoutNotify(c.r);
			if (!g.IsFocused) g.SetValueWithoutNotify(c.g);
			if (!b.IsFocused) b.SetValueWithoutNotify(c.b);
			if (!a.IsFocused) a.SetValueWithoutNotify(c.a);
		}

		//==============================================================================
		//== Private Methods

		private void AdaptUIEvent(object sender, EventArgs e)
		{
			// The Color is converted to Color32 on Invoke by clamping each channel to 0–1 and
			// scaling by 255, so 0.2 becomes 51 and 1.5 becomes 255.
			uiValueChanged.Invoke(new Color(r.Value, g.Value, b.Value, a.Value));
		}
	}
}
