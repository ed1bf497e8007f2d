/*
 * Builds the node graph shown for the selected chapter's behaviors, limited to the open sub graph.
 * Poll follows the chapter selection, while chapter, spark and sub graph events only mark the
 * graph dirty. LateUpdate then rebuilds it on timer ticks, so many changes between ticks give one
 * rebuild. Each rebuild releases every node, then binds one node per visible cause or effect, adds
 * any projected nodes registered for the open sub graph, and rebuilds reroutes, the search filter
 * and comments over the new nodes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using ValdeDor.Builder.UI.BindableAssets;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Framework.Windowing.Utilities.Unity;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using ValdeDor.Common.Utilities.UI.Binding;
using TMPro;
using UnityEngine;

namespace ValdeDor.Builder.UI.NodeGraph
{
    /// <summary>
    /// Exposes the current nodes as a read-only list; its contents are replaced on every rebuild.
    /// </summary>
    public class BehaviorGraph : MonoBehaviour, IReadOnlyList<Node>, IPoll
    {
        public NodeGraphAssetCreator AssetCreator => assetCreator;

        public static BehaviorGraph Instance { get; private set; }

        /// <summary>
        /// A null or empty list removes the entry for the sub graph. Either way the graph is only
        /// marked dirty, so the change shows on the next tick's rebuild.
        /// </summary>
        public void SetProjectedNodes(SubGraph subGraph, IReadOnlyList<ProjectedNode> projectedNodes)
        {
            if (subGraph == null)
            {
                return;
            }

            if (projectedNodes == null || projectedNodes.Count == 0)
            {
                projectedNodesBySubGraph.Remove(subGraph.Guid);
            }
            else
            {
                projectedNodesBySubGraph[subGraph.Guid] = projectedNodes;
            }

            SetDirty();
        }

        private IGetRelease<Node> NodeCreator => assetCreator;

        [SerializeField]
        private NodeGraphAssetCreator assetCreator = new NodeGraphAssetCreator();

        [SerializeField]
        private SubGraphManager subGraphManager;

        [SerializeField]
        private TMP_InputField searchField;

        [SerializeField]
        private GraphView graphView;

        [SerializeField]
        private CommentManager commentManager;

        [SerializeField]
        private BehaviorRerouteManager _rerouteManager;

        /// <summary>
        /// Set to 10 ticks per second, which caps Poll and rebuilds at that rate.
        /// </summary>
        [SerializeField]
        private TickTimer tickTimer = new TickTimer(ticksPerSecond: 10.0f, allowedMissedTicks: 1.0f);

        /// <summary>
        /// Holds live nodes first, then projected ones, in the order Refresh adds them.
        /// </summary>
        private readonly List<Node> nodes = new List<Node>();
        /// <summary>
        /// Sparks whose instance collections this graph is subscribed to; Clear walks this list to
        /// unsubscribe.
        /// </summary>
        private readonly List<Spark> sparks = new List<Spark>();
        private readonly Dictionary<Guid, IReadOnlyList<ProjectedNode>> projectedNodesBySubGraph =
            new Dictionary<Guid, IReadOnlyList<ProjectedNode>>();

        private Chapter currentChapter;
        private bool isDirty;

        private void Awake()
        {
            // A second instance destroys its own GameObject and leaves the existing Instance in
            // place.
            if (Instance)
            {
                Destroy(gameObject);
                LogUtility.LogError($"There cannot be more than one instance of {nameof(BehaviorGraph)}");
                return;
            }

            Instance = this;

            // OnDestroy also runs when the layout is disabled, clearing Instance and destroying
            // this GameObject.
            LayoutManager.OnLayoutDisabled += OnDestroy;
        }

        protected void OnEnable()
        {
            // Hooks the selected chapter's spark collection before the first build.
            Poll();

            if (!subGraphManager)
            {
                subGraphManager = GetComponentInChildren<SubGraphManager>();
            }

            // Runs before Refresh so that Rebuild there finds the reroute manager already
            // configured.
            EnsureRerouteManager();
            Refresh();

            // Registers the same list object that OnDisable removes, so grid snapping sees nodes
            // as they are rebuilt.
            Singleton<UIData>.Instance.Grid.GroupsToSnapWhenIsSnapOnChanged.Add(nodes);

            if (subGraphManager)
            {
                subGraphManager.SubGraphChanged += Refresh;
                subGraphManager.SubGraphCreated += SetDirty;
            }

            if (searchField)
            {
                searchField.onValueChanged.AddListener(UpdateSearchInteractables);
            }
        }

        protected void OnDisable()
        {
            // Releases all nodes and detaches spark handlers; the chapter subscription made by
            // Poll is kept.
            Clear();

            Singleton<UIData>.Instance.Grid.GroupsToSnapWhenIsSnapOnChanged.Remove(nodes);

            if (subGraphManager)
            {
                subGraphManager.SubGraphChanged -= Refresh;
                subGraphManager.SubGraphCreated -= SetDirty;
            }

            if (searchField)
            {
                searchField.onValueChanged.RemoveListener(UpdateSearchInteractables);
            }
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
                Destroy(gameObject);
            }

            LayoutManager.OnLayoutDisabled -= OnDestroy;
        }

        public void ToggleFreeze(bool isFrozen)
        {
            Singleton<StateData>.Instance.BehaviorsFrozen = isFrozen;
        }

        private void LateUpdate()
        {
            // Both the poll and the rebuild run only on a tick, never on every frame.
            if (tickTimer.TryTick(Time.deltaTime))
            {
                Poll();

                if (isDirty)
                {
                    Refresh();
                    isDirty = false;
                }
            }
        }

        #region Retrieval

        public void Poll()
        {
            // On a selection change the handler moves from the old chapter's Sparks to the new
            // one's, so only one chapter is watched at a time.
            if (currentChapter != Singleton<AssetCache>.Instance.SelectedChapter)
            {
                if (currentChapter != null)
                {
                    currentChapter.Sparks.CollectionChanged -= SetDirty;
                }

                currentChapter = Singleton<AssetCache>.Instance.SelectedChapter;

                if (currentChapter != null)
                {
                    currentChapter.Sparks.CollectionChanged += SetDirty;
                }

                SetDirty();
            }
        }

        #endregion

        #region Adjustment

        public void SetDirty()
        {
            isDirty = true;
        }

        public void SetDirty(object sender, EventArgs e)
        {
            isDirty = true;
        }

        private void SetDirty(SubGraph subGraph)
        {
            isDirty = true;
        }

        /// <summary>
        /// For Add and Replace, each new behavior is connected to the open sub graph. For Reset,
        /// the sender's whole list is walked. Other actions make no change.
        /// </summary>
        private void AssignSubGraph(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (object newItem in e.NewItems)
                    {
                        if (newItem is IBehavior behavior)
                        {
                            AssignSubGraph(behavior);
                        }
                    }

                    break;
                case NotifyCollectionChangedAction.Replace:
                    foreach (object newItem in e.NewItems)
                    {
                        if (newItem is IBehavior behavior)
                        {
                            AssignSubGraph(behavior);
                        }
                    }

                    break;
                case NotifyCollectionChangedAction.Reset:
                    // Reset events carry no items, so the sender itself must be the behavior list.
                    if (sender is not IReadOnlyList<IBehavior> behaviors)
                    {
                        break;
                    }

                    foreach (IBehavior behavior in behaviors)
                    {
                        AssignSubGraph(behavior);
                    }

                    break;
            }
        }

        private void AssignSubGraph(IBehavior behavior)
        {
            var behaviorUI = Singleton<UIData>.Instance.GetOrCreateBehaviorUI(behavior);
            // With no sub graph manager, the behavior is connected to null, which is the root
            // graph.
            ObjectGraphUtility.Connect(subGraphManager ? subGraphManager.OpenSubGraph : null, behaviorUI);
        }

        private void Refresh()
        {
            // Unsubscribes first, so the handlers below are never attached twice to the same
            // spark.
            Clear();

            // Reads the chapter directly; with no selected chapter there are no sparks. Poll
            // normally keeps currentChapter in step with it.
            foreach (Spark spark in (IEnumerable<Spark>)(Singleton<AssetCache>.Instance.SelectedChapter?.Sparks) ?? Array.Empty<Spark>())
            {
                sparks.Add(spark);
                spark.CauseInstances.CollectionChanged += SetDirty;
                spark.EffectInstances.CollectionChanged += SetDirty;
                // A cause or effect added later is assigned to the sub graph open at that moment,
                // and then shows in the rebuild that the dirty mark starts.
                spark.CauseInstances.CollectionChanged += AssignSubGraph;
                spark.EffectInstances.CollectionChanged += AssignSubGraph;

                foreach (Cause cause in spark.CauseInstances)
                {
                    if (IsInCurrentSubGraph(cause))
                    {
                        nodes.Add(ToNode(cause));
                    }
                }

                foreach (Effect effect in spark.EffectInstances)
                {
                    if (IsInCurrentSubGraph(effect))
                    {
                        nodes.Add(ToNode(effect));
                    }
                }
            }

            // Live nodes are placed before projected nodes are added, so projected placement can
            // avoid them.
            Singleton<UIData>.Instance.PositionLiveElements(graphView.GetSpawnPosition());
            AddProjectedNodes();

            if (_rerouteManager)
            {
                _rerouteManager.Rebuild();
            }

            if (searchField)
            {
                UpdateSearchInteractables(searchField.text);
            }

            // Runs last, after all nodes exist.
            commentManager.Rebuild();
        }

        private void AddProjectedNodes()
        {
            SubGraph subGraph = subGraphManager ? subGraphManager.OpenSubGraph : null;

            // Projected nodes are only shown while their own sub graph is open; the root graph
            // never has any.
            if (subGraph == null ||
                !projectedNodesBySubGraph.TryGetValue(subGraph.Guid, out IReadOnlyList<ProjectedNode> projectedNodes))
            {
                return;
            }

            Vector2 spawnPosition = graphView.GetSpawnPosition();

            foreach (ProjectedNode projectedNodeInfo in projectedNodes)
            {
                if (projectedNodeInfo?.Asset == null)
                {
                    continue;
                }

                // Projected nodes come from their own prefab, while live nodes use the creator's
                // default.
                var projectedNode = assetCreator.Get(projectedNodeInfo.Prefab);

                projectedNode.Bind(projectedNodeInfo.Asset);

                Singleton<UIData>.Instance.Positions.TryLoadPosition(projectedNode);

                // A saved position wins. Only a node with none is placed beside the others, and
                // that position is saved so later rebuilds reuse it.
                if (!Singleton<UIData>.Instance.Positions.Values.ContainsKey(projectedNode.Guid))
                {
                    Singleton<UIData>.Instance.PositionNewElement(
                        GetProjectedNodePosition(spawnPosition, projectedNode),
                        projectedNode);
                    Singleton<UIData>.Instance.Positions.SavePosition(projectedNode);
                }

                nodes.Add(projectedNode);
            }
        }

        /// <summary>
        /// Moves right from the spawn point until the node's rect overlaps no existing node. Rects
        /// are taken as centered on their positions. For a node 150 wide, the step is max(200, 182)
        /// = 200; for one 300 wide, it is 332. With no nodes, the spawn point is returned at once.
        /// </summary>
        private Vector2 GetProjectedNodePosition(Vector2 spawnPosition, Node projectedNode)
        {
            Vector2 candidatePosition = spawnPosition;
            Vector2 nodeSize = projectedNode.RT.rect.size;
            float sideOffset = Mathf.Max(200.0f, nodeSize.x + 32.0f);

            // Tries nodes.Count + 1 positions. If all overlap, it returns the position one step
            // past the last one tried, without checking it.
            for (int attempt = 0; attempt < nodes.Count + 1; attempt++)
            {
                var candidateRect = new Rect(candidatePosition - nodeSize * 0.5f, nodeSize);
                var overlapsNode = false;

                foreach (Node node in nodes)
                {
                    if (node == null || !node.RT)
                    {
                        continue;
                    }

                    Vector2 existingSize = node.RT.rect.size;
                    var existingRect = new Rect(node.RT.anchoredPosition - existingSize * 0.5f, existingSize);

                    if (candidateRect.Overlaps(existingRect))
                    {
                        overlapsNode = true;
                        break;
                    }
                }

                if (!overlapsNode)
                {
                    return candidatePosition;
                }

                candidatePosition.x += sideOffset;
            }

            return candidatePosition;
        }

        private void Clear()
        {
            if (_rerouteManager)
            {
                _rerouteManager.Clear();
            }

            foreach (Spark spark in sparks)
            {
                spark.CauseInstances.CollectionChanged -= SetDirty;
                spark.EffectInstances.CollectionChanged -= SetDirty;
                spark.CauseInstances.CollectionChanged -= AssignSubGraph;
                spark.EffectInstances.CollectionChanged -= AssignSubGraph;
            }

            sparks.Clear();

            // Each removed node goes through DeInitializeNode, which unbinds it before handing it
            // back to the creator.
            nodes.RemoveThenDeInitializeElements(BindingFunctions.ResetArgs, DeInitializeNode);
        }

        private void DeInitializeNode(Node node)
        {
            node.Unbind();

            NodeCreator.Release(node);
        }

        #endregion

        #region Helpers

        private bool IsInCurrentSubGraph(IBehavior behavior)
        {
            // A null open sub graph stands for the root, so behaviors whose sub graph is null
            // match it.
            SubGraph subGraph = subGraphManager ? subGraphManager.OpenSubGraph : null;
            return Singleton<UIData>.Instance.GetOrCreateBehaviorUI(behavior)?.SubGraph == subGraph;
        }

        private Node ToNode(Behavior behavior)
        {
            IAsset bindableAsset = null;

            // A behavior that is both a Cause and an Effect skips this branch and is bound as an
            // effect.
            if (behavior is Cause cause and not Effect)
            {
                bindableAsset = UILists.GetBindableCause(cause);
            }

            if (bindableAsset == null && behavior is Effect effect)
            {
                bindableAsset = UILists.GetBindableEffect(effect);
            }

            // Fails when the behavior has no bindable counterpart, before a node is taken from the
            // creator.
            Check.NotNull(bindableAsset);

            Node node = NodeCreator.Get();
            node.Bind(bindableAsset);
            return node;
        }

        private void UpdateSearchInteractables(string value)
        {
            foreach (IMatchable matchable in nodes.GetMatchablesRecursive())
            {
                if (matchable is not IInteractable interactable)
                {
                    continue;
                }

                // Nodes and their nested matchables that don't match the search text become
                // non-interactable; matching ones are restored.
                interactable.IsInteractable = matchable.Matches(value);
            }
        }

        private void EnsureRerouteManager()
        {
            if (!_rerouteManager)
            {
                _rerouteManager = GetComponent<BehaviorRerouteManager>();
            }

            if (!_rerouteManager)
            {
                return;
            }

            _rerouteManager.Configure(assetCreator,
                subGraphManager,
                graphView);
        }

        #endregion

        #region IReadableList

        public IEnumerator<Node> GetEnumerator()
        {
            return nodes.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return nodes.GetEnumerator();
        }

        public int Count => nodes.Count;

        public Node this[int index] => nodes[index];

        #endregion

        #region Types

        /// <summary>
        /// Pairs an asset with the prefab used to display it in a sub graph where it doesn't live.
        /// </summary>
        public sealed class ProjectedNode
        {
            public ProjectedNode(IAsset asset, Node prefab)
            {
                Asset = asset;
                Prefab = prefab;
            }

            public IAsset Asset { get; }
            public Node Prefab { get; }
        }

        #endregion
    }
}
