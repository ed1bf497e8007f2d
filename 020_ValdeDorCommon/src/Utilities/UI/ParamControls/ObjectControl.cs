/*
 * Edits an object by building one child ParamControl per public instance field. Each child is
 * bound to a FieldWrapper that reads and writes its field on a shared boxed copy of the value.
 * Child edits land in that box, and AdaptUIEvent then raises UIValueChanged with it, which the
 * base binding writes back to the target. UpdateUI re-reads the target into a fresh box, points
 * every wrapper at it and raises Mutated so the children refresh. Unbind destroys the children.
 */
namespace ValdeDor.Common.Utilities.UI.ParamControls {
	using System;
	using System.Collections.Generic;
	using System.Reflection;
	using System.Text;
	using Binding;
	using UnityEngine;
	using UnityEngine.Events;
	using UnityEngine.UI;
	using UnityEngine.UI.Extensions;
	using Layout;

	public class ObjectControl : ParamControl<object>, IPoll {
		[SerializeField]
		[Range(0, 50)]
		private int maxAllowedHierarchyDepth = 25;

		[SerializeField]
		private Transform content = default;

		private readonly UnityEvent<object> uiValueChanged = new UnityEvent<object>();
		private readonly List<FieldWrapper> fieldWrappers = new List<FieldWrapper>();

		private readonly List<ParamControl> controls = new List<ParamControl>();

		private object boxedValue;

		public override UnityEvent<object> UIValueChanged => this.uiValueChanged;

		public override void Bind(IBindableParam target) {
			// Checked before base.Bind, so a control that is too deep stays unbound and makes no
			// children.
			if (this.GetHierarchyDepth() > this.maxAllowedHierarchyDepth) {
				LogUtility.LogError("Max allowed hierarchy depth has been reached. There was likely some infinite recursion error that occurred.");
				return;
			}

			// base.Bind calls Unbind first, and here that destroys any children left from an
			// earlier binding.
			base.Bind(target);

			if (target == null) {
				return;
			}

			// For a value type this is a boxed copy. Field writes go into this box and reach the
			// target only when the box is written back through UIValueChanged.
			this.boxedValue = target.ValueObject;
			if (this.boxedValue == null) {
				return;
			}

			var fields = this.Target.WrappedType.GetFields(BindingFlags.Instance | BindingFlags.Public);
			foreach (FieldInfo field in fields) {
				var wrapper = new FieldWrapper(this.boxedValue, field);
				this.fieldWrappers.Add(wrapper);

				ParamControl control = Instantiate(SingletonScriptableObject<ParamControlPrefabRefs>.Instance.GetUIControlPrefab(wrapper), this.content, false);
				control.Bind(wrapper);
				control.OnUIValueChanged += this.AdaptUIEvent;
				this.controls.Add(control);
			}

			// New children change this control's size, so every ILayout on this object and its
			// ancestors lays out again.
			foreach (ILayout layout in this.GetComponentsInParent<ILayout>()) {
				layout.PerformLayout();
			}
		}

		public override void Unbind() {
			// Walking backward lets RemoveAt run inside the loop without skipping entries.
			for (int i = this.controls.Count - 1; i >= 0; i--) {
				this.controls[i].OnUIValueChanged -= this.AdaptUIEvent;
				this.controls[i].Unbind();
				Destroy(this.controls[i].gameObject);
				this.controls.RemoveAt(i);
			}

			this.fieldWrappers.Clear();
			base.Unbind();
		}
	
		public void Poll() {
			this.UpdateUI(null, EventArgs.Empty);
		}

		protected override void UpdateUI(object sender, EventArgs args)
		{
			// Takes a fresh box on each refresh and retargets the wrappers, so later edits change
			// this box. NotifyMutated raises Mutated, which each bound child handles with its own
			// UpdateUI.
			this.boxedValue = this.Target.ValueObject;
			foreach (FieldWrapper fieldWrapper in this.fieldWrappers)
			{
				fieldWrapper.Owner = this.boxedValue;
				fieldWrapper.NotifyMutated(null, EventArgs.Empty);
			}
		}

		private void AdaptUIEvent() {
			this.UIValueChanged.Invoke(this.boxedValue);
		}

		private int GetHierarchyDepth() {
			// Counts ancestors. A root object returns 0, and an object under Canvas/Panel returns
			// 2.
			Transform parent = this.transform.parent;
			int count = 0;
			while (parent) {
				count++;
				parent = parent.parent;
			}

			return count;
		}

		/// <summary>
		/// A wrapper around a <see cref="FieldInfo"/> instance which can be set and retrieved.
		/// </summary>
		/// <remarks>
		/// This class does not check type validity on the field assignment.
		/// </remarks>
		private class FieldWrapper : IBindableParam {
			public FieldWrapper(object owner, FieldInfo fieldInfo) {
				this.Owner = owner;
				this.FieldInfo = fieldInfo;

				// Only the first character is uppercased, so a field name that starts in lowercase
				// gets a capital at the front of its label.
				var labelText = new StringBuilder(this.FieldInfo.Name.SplitCamelCase());
				if (labelText.Length > 0) {
					labelText[0] = char.ToUpper(labelText[0]);
				}

				this.Label = labelText.ToString();
			}

			public Type WrappedType => this.FieldInfo.FieldType;

			public object ValueObject {
				// Reads and writes go to whatever Owner holds at that moment, which lets
				// ObjectControl swap in a fresh box.
				get { return this.FieldInfo.GetValue(this.Owner); }
				set { this.FieldInfo.SetValue(this.Owner, value); }
			}

			public bool IsVisible { get; set; } = true;

			public string Label { get; }

			public object Owner { get; set; }

			public FieldInfo FieldInfo { get; }

			public event EventHandler Mutated;

			public void NotifyMutated(object sender, EventArgs args) {
				this.Mutated?.Invoke(sender, args);
			}
		}
	}
}
