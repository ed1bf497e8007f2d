/*
 * Pans and scales the node graph so that the selected items, or all active nodes when nothing is
 * selected, fit inside the view. It joins the parent-space rects of the included items into one
 * bounding rectangle, moves the position transform by the negative of its center, and sets a
 * uniform scale that fits the bounds with some margin but never zooms in past 1.
 */
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Builder.UI.NodeGraph
{
    public class ZooomToFit : MonoBehaviour
    {
        [SerializeField] private RectTransform staticView;
        [SerializeField] private RectTransform scale;
        [SerializeField] private RectTransform position;
        [SerializeField] private Transform content;

        private IReadOnlyList<Node> nodes;

        private void Start()
        {
            // Looks for a component on this same GameObject that implements IReadOnlyList<Node>.
            nodes = GetComponent<IReadOnlyList<Node>>();
            Check.NotNull(nodes);
            Check.Dependency(this, position);
            // IsChildOf is also true for the transform itself, hence "or identical".
            if (!position.IsChildOf(scale)) LogUtility.LogError("position must be the child of or be identical to scale");
            if (!scale.IsChildOf(staticView)) LogUtility.LogError("scale must be the child of or be identical to staticView");
        }

        public void Perform()
        {
            Rectangle? bounds = null;
            var includedRects = new HashSet<RectTransform>();

            var selectables = content.GetComponentsInChildren<ISelectable>();
            var anySelected = selectables.Any(x => x.IsSelected);
            void IncludeBounds(RectTransform rt)
            {
                // Skips null and inactive rects. The HashSet also stops a rect reached both as a
                // selectable and as a node from being added twice.
                if (rt == null || !rt.gameObject.activeInHierarchy || !includedRects.Add(rt))
                    return;

                if (bounds != null)
                    bounds = Rectangle.Encapsulate(bounds.Value, rt.GetParentSpaceRect());
                else
                    bounds = rt.GetParentSpaceRect();
            }

            foreach (var selectable in selectables)
            {
                // If anything is selected, only selected items count. If nothing is selected,
                // every selectable is included, and the node pass below runs as well.
                if (!selectable.IsSelected && anySelected)
                    continue;

                if (selectable is not Component component)
                    continue;

                // Unity's equality check catches a component that has been destroyed but is still
                // referenced.
                if (component == null)
                    continue;

                IncludeBounds(component.transform as RectTransform);
            }

            if (!anySelected && nodes != null)
            {
                foreach (var node in nodes)
                {
                    if (node == null || !node.isActiveAndEnabled || node.Target == null)
                        continue;

                    IncludeBounds(node.RT);
                }
            }

            // With nothing to fit, the view is left as it is.
            if (bounds.HasValue == false)
                return;

            position.Move(-bounds.Value.Center);

            // With a 1000×500 view and 2000×400 bounds, the factors are (0.5, 1.25), so the scale
            // is 0.5 × 0.9 = 0.45. For 100×100 bounds the factor is 10 × 0.9 = 9, which is capped
            // to 1. A zero-size axis gives an infinite factor, so the other axis or the cap
            // decides.
            var factor = new Vector2(scale.rect.size.x / bounds.Value.Size.x, scale.rect.size.y / bounds.Value.Size.y);
            var value = Mathf.Min(Mathf.Min(factor.x, factor.y) * .9f, 1);
            scale.transform.localScale = Vector3.one * value;
        }
    }
}
