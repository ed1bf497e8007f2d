/*
 * Keeps the node list in step with the loaded book. A throttled LateUpdate polls for a change of
 * book, listens to that book's chapter collection, and rebuilds when either changes. Each rebuild
 * releases the old nodes to the asset creator. It then creates a start node, one bound node per
 * loaded chapter and an end node. Finally it lays the nodes out through UIData and reapplies the
 * search filter. The list is exposed read-only and is registered for grid snapping while the
 * component is enabled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ValdeDor.Builder.UI.BindableAssets;
using ValdeDor.Common.Assets.Loaders;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Manager.State;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using ValdeDor.Common.Utilities.UI.Binding;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Rectangle = ValdeDor.Common.Utilities.Rectangle;

namespace ValdeDor.Builder.UI.NodeGraph
{
    /// <summary>
    /// The graph holds one node per loaded chapter plus a start node at index 0 and an end node last,
    /// and it is rebuilt only when the book or its chapter list changes.
    /// </summary>
    public class ChapterGraph : MonoBehaviour, IReadOnlyList<Node>, IPoll
    {
        [SerializeField]
        private TMP_InputField searchField;
        [SerializeField]
        private GraphView graphView;
        [SerializeField]
        private NodeGraphAssetCreator assetCreator = new();
        /// <summary>
        /// LateUpdate does nothing on frames where this timer does not tick, so polling and
        /// rebuilding are throttled.
        /// </summary>
        [SerializeField]
        private TickTimer tickTimer = new(10, 1);
        
        private IGetRelease<Node> NodeCreator => assetCreator;
        
        private readonly List<Node> nodes = new();

        private Book currentBook = null;
        
        /// <summary>
        /// Set by chapter collection events or by a change of book, and handled on the next tick.
        /// </summary>
        bool isDirty;

        private void OnEnable()
        {
            // Polling first sets up currentBook and its subscription before the rebuild. If the
            // book changed, isDirty stays set, so the next tick rebuilds again.
            Poll();
            Refresh();
            UIData.Instance.Grid.GroupsToSnapWhenIsSnapOnChanged.Add(nodes);
            
            if (searchField)
                searchField.onValueChanged.AddListener(UpdateSearchInteractables);
        }

        private void OnDisable()
        {
            UIData.Instance.Grid.GroupsToSnapWhenIsSnapOnChanged.Remove(nodes);

            if (searchField)
                searchField.onValueChanged.RemoveListener(UpdateSearchInteractables);
            
            // All nodes are released on disable; OnEnable rebuilds them. The book subscription is
            // kept.
            Clear();
        }

        private void LateUpdate()
        {
            if (!tickTimer.TryTick(Time.deltaTime))
                return;

            Poll();
            
            if(!isDirty)
                return;
            
            Refresh();
            isDirty = false;
        }

        public void Poll()
        {
            if (Singleton<AssetCache>.Instance.LoadedBook != currentBook)
            {
                // Unsubscribing from the old book stops its chapter changes from marking this
                // graph dirty.
                if (currentBook != null) currentBook.Chapters.CollectionChanged -= SetDirty;
                currentBook = Singleton<AssetCache>.Instance.LoadedBook;
                if (currentBook != null) currentBook.Chapters.CollectionChanged += SetDirty;
                UIData.Instance.TryInitialize(null, EventArgs.Empty);
                SetDirty();
            }
        }

        private void SetDirty() => SetDirty(null, EventArgs.Empty);

        private void SetDirty(object sender, EventArgs a)
        {
            isDirty = true;
        }
        
        private void Refresh()
        {
            Clear();
            AddEdgeNode(UILists.ChapterStartConnectable, top: true);
            foreach (Common.Assets.Types.Chapters.Chapter chapter in Singleton<StateManager>.Instance.Assets.LoadedChapters)
                nodes.Add(ToNode(chapter));
            AddEdgeNode(UILists.ChapterEndConnectable, top: false);

            UIData.Instance.PositionElements(graphView.GetSpawnPosition(), nodes);

            if (searchField)
                UpdateSearchInteractables(searchField.text);
        }

        private void Clear()
        {
            // Iterating from the end means each RemoveAt takes the last element, so no remaining
            // items shift.
            for (int i = nodes.Count - 1; i >= 0; i--)
            {
                DeInitializeNode(nodes[i]);
                nodes.RemoveAt(i);
            }
        }

        private void DeInitializeNode(Node node)
        {
            node.Unbind();
            NodeCreator.Release(node);
        }

        private Node ToNode(Common.Assets.Types.Chapters.Chapter chapter)
        {
            // Reuses a node already in the list that wraps this chapter. Otherwise a node is taken
            // from NodeCreator and bound to the chapter's bindable wrapper.
            Node n = nodes.Find(n => (n.Target as BindableChapter)?.Target == chapter);
            if (n != null)
                return n;
            
            BindableChapter bindableObject = UILists.GetBindableChapter(chapter);
            n = NodeCreator.Get();
            n.Bind(bindableObject);
            return n;
        }

        /// <summary>The start node (first, at the top edge) or the end node (last, at the bottom edge).</summary>
        private void AddEdgeNode(IAsset target, bool top)
        {
            Node n = NodeCreator.Get();
            n.Bind(target);
            // The start node goes to index 0 before the chapters are added, and the end node is
            // appended after them, so it is last.
            nodes.Insert(top ? 0 : nodes.Count, n);

            // The node is placed at its edge and saved only when it has no stored position, so a
            // position the user chose is kept.
            if (!UIData.Instance.Positions.TryLoadPosition(n))
            {
                MoveNodeToTopOrBottom(n, top);
                UIData.Instance.Positions.SavePosition(n);
            }
        }

        private void UpdateSearchInteractables(string value)
        {
            // Every matchable found recursively in the nodes is checked. Those that do not match
            // are made non-interactable, not removed.
            foreach (IMatchable matchable in IMatchableUtility.GetMatchablesRecursive(nodes))
            {
                if (matchable is IInteractable interactable)
                {
                    interactable.IsInteractable = IMatchableUtility.Matches(matchable, value);
                }
            }
        }
        
        private const float parentEdgeToNodeEdgeDistance = 35;
        
        private static void MoveNodeToTopOrBottom(Node node, bool top)
        {
            Rectangle RT = (Rectangle)(node.RT.parent as RectTransform).rect;
            
            Vector2 nodeHalfSize = node.RT.rect.size / 2;
            
            // For example, with the parent's Extents.y at 300 and a node 80 tall, y = 300 - 35 -
            // 40 = 225. The top node then gets +225 and the bottom node gets -225.
            float y = RT.Extents.y - parentEdgeToNodeEdgeDistance - nodeHalfSize.y;

            node.RT.Move(new Vector2(0, y) * (top ? 1 : -1));
            // Snapping runs after the move, so the final position can differ slightly from the
            // computed edge offset.
            UIData.Instance.Grid.TrySnapElement(node);
        }

        public IEnumerator<Node> GetEnumerator() => nodes.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => nodes.GetEnumerator();

        public int Count => nodes.Count;
        
        public Node this[int index] => nodes[index];
    }
}
