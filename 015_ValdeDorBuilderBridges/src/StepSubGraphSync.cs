/*
 * Keeps one node-graph SubGraph per step of the selected chapter's step plan in line with a
 * StepManager, and turns user edits on those graphs back into StepManager calls. On enable it
 * polls each frame until a StepManager exists, then subscribes to plan, step, chapter-change and
 * play-mode events; every one of these ends in SyncPlan. SyncPlan creates or refreshes the step
 * subgraphs, rebuilds their projected AllInputs, Legacy Completion and Outcome nodes, redraws
 * stored edges, and deletes subgraphs whose step has left the plan. As UIManager's external
 * connection handler, it writes each connect or disconnect that touches a step-plan node to
 * StepManager as a StepPlanGraphEdge, and draws or removes the link only once StepManager accepts
 * it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Builder.Panels.StepManager;
using ValdeDor.Builder.UI;
using ValdeDor.Builder.UI.BindableAssets;
using ValdeDor.Builder.UI.NodeGraph;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Runtime.Steps;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Builder.Bridges
{
    /// <summary>
    /// Bridge from StepManager plans to per-step node graphs.
    /// Each step has its own SubGraph.
    /// </summary>
    [RequireComponent(typeof(SubGraphManager))]
    public sealed class StepSubGraphSync : MonoBehaviour, UIManager.IExternalGraphConnectionHandler
    {
        /// <summary>
        /// Handed to SubGraphManager in Awake and passed again each time SyncPlan creates a step
        /// subgraph.
        /// </summary>
        [SerializeField] private StepSubGraphElement _stepNodePrefab;
        /// <summary>
        /// If one of these projected-node prefabs is unassigned, the node asset is still built and
        /// registered for edge lookup, but no node is projected for it.
        /// </summary>
        [SerializeField] private StepPlanGraphNodeUI _outcomeNodePrefab;
        [SerializeField] private StepPlanGraphNodeUI _allInputsNodePrefab;
        [SerializeField] private StepPlanGraphNodeUI _legacyCompletionNodePrefab;
        /// <summary>
        /// Shown only while the open subgraph is a step subgraph; see
        /// UpdateAllInputsButtonVisibility.
        /// </summary>
        [SerializeField] private Button _buttonAddAllInputs;

        /// <summary>
        /// Fallback title for a step node when the step is null or its display name is blank.
        /// </summary>
        private const string DEFAULT_STEP_NODE_NAME = "Step";
        private StepManager _stepManager;
        private SubGraphManager _subGraphManager;
        /// <summary>
        /// Non-null while BindWhenReady is polling; cleared by the coroutine when it finishes or by
        /// UnbindStepManager.
        /// </summary>
        private Coroutine _bindCoroutine;
        /// <summary>
        /// Non-null while a deferred resync is pending, which lets QueueReconciliation merge
        /// repeated requests into one.
        /// </summary>
        private Coroutine _reconcileCoroutine;
        /// <summary>
        /// Guards against subscribing twice in BindStepManager and against unsubscribing events
        /// that were never added.
        /// </summary>
        private bool _isBound;

        /// <summary>
        /// Runs before OnEnable, so the step prefab reaches SubGraphManager before any step
        /// subgraph can be created.
        /// </summary>
        private void Awake()
        {
            _subGraphManager = GetComponent<SubGraphManager>();
            if (_subGraphManager != null)
            {
                _subGraphManager.SetStepElementPrefab(_stepNodePrefab);
            }
        }

        private void OnEnable()
        {
            // The handler is also registered in BindStepManager; OnDisable clears it with null so
            // connections stop being routed here while disabled.
            UIManager.SetExternalGraphConnectionHandler(this);
            if (_buttonAddAllInputs != null)
            {
                _buttonAddAllInputs.onClick.AddListener(AddAllInputsNode);
            }

            if (_subGraphManager != null)
            {
                // Lets the button follow the open subgraph as the user opens and closes graphs.
                _subGraphManager.SubGraphChanged += UpdateAllInputsButtonVisibility;
            }

            // Sets the starting visibility before any change event has fired.
            UpdateAllInputsButtonVisibility();
            // Each enable starts a new poll; OnDisable stops it through UnbindStepManager.
            _bindCoroutine = StartCoroutine(BindWhenReady());
        }

        private void OnDisable()
        {
            UIManager.SetExternalGraphConnectionHandler(null);
            if (_buttonAddAllInputs != null)
            {
                _buttonAddAllInputs.onClick.RemoveListener(AddAllInputsNode);
            }

            if (_subGraphManager != null)
            {
                _subGraphManager.SubGraphChanged -= UpdateAllInputsButtonVisibility;
            }

            // Stops pending coroutines and detaches events; _stepManager is kept, so a later
            // enable binds again without polling.
            UnbindStepManager();
        }

        private void UpdateAllInputsButtonVisibility()
        {
            if (_buttonAddAllInputs != null)
            {
                // A null OpenSubGraph makes the ?. expression null, and null == true is false, so
                // the button hides.
                _buttonAddAllInputs.gameObject.SetActive(_subGraphManager != null && _subGraphManager.OpenSubGraph?.IsStepSubGraph == true);
            }
        }

        private void HandlePlanChanged(StepPlan plan)
        {
            // The plan passed here is dereferenced inside SyncPlan, so this event must supply a
            // non-null plan.
            SyncPlan(plan);
        }

        private void HandleStepChanged(StepDefinition step)
        {
            if (step == null || _subGraphManager == null)
            {
                return;
            }

            // A change to any single step triggers a resync of the whole selected chapter plan,
            // not just that step; a null step is ignored.
            SyncCurrentChapterPlan();
        }

        /// <summary>
        /// Runs in two passes. The first creates or fetches a subgraph for each valid step, numbers
        /// it and rebuilds its nodes. The second deletes every step subgraph in the selected
        /// chapter whose step id was not seen, and leaves subgraphs that are not step subgraphs
        /// alone.
        /// </summary>
        private void SyncPlan(StepPlan plan)
        {
            if (_subGraphManager == null)
            {
                return;
            }

            ChapterUI chapterUI = UIData.Instance.GetOrCreateSelectedChapterUI();
            if (chapterUI == null)
            {
                return;
            }

            // Filled by the first pass so that the second pass knows which step subgraphs to keep.
            HashSet<Guid> activeStepIds = new HashSet<Guid>();
            if (plan.Steps != null)
            {
                for (int i = 0; i < plan.Steps.Count; i++)
                {
                    StepDefinition step = plan.Steps[i];
                    // Null steps and steps with an empty id get no subgraph and are not added to
                    // the active set.
                    if (step == null || step.StepId == Guid.Empty)
                    {
                        continue;
                    }

                    activeStepIds.Add(step.StepId);
                    SubGraph subGraph = _subGraphManager.CreateStepSubGraph(step.StepId, GetStepNodeName(step), _stepNodePrefab);
                    if (subGraph != null)
                    {
                        // The number is 1-based and taken from the raw list position, so skipped
                        // entries still use up a number: if Steps[1] is null, Steps[2] gets 3.
                        subGraph.StepDisplayIndex = i + 1;
                        ReconcileStepGraphNodes(step, subGraph);
                    }
                }
            }

            // Walks backwards, so if entries leave SubGraphs during the loop, the ones still to be
            // visited do not shift.
            for (int i = chapterUI.SubGraphs.Count - 1; i >= 0; i--)
            {
                SubGraph subGraph = chapterUI.SubGraphs[i];
                if (subGraph == null || !subGraph.IsStepSubGraph || activeStepIds.Contains(subGraph.StepId))
                {
                    continue;
                }

                // Closes the subgraph first so the editor is not left open on a graph that is
                // about to be deleted.
                if (_subGraphManager.OpenSubGraph == subGraph)
                {
                    _subGraphManager.OpenSubGraph = null;
                }

                // Teardown order: drop the projected nodes, remove step-boundary links, detach the
                // subgraph from the chapter, and only then announce the deletion by guid.
                BehaviorGraph.Instance?.SetProjectedNodes(subGraph, null);
                chapterUI.RemoveStepBoundaryConnections(subGraph.Guid);
                chapterUI.Disconnect(subGraph);
                UIData.Instance.NotifyDeletedAsset(subGraph.Guid);
            }
        }

        /// <summary>
        /// Rebuilds the projected node assets and UI for a step graph
        /// and redraws its persisted edges.
        /// </summary>
        private void ReconcileStepGraphNodes(StepDefinition step, SubGraph subGraph)
        {
            if (BehaviorGraph.Instance == null || step == null || subGraph == null)
            {
                return;
            }

            // Node ids and outcome ids share one dictionary, and ConnectPersistedEdges looks up
            // both edge sources and edge targets in it. A repeated id overwrites the earlier asset
            // here, but both assets stay in projectedNodes.
            Dictionary<Guid, StepPlanGraphNodeAsset> assetsById = new Dictionary<Guid, StepPlanGraphNodeAsset>();
            List<BehaviorGraph.ProjectedNode> projectedNodes = new List<BehaviorGraph.ProjectedNode>();

            if (step.GraphNodes != null)
            {
                foreach (StepPlanGraphNode graphNode in step.GraphNodes)
                {
                    if (graphNode == null || graphNode.NodeId == Guid.Empty)
                    {
                        continue;
                    }

                    // Any node type other than AllInputs gets the Legacy Completion title here and
                    // the Legacy Completion prefab below.
                    string title = graphNode.Type == StepPlanGraphNodeType.AllInputs ? "All Inputs" : "Legacy Completion";
                    // The lambdas capture this step's id and this node's id, so the node's UI can
                    // change its port count or remove itself through StepManager; with no
                    // StepManager bound, the ?. makes them do nothing.
                    StepPlanGraphNodeAsset asset = new StepPlanGraphNodeAsset(step.StepId, graphNode, title, graphNode.LegacyCompletion?.LegacyOutcomes)
                    {
                        ChangeInputCount = count => _stepManager?.SetStepPlanInputPortCount(step.StepId, graphNode.NodeId, count),
                        RemoveNode = () => _stepManager?.RemoveAllInputsNode(step.StepId, graphNode.NodeId),
                    };
                    assetsById[graphNode.NodeId] = asset;
                    StepPlanGraphNodeUI nodeUI = graphNode.Type == StepPlanGraphNodeType.AllInputs ? _allInputsNodePrefab : _legacyCompletionNodePrefab;
                    // A missing prefab skips only the projection; the asset stays in assetsById,
                    // so edges can still be resolved against it.
                    if (nodeUI != null)
                    {
                        projectedNodes.Add(new BehaviorGraph.ProjectedNode(asset, nodeUI));
                    }
                }
            }

            if (step.Outcomes != null)
            {
                foreach (StepOutcomeDefinition outcome in step.Outcomes)
                {
                    if (outcome == null || outcome.OutcomeId == Guid.Empty)
                    {
                        continue;
                    }

                    // Outcome assets use the outcome constructor and are keyed by OutcomeId in the
                    // same dictionary as graph nodes.
                    StepPlanGraphNodeAsset asset = new StepPlanGraphNodeAsset(step.StepId, outcome);
                    assetsById[outcome.OutcomeId] = asset;
                    if (_outcomeNodePrefab != null)
                    {
                        projectedNodes.Add(new BehaviorGraph.ProjectedNode(asset, _outcomeNodePrefab));
                    }
                }
            }

            // Stale links from behaviors to the previous step-plan assets are removed first, then
            // stored edges are drawn onto the new assets, and finally the new nodes replace the
            // old projection.
            ClearStepPlanConnections(subGraph);
            ConnectPersistedEdges(step, subGraph, assetsById);
            BehaviorGraph.Instance.SetProjectedNodes(subGraph, projectedNodes);
        }

        /// <summary>
        /// Handler for the add button. It only asks StepManager to add a node to the open step's
        /// plan and does not project anything itself.
        /// </summary>
        private void AddAllInputsNode()
        {
            SubGraph subGraph = _subGraphManager?.OpenSubGraph;
            if (subGraph?.IsStepSubGraph != true || _stepManager == null)
            {
                return;
            }

            _stepManager.AddAllInputsNode(subGraph.StepId);
        }

        /// <summary>
        /// Removes, for every live behavior in the subgraph, each link whose other end sits on a
        /// step-plan node asset; links between two behaviors are kept. The inner loop runs
        /// backwards because DisconnectVisualPair removes entries from the connection being walked.
        /// </summary>
        private static void ClearStepPlanConnections(SubGraph subGraph)
        {
            if (subGraph?.Behaviors == null)
            {
                return;
            }

            foreach (BehaviorUI behaviorUI in subGraph.Behaviors)
            {
                // Null UI entries and behaviors that do not resolve to a live connectable are
                // skipped.
                IConnectable behaviorConnectable = behaviorUI == null ? null : ResolveLiveBehaviorConnectable(subGraph, behaviorUI.Guid);
                if (behaviorConnectable == null)
                {
                    continue;
                }

                foreach (IConnection connection in behaviorConnectable.Connections)
                {
                    for (int i = connection.Count - 1; i >= 0; i--)
                    {
                        if (connection[i].Container is StepPlanGraphNodeAsset)
                        {
                            DisconnectVisualPair(connection, connection[i]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds visual links from the step's stored edges. Each edge needs a resolved output
        /// source and a resolved input target; an edge with either end missing is dropped without
        /// error.
        /// </summary>
        private static void ConnectPersistedEdges(StepDefinition step, SubGraph subGraph, IReadOnlyDictionary<Guid, StepPlanGraphNodeAsset> assets)
        {
            if (step.GraphEdges == null)
            {
                return;
            }

            foreach (StepPlanGraphEdge edge in step.GraphEdges)
            {
                // Edges that StepPlanGraphSource rejects for this step are skipped.
                if (!StepPlanGraphSource.IsValid(step, edge))
                {
                    continue;
                }

                IConnection source = null;
                if (edge.SourceType == StepPlanGraphEdgeSourceType.StepSignal)
                {
                    IConnectable sourceBehavior = ResolveLiveBehaviorConnectable(subGraph, edge.SourceBehaviorGuidInstance);
                    // A StepSignal source must be a behavior present in this subgraph, its stored
                    // index must be within that behavior's Connections, and the connection there
                    // must be an output.
                    if (sourceBehavior != null && edge.SourceOutputIndex >= 0 && edge.SourceOutputIndex < sourceBehavior.Connections.Count)
                    {
                        IConnection candidate = sourceBehavior.Connections[edge.SourceOutputIndex];
                        source = candidate.IsInput ? null : candidate;
                    }
                }
                else if (assets.TryGetValue(edge.SourceNodeId, out StepPlanGraphNodeAsset sourceNode))
                {
                    // The stored index is relative to the node's outputs: with OutputStartIndex 3
                    // and SourceOutputIndex 1, Connections[4] is used.
                    int sourceIndex = sourceNode.OutputStartIndex + edge.SourceOutputIndex;
                    if (sourceIndex >= 0 && sourceIndex < sourceNode.Connections.Count)
                    {
                        source = sourceNode.Connections[sourceIndex];
                    }
                }

                IConnection target = null;
                if (edge.TargetType == StepPlanGraphEdgeTargetType.Outcome &&
                    assets.TryGetValue(edge.TargetOutcomeId, out StepPlanGraphNodeAsset outcomeNode))
                {
                    // An outcome node's first connection serves as its input port.
                    target = outcomeNode.Connections[0];
                }
                else if (edge.TargetType == StepPlanGraphEdgeTargetType.AllInputsPort &&
                    assets.TryGetValue(edge.TargetNodeId, out StepPlanGraphNodeAsset inputNode))
                {
                    // The port is found by its stored port id rather than a stored position, and
                    // the resulting index is bounds-checked.
                    int inputIndex = inputNode.GetInputIndex(edge.TargetInputPortId);
                    if (inputIndex >= 0 && inputIndex < inputNode.Connections.Count)
                    {
                        target = inputNode.Connections[inputIndex];
                    }
                }

                if (source != null && target != null)
                {
                    ConnectVisualPair(source, target);
                }
            }
        }

        /// <summary>
        /// Returns null unless the behavior id is non-empty and listed in this subgraph's
        /// Behaviors, so behaviors from other subgraphs are never linked. The behavior is then
        /// looked up in the selected chapter and mapped to its bindable asset, which must be
        /// IConnectable.
        /// </summary>
        private static IConnectable ResolveLiveBehaviorConnectable(SubGraph subGraph, Guid behaviorId)
        {
            if (behaviorId == Guid.Empty || subGraph?.Behaviors == null || !subGraph.Behaviors.Any(item => item != null && item.Guid == behaviorId))
            {
                return null;
            }

            IBehavior behavior = BuilderUIUtility.FindBehavior(AssetCache.Instance.SelectedChapter, behaviorId);
            return behavior == null ? null : UILists.GetBindableAsset(behavior) as IConnectable;
        }

        /// <summary>
        /// Claims any pair in which at least one end belongs to a step-plan node asset; other pairs
        /// are left to UIManager.
        /// </summary>
        public bool CanHandle(IConnection a, IConnection b)
        {
            return a?.Container is StepPlanGraphNodeAsset || b?.Container is StepPlanGraphNodeAsset;
        }

        /// <summary>
        /// The edge is stored before anything is drawn. A pair that cannot become an edge, a
        /// missing StepManager, or a refusal from StepManager returns false and leaves the visuals
        /// unchanged.
        /// </summary>
        public bool Connect(IConnection a, IConnection b)
        {
            if (!TryBuildGraphEdge(a, b, out Guid stepId, out StepPlanGraphEdge edge) ||
                _stepManager == null || !_stepManager.SetStepPlanGraphEdge(stepId, edge, true))
            {
                return false;
            }

            ConnectVisualPair(a, b);
            return true;
        }

        /// <summary>
        /// Same as Connect, but passes false to StepManager to remove the edge and erases the link
        /// only after StepManager accepts.
        /// </summary>
        public bool Disconnect(IConnection a, IConnection b)
        {
            if (!TryBuildGraphEdge(a, b, out Guid stepId, out StepPlanGraphEdge edge) ||
                _stepManager == null || !_stepManager.SetStepPlanGraphEdge(stepId, edge, false))
            {
                return false;
            }

            DisconnectVisualPair(a, b);
            return true;
        }

        /// <summary>
        /// The pair must have exactly one input end, and that end must be a step-plan node; stepId
        /// is taken from that node. The source can be a non-outcome step-plan node of the same
        /// step, or a behavior cause or effect. The target must be an outcome or an AllInputs port,
        /// so a Legacy Completion node as target is rejected. On any rejection the method returns
        /// false, and edge may be partly filled.
        /// </summary>
        private bool TryBuildGraphEdge(IConnection a, IConnection b, out Guid stepId, out StepPlanGraphEdge edge)
        {
            stepId = Guid.Empty;
            edge = null;
            // Two inputs or two outputs cannot form an edge.
            if (a == null || b == null || a.IsInput == b.IsInput)
            {
                return false;
            }

            IConnection inputConnection = a.IsInput ? a : b;
            IConnection outputConnection = a.IsInput ? b : a;
            if (!(inputConnection.Container is StepPlanGraphNodeAsset targetNode))
            {
                return false;
            }

            stepId = targetNode.StepId;
            edge = new StepPlanGraphEdge();

            StepPlanGraphNodeAsset sourceNode = outputConnection.Container as StepPlanGraphNodeAsset;
            if (sourceNode != null)
            {
                // Cross-step links and links out of an outcome node are rejected.
                if (sourceNode.StepId != stepId || sourceNode.IsOutcome)
                {
                    return false;
                }

                edge.SourceType = sourceNode.NodeType == StepPlanGraphNodeType.AllInputs
                    ? StepPlanGraphEdgeSourceType.AllInputsResult
                    : StepPlanGraphEdgeSourceType.LegacyCompletionResult;
                edge.SourceNodeId = sourceNode.NodeId;
                // Stored relative to the node's outputs; ConnectPersistedEdges adds
                // OutputStartIndex back when redrawing.
                edge.SourceOutputIndex = sourceNode.GetOutputIndex(outputConnection);
            }
            else if (outputConnection.Container is BindableCause bindableCause && bindableCause.Target != null)
            {
                edge.SourceType = StepPlanGraphEdgeSourceType.StepSignal;
                edge.SourceBehaviorGuidInstance = bindableCause.Target.GuidInstance;
                // Stored as the absolute position in the behavior's Connections, which is how
                // ConnectPersistedEdges reads StepSignal indices back; if the connection is not
                // found, IndexOf gives -1 and the check below rejects it.
                edge.SourceOutputIndex = bindableCause.Connections.IndexOf(outputConnection);
            }
            else if (outputConnection.Container is BindableEffect bindableEffect && bindableEffect.Target != null)
            {
                edge.SourceType = StepPlanGraphEdgeSourceType.StepSignal;
                edge.SourceBehaviorGuidInstance = bindableEffect.Target.GuidInstance;
                edge.SourceOutputIndex = bindableEffect.Connections.IndexOf(outputConnection);
            }
            else
            {
                return false;
            }

            if (edge.SourceOutputIndex < 0)
            {
                return false;
            }

            if (targetNode.IsOutcome)
            {
                edge.TargetType = StepPlanGraphEdgeTargetType.Outcome;
                edge.TargetOutcomeId = targetNode.OutcomeId;
            }
            else if (targetNode.NodeType == StepPlanGraphNodeType.AllInputs)
            {
                edge.TargetType = StepPlanGraphEdgeTargetType.AllInputsPort;
                int targetInputIndex = targetNode.GetInputIndex(inputConnection);
                // The port id, not its index, is stored, so the index must map to an entry of
                // InputPortIds.
                if (targetInputIndex < 0 || targetInputIndex >= targetNode.InputPortIds.Count)
                {
                    return false;
                }

                edge.TargetNodeId = targetNode.NodeId;
                edge.TargetInputPortId = targetNode.InputPortIds[targetInputIndex];
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Links both ends to each other only when both are concrete Connection objects, adding
        /// each side only if it is missing, so repeated calls do not create duplicates. Other
        /// IConnection types are ignored.
        /// </summary>
        private static void ConnectVisualPair(IConnection a, IConnection b)
        {
            if (!(a is Connection first) || !(b is Connection second))
            {
                return;
            }

            if (!a.Contains(b))
            {
                first.Add(b);
            }

            if (!b.Contains(a))
            {
                second.Add(a);
            }
        }

        /// <summary>
        /// Mirror of ConnectVisualPair: removes each side only if present, and ignores ends that
        /// are not Connection objects.
        /// </summary>
        private static void DisconnectVisualPair(IConnection a, IConnection b)
        {
            if (!(a is Connection first) || !(b is Connection second))
            {
                return;
            }

            if (a.Contains(b))
            {
                first.Remove(b);
            }

            if (b.Contains(a))
            {
                second.Remove(a);
            }
        }

        private static string GetStepNodeName(StepDefinition step)
        {
            if (step == null)
            {
                return DEFAULT_STEP_NODE_NAME;
            }

            // A null, empty or whitespace display name falls back to "Step".
            return !string.IsNullOrWhiteSpace(step.DisplayName) ? step.DisplayName : DEFAULT_STEP_NODE_NAME;
        }

        /// <summary>
        /// Looks for a StepManager once per frame, including inactive objects, until one is found.
        /// If _stepManager is already set from an earlier enable, it binds in the same frame
        /// without waiting.
        /// </summary>
        private IEnumerator BindWhenReady()
        {
            while (_stepManager == null)
            {
                _stepManager = FindFirstObjectByType<StepManager>(FindObjectsInactive.Include);
                if (_stepManager == null)
                {
                    yield return null;
                }
            }

            BindStepManager();
            // Clears the handle so UnbindStepManager does not stop a coroutine that has already
            // finished.
            _bindCoroutine = null;
        }

        /// <summary>
        /// Subscribes all event handlers once, guarded by _isBound, then runs an initial sync so
        /// the graphs match the current plan at once.
        /// </summary>
        private void BindStepManager()
        {
            if (_isBound || _stepManager == null)
            {
                return;
            }

            _stepManager.OnPlanChanged += HandlePlanChanged;
            _stepManager.OnStepChanged += HandleStepChanged;
            UIManager.SetExternalGraphConnectionHandler(this);
            AssetCache.Instance.OnSelectedChapterChangeDone += HandleSelectedChapterChangeDone;
            UIData.Instance.PlayModeUIDataRestored += HandlePlayModeUIDataRestored;
            StateData.Instance.OnPlayModeChanged += HandlePlayModeChanged;
            _isBound = true;
            SyncCurrentChapterPlan();
        }

        /// <summary>
        /// Stops pending coroutines even when not yet bound, so a disable during polling ends the
        /// poll; event handlers are detached only if BindStepManager ran.
        /// </summary>
        private void UnbindStepManager()
        {
            if (_bindCoroutine != null)
            {
                StopCoroutine(_bindCoroutine);
                _bindCoroutine = null;
            }

            if (_reconcileCoroutine != null)
            {
                StopCoroutine(_reconcileCoroutine);
                _reconcileCoroutine = null;
            }

            if (!_isBound)
            {
                return;
            }

            if (_stepManager != null)
            {
                _stepManager.OnPlanChanged -= HandlePlanChanged;
                _stepManager.OnStepChanged -= HandleStepChanged;
            }

            AssetCache.Instance.OnSelectedChapterChangeDone -= HandleSelectedChapterChangeDone;
            UIData.Instance.PlayModeUIDataRestored -= HandlePlayModeUIDataRestored;
            StateData.Instance.OnPlayModeChanged -= HandlePlayModeChanged;
            _isBound = false;
        }

        private void HandleSelectedChapterChangeDone(object sender, Chapter chapter)
        {
            SyncCurrentChapterPlan();
        }

        /// <summary>
        /// Only entering play mode queues a resync; the restored-UI-data event covers the way back.
        /// </summary>
        private void HandlePlayModeChanged(object sender, bool isPlayModeActive)
        {
            if (isPlayModeActive)
            {
                QueueReconciliation();
            }
        }

        private void HandlePlayModeUIDataRestored(object sender, EventArgs e)
        {
            QueueReconciliation();
        }

        /// <summary>
        /// Ignored while unbound or while a resync is already pending, so several events in one
        /// frame lead to a single sync.
        /// </summary>
        private void QueueReconciliation()
        {
            if (!_isBound || _reconcileCoroutine != null)
            {
                return;
            }

            _reconcileCoroutine = StartCoroutine(ReconcileAfterPlayModeTransition());
        }

        private IEnumerator ReconcileAfterPlayModeTransition()
        {
            // Wait one frame for the play mode transition to settle before syncing.
            yield return null;
            // The handle is cleared before syncing, so a request raised during the sync can queue
            // a new pass.
            _reconcileCoroutine = null;

            if (_isBound)
            {
                SyncCurrentChapterPlan();
            }
        }

        /// <summary>
        /// Does nothing when no chapter is selected; otherwise it gets the chapter's plan, creating
        /// one if needed, and syncs it.
        /// </summary>
        private void SyncCurrentChapterPlan()
        {
            Chapter chapter = AssetCache.Instance.SelectedChapter;
            if (chapter == null)
            {
                return;
            }

            StepPlan plan = StepPlanDataHandler.GetOrCreatePlan(chapter.Guid);
            SyncPlan(plan);
        }
    }
}
