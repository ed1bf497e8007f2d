/*
 * Adds undo support to ParamControl<T>. GetInitialValue snapshots the target, its label, any
 * ParamSync source and the current value. RecordChange later compares the current value with that
 * snapshot and, if it differs, records a ModifyValueCommand with UndoManager. GetInitialValue has
 * to run before RecordChange for the change to be recorded against the right starting value.
 */
namespace ValdeDor.Common.Utilities.UI.ParamControls {
	using System;
	using Assets.Types.Utilities;
	using Binding;
	using Manager.Utilities;
	using UnityEngine;

	public abstract partial class ParamControl<T> {
		/// <summary>
		/// When true, the base Bind copies the target's label into displayNameComponent.
		/// </summary>
		protected bool hasLabelText = true;

		private IBindableParam _recordChangeTarget;

		private string _recordChangeLabel;

		private IValueWrapper<T> _recordChangeSourceTarget;

		protected void GetInitialValue(object sender, EventArgs e) => this.GetInitialValue();

		protected void GetInitialValue() {
			if (this.Target == null) {
				return;
			}

			this._recordChangeTarget = this.Target;
			this._recordChangeLabel = this.Target.Label;
			// Kept so that undo can still reach the underlying value after this control is
			// unbound.
			this._recordChangeSourceTarget = (this.Target as ParamSync<T>)?.Target;

			this.initialValue = this.Target.GetValue<T>();
		}

		protected void RecordChange(object sender, EventArgs e) => this.RecordChange();

		protected void RecordChange() {
			IBindableParam target = this.Target ?? this._recordChangeTarget;
			if (target == null) {
				return;
			}

			var newValue = target.GetValue<T>();
			// Equal values record nothing. A null initial value always leads to a recorded change.
			if (this.initialValue != null && this.initialValue.Equals(newValue)) {
				this.ClearRecordChangeCache();
				return;
			}

			// Copied into a local because the cache fields are cleared just below, while the
			// command may run later.
			IValueWrapper<T> cachedTarget = this._recordChangeSourceTarget;
			UndoManager.RecordChange(
				"Modify " + (this._recordChangeLabel ?? target.Label),
				new ModifyValueCommand<T>(this.initialValue, newValue, val => {
					// When the control is unbound, the value is written through the cached source
					// wrapper if there is one, otherwise through the snapshot target. When the
					// control is bound, it goes through UpdateTarget.
					if (this.Target == null && cachedTarget != null) {
						cachedTarget.ValueObject = val;
					} else if (this.Target == null) {
						target.ValueObject = val;
					} else {
						this.UpdateTarget(val);
					}
				})
			);
		
			ClearRecordChangeCache();
		}

		private void ClearRecordChangeCache() {
			this._recordChangeTarget = null;
			this._recordChangeLabel = null;
			this._recordChangeSourceTarget = null;
		}
	}
}
