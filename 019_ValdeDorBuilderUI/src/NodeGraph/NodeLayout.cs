/*
 * Sizes a node and arranges it as three stacked strips: inputs on top, contents in the middle and
 * outputs at the bottom. PerformLayout rebuilds the lists of active children and, unless resizing
 * is disabled, sizes the node from its socket count and content height. It then fits the three
 * strips to the node, centres the sockets in their strips and stacks the contents downward.
 * Afterwards it raises LayoutPerformed.
 */
using System;
using System.Collections.Generic;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using ValdeDor.Common.Utilities.UI.Layout;
using Unity.Mathematics;
using UnityEngine;

namespace ValdeDor.Builder.UI.NodeGraph
{
    [RequireComponent(typeof(RectTransform))]
    public class NodeLayout : MonoBehaviour, ILayout
    {
        /// <summary>
        /// When false, the node keeps its current size and only its children are arranged inside
        /// it.
        /// </summary>
        [SerializeField]
        private bool _shouldResizeNode = true;
        /// <summary>
        /// Height of each socket strip, and each socket's own width when spacing sockets.
        /// </summary>
        public float socketWidth;
        /// <summary>
        /// Horizontal step per socket; the part beyond socketWidth becomes the gap between
        /// neighbouring sockets.
        /// </summary>
        public float socketCellWidth;
        public Padding contentsPadding;
        public float contentsSpacing;
        public Vector2 nodeMinSize;
        public RectTransform node;
        public RectTransform inputsParent;
        public RectTransform contentsParent;
        public RectTransform outputsParent;
        /// <summary>
        /// Children listed here are left out of every layout list, so they are neither counted nor
        /// moved.
        /// </summary>
        public List<RectTransform> ignoreElements;

        public RectTransform RT => transform as RectTransform;

        /// <summary>
        /// Rebuilt on each pass and reused to avoid allocating new lists.
        /// </summary>
        private readonly List<RectTransform> sections = new List<RectTransform>();
        private readonly List<RectTransform> inputs = new List<RectTransform>();
        private readonly List<RectTransform> contents = new List<RectTransform>();
        private readonly List<RectTransform> outputs = new List<RectTransform>();

        public event EventHandler LayoutPerformed;

        private void Awake()
        {
            Check.Dependency(this, node);
            Check.Dependency(this, inputsParent);
            Check.Dependency(this, outputsParent);
            Check.Dependency(this, contentsParent);
        }

        [ContextMenu(nameof(PerformLayout))]
        public void PerformLayout()
        {
            InitLists();
            ResizeNode();
            LayoutSections();
            LayoutSockets();
            LayoutContents();
            LayoutPerformed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Clearing first means counts reflect only the children that are active now; ignored or
        /// inactive children are never sized or positioned.
        /// </summary>
        private void InitLists()
        {
            inputs.Clear();
            contents.Clear();
            outputs.Clear();
            sections.Clear();

            sections.Add(inputsParent);
            sections.Add(contentsParent);
            sections.Add(outputsParent);

            LayoutFunctions.AddActiveChildren(contentsParent, contents, ignoreElements);
            LayoutFunctions.AddActiveChildren(inputsParent, inputs, ignoreElements);
            LayoutFunctions.AddActiveChildren(outputsParent, outputs, ignoreElements);
        }
        
        private void ResizeNode()
        {
            if(!_shouldResizeNode)
                return;
            
            // Width fits the larger socket row plus two spare cells; for example, with 3 inputs, 1
            // output and 20-unit cells, the width is (3+2)*20 = 100 before the minimum-width
            // clamp.
            var spaceForSockets = GetSocketGroupWidth(inputs, outputs, socketCellWidth, 2);
            var contentHeight = LayoutFunctions.GetGUIStackLength(contents, contentsSpacing);
            foreach (var content in contents)
                contentHeight += GetSpacingBefore(content);

            // Height is the stacked contents, their extra leading spacing and the vertical
            // padding, plus one socket strip above and one below.
            float2 nodeSize = new float2(math.max(spaceForSockets, nodeMinSize.x), 0)
            {
                y = contentHeight + contentsPadding.top + contentsPadding.bottom
            };

            nodeSize.y += socketWidth; //For inputs
            nodeSize.y += socketWidth; //for outputs
            node.Resize(nodeSize);
        }

        private void LayoutSections()
        {
            Rectangle rect = node.rect;

            float2 socketSectionSize = new float2(rect.Size.x, socketWidth);
            inputsParent.Resize(socketSectionSize);
            outputsParent.Resize(socketSectionSize);

            // Contents take whatever height remains after the two socket strips.
            float2 contentsSectionSize = new float2(rect.Size.x, rect.Size.y - socketWidth - socketWidth);
            contentsParent.Resize(contentsSectionSize);
            sections.JustifyLeft(rect.Min.x);
            sections.Stretch(rect.Size.x);
            // Stacks the three sections in list order, starting at the node's top edge.
            sections.LineUpTopToBottom(rect.Max.y);
        }

        private void LayoutSockets()
        {
            // For example, 20-unit cells and 12-unit sockets leave an 8-unit gap between sockets.
            float spacing = socketCellWidth - socketWidth;

            if (inputs.Count > 0)
            {
                inputs.LineUpLeftToRight(0, spacing);
                Rectangle boundingRect = inputs.GetBounds();
                // Sockets are first laid out from x = 0, then the whole row is shifted so its
                // bounding box is centred in its strip.
                float2 offset = (float2)inputsParent.rect.center - boundingRect.Center;
                inputs.Offset(offset);
            }

            if (outputs.Count > 0)
            {
                outputs.LineUpLeftToRight(0, spacing);
                Rectangle boundingRect = outputs.GetBounds();
                float2 offset = (float2)outputsParent.rect.center - boundingRect.Center;
                outputs.Offset(offset);
            }
        }

        private void LayoutContents()
        {
            // With no active contents there is nothing to stack, so the pass stops here.
            if (contents.Count <= 0) return;
            
            Rectangle contentsRect = contentsParent.rect;

            contents.Stretch(contentsRect.Size.x - contentsPadding.left - contentsPadding.right);
            contents.JustifyLeft(contentsRect.Min.x + contentsPadding.left);
            
            // Cursor that starts at the padded top edge and moves down past each child's extra
            // spacing, the child itself and contentsSpacing.
            var prevYMin = contentsRect.Max.y - contentsPadding.top;
            foreach (var content in contents)
            {
                prevYMin -= GetSpacingBefore(content);
                
                //Do layout the content
                Rectangle contentWithYBounds = ((Rectangle)content.GetParentSpaceRect()).WithTop(prevYMin);
                content.SetParentSpaceRect(contentWithYBounds);

                // The next child starts contentsSpacing below this child's bottom edge.
                prevYMin = contentWithYBounds.Min.y - contentsSpacing;
            }
        }

        private static float GetSpacingBefore(RectTransform content)
        {
            // Children without IHaveLayoutSpacing get no extra space before them.
            var hasSpacing = content.GetComponent<IHaveLayoutSpacing>();
            return hasSpacing?.SpacingBefore ?? 0f;
        }

        private static float GetSocketGroupWidth(ICollection<RectTransform> inputs, ICollection<RectTransform> outputs, float socketCellWidth, int socketCellCountPadding)
        {
            int maxSockets = math.max(inputs.Count, outputs.Count);
            // With no sockets on either side, the sockets claim no width and nodeMinSize.x decides
            // the width.
            if (maxSockets == 0) return 0;
            maxSockets += socketCellCountPadding;
            return maxSockets * socketCellWidth;
        }
    }
}
