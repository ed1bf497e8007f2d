/*
 * Shows a warning or error marker on a node for its behavior's validation state. Init applies the
 * current severity and reason and then listens to the behavior's PropertyChanged event. Later
 * changes to ValidationSeverity or ErrorReason refresh the icon, outline and tooltip. Unbind
 * detaches the listener; it runs before each rebind and on destroy, so only one behavior is
 * watched at a time.
 */
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Utilities;
using System.ComponentModel;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;

namespace ValdeDor.Builder.UI.NodeGraph
{
    public class BehaviorNodeErrorEffect : UIBehaviour
    {
        [SerializeField] private GameObject effectObject = default;
        [SerializeField] private TooltipTrigger effectTooltip = default;
        [SerializeField] private Image _effectIcon = default;
        [SerializeField] private GameObject _errorOutline = default;
        [SerializeField] private Sprite _warningIconSprite = default;
        [SerializeField] private Sprite _errorIconSprite = default;

        private IBehavior behavior;

        protected override void Awake()
        {
            base.Awake();
            Check.Dependency(this, effectObject, nameof(effectObject));
            Check.Dependency(this, _effectIcon, nameof(_effectIcon));
            Check.Dependency(this, _errorOutline, nameof(_errorOutline));
            Check.Dependency(this, _warningIconSprite, nameof(_warningIconSprite));
            Check.Dependency(this, _errorIconSprite, nameof(_errorIconSprite));
            BehaviorGraphValidationVisuals.ApplyTooltipRaycastPadding(effectTooltip);
        }

        /// <summary>
        /// Calling Unbind first drops any earlier behavior's subscription before switching. The
        /// cast to Behavior means Init accepts only IBehavior instances that are Behavior.
        /// </summary>
        public void Init(IBehavior behavior)
        {
            Check.NotNull(behavior, nameof(behavior));
            Unbind();
            this.behavior = behavior;
            SetValidationVisibility(behavior.ValidationSeverity);
            SetErrorTooltip(behavior.ErrorReason);
            ((Behavior)behavior).PropertyChanged += UpdateEffect;
        }

        public void Unbind()
        {
            // Returning early on a null behavior makes repeated calls harmless, for example from
            // BehaviorNode's unbind followed by OnDestroy.
            if (behavior == null) return;
            ((Behavior)behavior).PropertyChanged -= UpdateEffect;
            behavior = null;
        }

        protected override void OnDestroy()
        {
            Unbind();
            base.OnDestroy();
        }

        /// <summary>
        /// Other property names are ignored, and each relevant property refreshes only its own part
        /// of the marker.
        /// </summary>
        private void UpdateEffect(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName == nameof(IBehavior.ValidationSeverity))
            {
                SetValidationVisibility(behavior.ValidationSeverity);
            }
            if (propertyChangedEventArgs.PropertyName == nameof(IBehavior.ErrorReason))
            {
                var reason = behavior.ErrorReason;
                SetErrorTooltip(reason);
            }
        }

        private void SetErrorTooltip(string reason)
        {
            if (effectTooltip != null)
            {
                effectTooltip.text = reason;
            }
        }

        /// <summary>
        /// None hides the marker and the outline and disables the tooltip. Error or Blocking show
        /// the error sprite, the error color and the outline. Any other severity shows the warning
        /// sprite without the outline. The icon is left unchanged when there is no issue because
        /// its object is hidden.
        /// </summary>
        private void SetValidationVisibility(BehaviorValidationSeverity severity)
        {
            bool hasValidationIssue = severity != BehaviorValidationSeverity.None;
            bool isError = severity is BehaviorValidationSeverity.Error or BehaviorValidationSeverity.Blocking;

            if (effectObject != null)
            {
                effectObject.gameObject.SetActive(hasValidationIssue);
            }

            if (_errorOutline != null)
            {
                _errorOutline.SetActive(isError);
            }

            if (_effectIcon != null && hasValidationIssue)
            {
                _effectIcon.sprite = isError ? _errorIconSprite : _warningIconSprite;
                _effectIcon.color = isError ? BehaviorGraphValidationVisuals.ErrorColor
                    : BehaviorGraphValidationVisuals.WarningColor;
            }
            if (effectTooltip != null)
            {
                effectTooltip.enabled = hasValidationIssue;
            }
            if (hasValidationIssue)
            {
                // Moving to the last sibling draws the marker above its siblings.
                transform.SetAsLastSibling();
            }
        }
    }
}
