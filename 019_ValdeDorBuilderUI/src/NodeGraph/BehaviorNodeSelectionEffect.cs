/*
 * Shows a highlight for one behavior while that behavior is in the global selection. The component
 * listens to the selection collection only while it is enabled. Init stores the behavior and
 * refreshes at once, and each later collection change re-checks membership.
 */
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Manager.State;
using ValdeDor.Common.Utilities;
using System.Collections.Specialized;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ValdeDor.Builder.UI.NodeGraph
{
    public class BehaviorNodeSelectionEffect : UIBehaviour
    {
        [SerializeField] private GameObject effectObject = default;

        private IBehavior behavior;

        protected override void Awake()
        {
            base.Awake();
            Check.Dependency(this, effectObject, nameof(effectObject));
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            StateManager.Instance.Assets.SelectedBehaviors.CollectionChanged += UpdateEffect;
        }

        protected override void OnDisable()
        {
            StateManager.Instance.Assets.SelectedBehaviors.CollectionChanged -= UpdateEffect;
            base.OnDisable();
        }

        public void Init(IBehavior behavior)
        {
            Check.NotNull(behavior, nameof(behavior));
            this.behavior = behavior;
            // Refreshes at once because the selection may already contain the behavior before any
            // collection change arrives.
            UpdateEffect();
        }

        private void UpdateEffect(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateEffect();
        }

        private void UpdateEffect()
        {
            var isSelected = StateManager.Instance.Assets.SelectedBehaviors.Contains(behavior);
            if (effectObject)
            {
                effectObject.gameObject.SetActive(isSelected);
            }
            if (isSelected)
            {
                // Moving to the last sibling draws the highlight above its siblings.
                transform.SetAsLastSibling();
            }
        }
    }
}
