/*
 * Moves a set of UI elements by the pointer's displacement from a fixed start point, and records
 * the finished move as one undo group. A caller builds it with the drag start point, adds elements
 * (each one's current parent-space center is captured then), calls Drag repeatedly with the
 * current point, and can call RecordUndo afterwards. Every move looks the element up by guid in
 * UIData's live elements, so elements that have gone away are skipped instead of failing.
 */
using System;
using System.Collections.Generic;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using UnityEngine;

namespace ValdeDor.Builder.UI.NodeGraph
{
    public class UIElementDragger
    {
        /// <summary>
        /// Each entry pairs a guid with the center captured when it was added; Drag always offsets
        /// from these originals, so repeated calls don't accumulate.
        /// </summary>
        public HashSet<(Guid, Vector2)> Elements { get; } = new();

        readonly Vector2 startDragPoint;

        public UIElementDragger(Vector2 startDragPoint)
        {
            this.startDragPoint = startDragPoint;
        }

        public void Drag(Vector2 currentDragPoint)
        {
            // Example: start (100,50) and current (130,40) give offset (30,-10), so an element
            // captured at (0,0) lands at (30,-10) however many Drag calls came before.
            var offset = currentDragPoint - startDragPoint;

            foreach (var element in Elements) {
                var (guid, originalCenter) = element;
                MoveElement(guid, originalCenter + offset);
            }
        }

        public void RecordUndo()
        {
            UndoManager.StartGroup("Move Nodes");

            foreach (var element in Elements) {
                var (guid, originalCenter) = element;
                if (!UIData.Instance.LiveElements.TryGetValue(guid, out var liveElement)) { continue; }
                if (liveElement?.RT == null) { continue; }

                // The center is read back after the move, so it already includes grid snapping;
                // the command holds the original and this value and replays them through
                // MoveElement.
                var newCenter = liveElement.RT.GetParentSpaceRect().center;
                var command = new ModifyValueCommand<Vector2>(originalCenter, newCenter, value => MoveElement(guid, value));
                UndoManager.RecordChange("Move Node", command);
            }

            UndoManager.SubmitGroup();
        }

        public void Add(IUIElement element)
        {
            Elements.Add((element.Guid, element.RT.GetParentSpaceRect().center));
        }

        public void AddRange(IEnumerable<IUIElement> elements)
        {
            foreach (var element in elements) {
                Add(element);
            }
        }

        void MoveElement(Guid guid, Vector2 center)
        {
            if (!UIData.Instance.LiveElements.TryGetValue(guid, out var element)) { return; }
            if (element?.RT == null) { return; }

            // Move first, then snap, then save, so the stored position is the snapped one; the
            // type checks below let each element kind run its own change handling.
            UIHelper.Move(element.RT, center);
            UIData.Instance.Grid.TrySnapElement(element);
            UIData.Instance.Positions.SavePosition(element);
            if (element is Node node) { node.NotifyRectTransformChanged(); }
            if (element is StepSubGraphElement subGraph) { subGraph.NotifyDragged(); }
            if (element is RerouteNode r) { r.NotifyRectTransformChanged(); }
        }
    }
}
