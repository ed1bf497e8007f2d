/*
 * Shows a marker and tooltip on a sub-graph node while any of its behaviors fails validation. Init
 * subscribes to the sub-graph's behaviors collection, to the sparks of its chapter when there is
 * one, and to property changes of every behavior target that reports them; each of these events
 * re-runs Refresh. Unbind reverses all subscriptions and hides the marker, and both Init and
 * OnDestroy call it.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace ValdeDor.Builder.UI.NodeGraph
{
    /// <summary>
    /// Shows an error marker and tooltip while any behavior in the bound sub-graph has Error or
    /// Blocking severity.
    /// </summary>
    public class SubGraphErrorEffect : UIBehaviour
    {
        /// <summary>
        /// Tooltip text used when the failing behavior gives no reason of its own.
        /// </summary>
        private const string DEFAULT_ERROR_REASON = "This subgraph contains one or more behavior errors.";

        [SerializeField] private GameObject _effectObject;
        [SerializeField] private TooltipTrigger _effectTooltip;
        [SerializeField] private List<Graphic> _effectGraphics = new List<Graphic>();

        /// <summary>
        /// Keeps the exact objects subscribed to, so they can still be unsubscribed after they
        /// leave the behaviors collection.
        /// </summary>
        private readonly List<INotifyPropertyChanged> _observedBehaviors = new List<INotifyPropertyChanged>();
        private SubGraph _subGraph;
        private Chapter _chapter;

        protected override void Awake()
        {
            base.Awake();
            Check.Dependency(this, _effectObject, "_effectObject");
            // Colour and tooltip raycast padding are applied once here, not on every refresh.
            BehaviorGraphValidationVisuals.ApplyErrorColor(_effectGraphics);
            BehaviorGraphValidationVisuals.ApplyTooltipRaycastPadding(_effectTooltip, _effectGraphics);
        }

        public void Init(SubGraph subGraph)
        {
            Check.NotNull(subGraph, "subGraph");

            Unbind();
            _subGraph = subGraph;
            _subGraph.Behaviors.CollectionChanged += OnBehaviorsChanged;
            // A sub-graph without a chapter is still watched, just without the sparks
            // subscription.
            _chapter = _subGraph.Chapter?.Target;
            if (_chapter != null)
            {
                // A sparks change is handled the same way as a behaviors change: resubscribe, then
                // re-check.
                _chapter.Sparks.CollectionChanged += OnSparksChanged;
            }

            ObserveBehaviors();
            Refresh();
        }

        public void Unbind()
        {
            if (_subGraph != null)
            {
                _subGraph.Behaviors.CollectionChanged -= OnBehaviorsChanged;
            }

            if (_chapter != null)
            {
                _chapter.Sparks.CollectionChanged -= OnSparksChanged;
            }

            StopObservingBehaviors();
            _subGraph = null;
            _chapter = null;
            SetErrorVisibility(false);
        }

        protected override void OnDestroy()
        {
            Unbind();
            base.OnDestroy();
        }

        private void OnBehaviorsChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            ObserveBehaviors();
            Refresh();
        }

        private void OnSparksChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            ObserveBehaviors();
            Refresh();
        }

        private void ObserveBehaviors()
        {
            // Dropping all old subscriptions first means a rebuild never leaves a behavior
            // subscribed twice.
            StopObservingBehaviors();

            foreach (var behaviorUI in _subGraph.Behaviors)
            {
                // Null entries and targets without change notification are skipped, so those
                // behaviors are checked only when a collection changes.
                if (behaviorUI?.Target is INotifyPropertyChanged observable)
                {
                    observable.PropertyChanged += OnBehaviorChanged;
                    _observedBehaviors.Add(observable);
                }
            }
        }

        private void StopObservingBehaviors()
        {
            foreach (var observable in _observedBehaviors)
            {
                observable.PropertyChanged -= OnBehaviorChanged;
            }

            _observedBehaviors.Clear();
        }

        private void OnBehaviorChanged(object sender, PropertyChangedEventArgs args)
        {
            // Only changes to severity or error reason can alter the marker, so other properties
            // are ignored.
            if (args.PropertyName == nameof(IBehavior.ValidationSeverity) ||
                args.PropertyName == nameof(IBehavior.ErrorReason))
            {
                Refresh();
            }
        }

        private void Refresh()
        {
            IBehavior errorBehavior = null;
            if (_subGraph != null)
            {
                foreach (var behaviorUI in _subGraph.Behaviors)
                {
                    var behavior = behaviorUI?.Target;
                    // The first behavior with Error or Blocking severity wins. For example, with
                    // severities Warning, then Error with an empty reason, then Blocking with a
                    // reason, the second is chosen and the default text is shown.
                    if (behavior != null && behavior.ValidationSeverity is BehaviorValidationSeverity.Error or BehaviorValidationSeverity.Blocking)
                    {
                        errorBehavior = behavior;
                        break;
                    }
                }
            }

            var isError = errorBehavior != null;
            SetErrorVisibility(isError);
            // When there is no error, the default text is still written, but the tooltip has been
            // disabled just above.
            SetErrorTooltip(isError && !string.IsNullOrEmpty(errorBehavior.ErrorReason) ?
                errorBehavior.ErrorReason : DEFAULT_ERROR_REASON);
        }

        private void SetErrorTooltip(string reason)
        {
            if (_effectTooltip != null)
            {
                _effectTooltip.text = reason;
            }
        }

        private void SetErrorVisibility(bool isError)
        {
            if (_effectObject != null)
            {
                _effectObject.SetActive(isError);
            }

            if (_effectTooltip != null)
            {
                _effectTooltip.enabled = isError;
            }

            if (isError)
            {
                // Moving to the last sibling draws the marker above the other children of the same
                // parent.
                transform.SetAsLastSibling();
            }
        }
    }
}
