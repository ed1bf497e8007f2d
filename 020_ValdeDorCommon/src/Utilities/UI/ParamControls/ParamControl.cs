namespace ValdeDor.Common.Utilities.UI.ParamControls {
	using System;
	using System.Collections.Generic;
	using System.Reflection;
	using Assets.Types.Utilities;
	using Binding;
	using TMPro;
	using UGUIWrappers;
	using UnityEngine;
	using UnityEngine.Events;
	using UnityEngine.EventSystems;
	using UnityEngine.UI;
	using UnityEngine.UI.Extensions;

	/// <summary>
	/// Represents a general purpose binder for UI input logic.
	/// </summary>
	/// <remarks>
	/// This intermediary class is implemented purely to allow for caching of classes derived
	/// from the generic <see cref="ParamControl{T}"/> class.
	/// </remarks>
	[RequireComponent(typeof(CanvasGroup))]
	public abstract class ParamControl : UIBehaviour, IBind<IBindableParam>, IWrappedType, IInteractable, IMatchable {
		private CanvasGroup _canvasGroup;
		private TooltipTrigger _descriptionTrigger;
		private bool _descriptionEnabled;
		private readonly HashSet<UnityEngine.Object> _descriptionSuppressors = new HashSet<UnityEngine.Object>();

		public abstract Type WrappedType { get; }

		public abstract void Bind(IBindableParam target);

		public abstract void Unbind();

		protected abstract void UpdateUI(object sender, EventArgs args);

		public abstract IEnumerable<string> GetKeywords();

		internal void SuppressDescription(UnityEngine.Object owner) {
			// Only the first distinct owner disables the tooltip; repeated or later owners just
			// join the set.
			if (!this._descriptionSuppressors.Add(owner) || this._descriptionSuppressors.Count != 1) {
				return;
			}

			this._descriptionTrigger = this.GetComponent<TooltipTrigger>();
			if (this._descriptionTrigger) {
				this._descriptionEnabled = this._descriptionTrigger.enabled;
				// A tooltip already showing is closed, since disabling the trigger alone would
				// leave it visible.
				if (this._descriptionEnabled && ToolTip.Instance) {
					this._descriptionTrigger.OnPointerExit(null);
				}
				this._descriptionTrigger.enabled = false;
			}
		}

		internal void ReleaseDescription(UnityEngine.Object owner) {
			// The trigger is restored only when the last owner releases, and to the state it had
			// before suppression.
			if (!this._descriptionSuppressors.Remove(owner) || this._descriptionSuppressors.Count != 0) {
				return;
			}

			if (this._descriptionTrigger) {
				this._descriptionTrigger.enabled = this._descriptionEnabled;
			}
		}

		protected void SetDescriptionEnabled(TooltipTrigger trigger, bool enabled) {
			this._descriptionTrigger = trigger;
			this._descriptionEnabled = enabled;
			// The wanted state is stored even while suppressed, so a later release restores it.
			trigger.enabled = enabled && this._descriptionSuppressors.Count == 0;
		}

		/// <summary>
		/// The bindable parameter that data is bound.
		/// </summary>
		public virtual IBindableParam Target { get; protected set; }

		/// <summary>
		/// Gets whether a target is currently bound.
		/// </summary>
		public virtual bool IsBound => this.Target != null;

		public event Action OnUIValueChanged;

		public bool IsInteractable {
			get { return this.CanvasGroup.interactable; }
			set {
				this.CanvasGroup.interactable = value;
				// Non-interactive controls stay visible but dimmed to 20% opacity.
				this.CanvasGroup.alpha = value ? 1 : 0.2f;
			}
		}

		private CanvasGroup CanvasGroup {
			// Cached on first use; the Unity null check refetches if the component was destroyed.
			get => this._canvasGroup =
				this._canvasGroup ? this._canvasGroup : this.GetComponent<CanvasGroup>();
		}

		/// <summary>
		/// Creates an instance of <see cref="ParamControl"/> given an <see cref="IWrappedType"/>.
		/// </summary>
		/// <remarks>
		/// In the case where the <see cref="IParam"/> object is null, no exception is thrown
		/// as the instance returned will be null. This mirrors how UnityEngine.Objects
		/// will return null as well.
		/// </remarks>
		/// <param name="instance">
		/// The instance to generate a <see cref="ParamControl"/> given its <see cref="Type"/>.
		/// </param>
		/// <param name="parent">
		/// The parent to pass to the instantiated generated UI object.
		/// </param>
		/// <returns>
		/// A generically typed instance of <see cref="ParamControl"/>.
		/// </returns>
		public static ParamControl Create(IWrappedType instance, Transform parent) {
			ParamControl uiPrefab = SingletonScriptableObject<ParamControlPrefabRefs>.Instance.GetUIControlPrefab(instance);
			// Returns null when no prefab is registered for the type.
			return uiPrefab ? Instantiate(uiPrefab, parent, false) : null;
		}

		/// <summary>
		/// WARNING: Do not call this from subclasses without considering the circumstance of the binding
		/// in relation to the API's sync behaviors.
		/// </summary>
		protected void InvokeOnUIValueChanged() {
			this.OnUIValueChanged?.Invoke();
		}
	}

	/// <summary>
	/// Represents a general purpose binder for UI input logic.
	/// </summary>
	/// <typeparam name="T">The type of value to bind to.</typeparam>
	/// <remarks>
	/// Typically this class will need an event trigger added to the game object to respond
	/// to user input.
	/// </remarks>
	public abstract partial class ParamControl<T> : ParamControl {
		[SerializeField]
		protected TMP_Text displayNameComponent = default;

		protected T initialValue;
		protected TooltipTrigger tooltip;

		public abstract UnityEvent<T> UIValueChanged { get; }

		public override Type WrappedType => typeof(T);

		/// <summary>
		/// Gets the encapsulated value this <see cref="ParamControl"/> has contact with.
		/// Implemented as a boxed object instead of something like <see cref="IValueWrapper{T}"/>.
		/// </summary>
		public T CurrentValue => this.Target.GetValue<T>();

		protected override void Start() {
			base.Start();
			this.tooltip = this.gameObject.GetOrAddComponent<TooltipTrigger>();
			this.SetDescriptionEnabled(this.tooltip, this.tooltip.enabled);
			this.tooltip.tooltipPositioningType = TooltipTrigger.TooltipPositioningType.mousePositionAndFollow;

			if (this.Target is not null) {
				this.RetrieveTargetTooltip(true);
			}
		}

		protected internal void SetTooltip(string tooltipText) {
			if (this.tooltip != null) {
				this.SetDescriptionEnabled(this.tooltip, !string.IsNullOrEmpty(tooltipText));
				this.tooltip.text = tooltipText;
			} else if (!string.IsNullOrEmpty(tooltipText)) {
				Debug.LogError($"Control for {this.GetType().Name} does not have an appropriate tooltip component. Ensure the display name component is set.");
			}
		}

		public override void Bind(IBindableParam target) {
			// Rebinding always drops the previous listeners first, so handlers are never doubled.
			this.Unbind();
			if (target == null) {
				return;
			}

			// Any enum type is accepted even if T is not assignable from it.
			bool isEnum = typeof(Enum).IsAssignableFrom(target.WrappedType);

			if (!this.WrappedType.IsAssignableFrom(target.WrappedType) && !isEnum) {
				Debug.LogError($"Binding type mismatch: {target.WrappedType}, {this.WrappedType}");
				return;
			}

			this.Target = target;
			this.Target.Mutated += this.UpdateUI;
			// UpdateTarget is added before the change notification so listeners see the value
			// already written.
			this.UIValueChanged.AddListener(this.UpdateTarget);
			this.UIValueChanged.AddListener(this.InvokeOnUIValueChanged);
			// The UI is filled from the target before the label and interactability are set.
			this.UpdateUI(this, EventArgs.Empty);
			if (this.hasLabelText) {
				this.displayNameComponent.text = target.Label;
			}

			this.IsInteractable = true;
		}

		public override void Unbind() {
			if (this.Target == null) {
				return;
			}

			this.UIValueChanged.RemoveListener(this.InvokeOnUIValueChanged);
			this.UIValueChanged.RemoveListener(this.UpdateTarget);
			this.Target.Mutated -= this.UpdateUI;
			this.Target = null;
		}

		protected virtual void UpdateTarget(T value) => this.Target.ValueObject = value;

		protected virtual void ValidateUIControl<TComponent>(ref TComponent uiControl) where TComponent : Component {
			if (!uiControl) {
				uiControl = this.GetComponentInChildren<TComponent>();
			}

			if (!uiControl) {
				Debug.LogError($"A component of type {typeof(TComponent)} is expected on this GameObject or its children.");
			}
		}

		public override IEnumerable<string> GetKeywords() {
			if (this.Target == null) {
				yield break;
			}

			yield return this.Target.Label;
		}

		private void InvokeOnUIValueChanged(T value) => this.InvokeOnUIValueChanged();
	}

	public static class ParamControlExtensions {
		public static string RetrieveTargetTooltip<T>(this ParamControl<T> paramControl, bool setTooltip) {
			object modelInstance = paramControl.Target;

			// Returns empty when no tooltip is found, never null.
			string tooltip = string.Empty;
			if (modelInstance is null) {
				return tooltip;
			}

			// A sync wrapper is unwrapped so the tooltip comes from the wrapped model.
			if (modelInstance is ParamSync<T> s) {
				modelInstance = s.Target;
			}

			if (modelInstance is null) {
				return tooltip;
			}

			// A non-empty tooltip on the param wins over the type's CustomTooltipAttribute.
			if (modelInstance is Param<T> param && !string.IsNullOrEmpty(param.Tooltip)) {
				tooltip = param.Tooltip;
			} else {
				tooltip = modelInstance.GetType().GetCustomAttribute<CustomTooltipAttribute>(true)?.Tooltip ?? string.Empty;
			}

			if (setTooltip) {
				paramControl.SetTooltip(tooltip);
			}

			return tooltip;
		}
	}
}
