/*
 * MonoBehaviour view of one UIGroup: every LateUpdate it reapplies the group's name and color and
 * resizes itself to enclose the live elements whose guids the group lists. Dragging it with an
 * allowed button moves all those elements together through a UIElementDragger made at drag start.
 * Editing the text field writes the name back to the group that UIData holds under this view's
 * guid. Until Bind is called, polling does nothing, Guid is empty and name edits are ignored.
 */
using System;
using System.Collections.Generic;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using ValdeDor.Common.Utilities.UI.Binding;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Graphic = UnityEngine.UI.Graphic;
using Image = UnityEngine.UI.Image;

namespace ValdeDor.Builder.UI.NodeGraph
{
    public class UIGroupElement : MonoBehaviour, IPoll, IUIElement, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>
        /// Only these buttons begin or continue a group drag; the default is the left button alone.
        /// </summary>
        [SerializeField] List<PointerEventData.InputButton> dragButtons = new() { PointerEventData.InputButton.Left };
        [SerializeField] TMP_InputField textInput;
        [SerializeField] Graphic background;
        [SerializeField] Graphic tab;

        public UIGroup Target { get; private set; }

        public Guid Guid => Target == null ? Guid.Empty : Target.guid;
        public string Name => Target == null ? "not bound" : Target.Name;
        public RectTransform RT => transform as RectTransform;

        /// <summary>
        /// Set only by OnBeginDrag with an allowed button and cleared by OnEndDrag.
        /// </summary>
        UIElementDragger nodeDragger;
        Canvas canvas;

        void Start()
        {
            textInput.onValueChanged.AddListener(UpdateGroupName);
        }

        void LateUpdate()
        {
            Poll();
        }

        public void Bind(UIGroup target)
        {
            Unbind();
            Target = target;

            // Polls at once so the view shows the group before the next LateUpdate.
            Poll();
        }

        public void Unbind()
        {
            Target = null;
        }

        public void Poll()
        {
            if (Target == null) { return; }

            PollName();
            PollColor();
            PollBounds();
        }

        public void PollName()
        {
            // SetTextWithoutNotify keeps the per-frame refresh from firing onValueChanged and
            // looping back into UpdateGroupName.
            textInput.SetTextWithoutNotify(Target.name);
        }

        public void PollColor()
        {
            background.color = Target.Color;
            tab.color = Target.Color;
        }

        public void PollBounds()
        {
            // Starts with no bounds; the first live member seeds the rectangle and each later one
            // widens it.
            Rectangle? rect = null;
            foreach (var guid in Target.elementGuids) {
                if (!UIData.Instance.LiveElements.TryGetValue(guid, out var element)) continue;
                // Unity's bool conversion is false for destroyed objects, so destroyed elements
                // still in the dictionary add no bounds.
                if (element is Component component && component) {
                    if (rect is { } r) {
                        rect = Rectangle.Encapsulate(r, element.RT.GetParentSpaceRect());
                    }
                    else {
                        rect = element.RT.GetParentSpaceRect();
                    }
                }
            }
            // With no live members the view keeps its previous rect.
            if (rect is {} r2) {
                RT.SetParentSpaceRect(r2);
            }
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            // The canvas is found lazily before the button check, so it is ready for OnDrag's
            // conversions.
            if (!canvas) {
                canvas = GetComponentInParent<Canvas>();
            }
            if (!dragButtons.Contains(eventData.button)) { return; }

            var point = RT.ScreenPointToPointInParentSpace(canvas, eventData);
            nodeDragger = new UIElementDragger(point);
            nodeDragger.AddRange(GetNodes());
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!dragButtons.Contains(eventData.button)) { return; }

            var point = RT.ScreenPointToPointInParentSpace(canvas, eventData);
            nodeDragger.Drag(point);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            nodeDragger = null;
        }

        IEnumerable<IUIElement> GetNodes()
        {
            // Members come from the group UIData holds under this guid rather than from Target, so
            // a bound group not registered there drags nothing.
            if (!UIData.Instance.Groups.TryGetValue(Guid, out var group)) {
                yield break;
            }

            foreach (var guid in group.elementGuids) {
                if (UIData.Instance.LiveElements.TryGetValue(guid, out var element)) {
                    if (element is null) { continue; }
                    yield return element;
                }
            }
        }

        void UpdateGroupName(string text)
        {
            if (Guid == Guid.Empty) return;
            if (!UIData.Instance.Groups.TryGetValue(Guid, out var group)) return;
            group.name = text;
        }
    }
}
