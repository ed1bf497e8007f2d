/*
 * Keeps the node graph's step sub-graphs in step with the selected chapter's step plan. On enable,
 * a coroutine polls once per frame until it finds a StepManager, including inactive ones. It then
 * subscribes to plan changes, step changes and chapter switches, and runs one sync. Each sync asks
 * SubGraphManager for a sub-graph for every valid step, numbered from 1 in plan order. It then
 * deletes any step sub-graph whose step is no longer in the plan. Disabling the component removes
 * the subscriptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ValdeDor.Builder.Panels.StepManager;
using ValdeDor.Builder.UI;
using ValdeDor.Builder.UI.NodeGraph;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Bridges
{
    [RequireComponent(typeof(SubGraphManager))]
    public sealed class StepSubGraphSync : MonoBehaviour
    {
        [SerializeField] private StepSubGraphElement _stepNodePrefab;

        private StepManager _stepManager;
        private SubGraphManager _subGraphManager;
        private Coroutine _bindCoroutine;
        private bool _isBound;

        private const string DEFAULT_STEP_NODE_NAME = "Step";

        private void Awake()
        {
            _subGraphManager = GetComponent<SubGraphManager>();
            // Awake runs before OnEnable starts binding, so the prefab is in place before any sync
            // creates step nodes.
            if (_subGraphManager != null)
                _subGraphManager.SetStepElementPrefab(_stepNodePrefab);
        }

        private void OnEnable()
        {
            _bindCoroutine = StartCoroutine(BindWhenReady());
        }

        private void OnDisable()
        {
            if (_stepManager != null)
            {
                _stepManager.OnPlanChanged -= HandlePlanChanged;
                _stepManager.OnStepChanged -= HandleStepChanged;
            }

            // Also drops the chapter-change handler and clears _isBound, so the next enable can
            // subscribe again.
            UnbindStepManager();
        }

        private void HandlePlanChanged(StepPlan plan)
        {
            SyncPlan(plan);
        }

        private void HandleStepChanged(StepDefinition step)
        {
            // Any change to a single step re-syncs the whole plan of the selected chapter.
            if (step == null || _subGraphManager == null)
                return;

            SyncCurrentChapterPlan();
        }

        private void SyncPlan(StepPlan plan)
        {
            if (_subGraphManager == null)
                return;

            ChapterUI chapterUI = Singleton<UIData>.Instance.GetOrCreateSelectedChapterUI();
            if (chapterUI == null)
                return;

            // Steps that are null or have an empty id get no sub-graph, and they do not protect an
            // existing one from removal.
            var activeStepIds = new HashSet<Guid>();
            if (plan.Steps != null)
            {
                for (int i = 0; i < plan.Steps.Count; i++)
                {
                    StepDefinition step = plan.Steps[i];
                    if (step == null || step.StepId == Guid.Empty)
                        continue;

                    activeStepIds.Add(step.StepId);

                    SubGraph stepSubGraph = _subGraphManager.CreateStepSubGraph(
                        step.StepId,
                        GetStepNodeName(step),
                        _stepNodePrefab
                    );

                    // The index comes from the raw list position, so null entries still use up a
                    // number; for a plan of [null, A], A is shown as 2.
                    if (stepSubGraph != null)
                        stepSubGraph.StepDisplayIndex = i + 1;
                }
            }

            // Walking from the end keeps the loop valid if removing a graph shrinks SubGraphs.
            for (int i = chapterUI.SubGraphs.Count - 1; i >= 0; i--)
            {
                SubGraph graph = chapterUI.SubGraphs[i];
                if (graph == null || !graph.IsStepSubGraph)
                    continue;
                if (activeStepIds.Contains(graph.StepId))
                    continue;

                // Clearing the open sub-graph first keeps the manager from pointing at a deleted
                // graph.
                if (_subGraphManager.OpenSubGraph == graph)
                    _subGraphManager.OpenSubGraph = null;
                // Drops the enter and exit effect links keyed by this sub-graph, which the
                // behaviour bridge reads when it resolves boundary effects.
                chapterUI.RemoveStepBoundaryConnections(graph.Guid);

                chapterUI.Disconnect(graph);
                Singleton<UIData>.Instance.NotifyDeletedAsset(graph.Guid);
            }
        }

        /// <summary>
        /// Null steps and blank display names both fall back to the default name.
        /// </summary>
        private static string GetStepNodeName(StepDefinition step)
        {
            if (step == null)
                return DEFAULT_STEP_NODE_NAME;

            if (!string.IsNullOrWhiteSpace(step.DisplayName))
                return step.DisplayName;

            return DEFAULT_STEP_NODE_NAME;
        }

        private IEnumerator BindWhenReady()
        {
            // If no StepManager ever appears, this keeps polling and nothing binds.
            while (_stepManager == null)
            {
                _stepManager = FindFirstObjectByType<StepManager>(FindObjectsInactive.Include);
                if (_stepManager == null)
                    yield return null;
            }

            BindStepManager();
            _bindCoroutine = null;
        }

        private void BindStepManager()
        {
            // Guards against subscribing twice, which would make every event sync twice.
            if (_isBound)
                return;
            if (_stepManager == null)
                return;

            _stepManager.OnPlanChanged += HandlePlanChanged;
            _stepManager.OnStepChanged += HandleStepChanged;
            Singleton<AssetCache>.Instance.OnSelectedChapterChangeDone += HandleSelectedChapterChangeDone;
            _isBound = true;
            // The first sync runs right away, so the graph matches the plan without waiting for an
            // event.
            SyncCurrentChapterPlan();
        }

        private void UnbindStepManager()
        {
            if (!_isBound)
                return;

            if (_stepManager != null)
            {
                _stepManager.OnPlanChanged -= HandlePlanChanged;
                _stepManager.OnStepChanged -= HandleStepChanged;
            }
            Singleton<AssetCache>.Instance.OnSelectedChapterChangeDone -= HandleSelectedChapterChangeDone;

            _isBound = false;
        }

        private void HandleSelectedChapterChangeDone(object sender, ValdeDor.Common.Assets.Types.Chapters.Chapter chapter)
        {
            SyncCurrentChapterPlan();
        }

        private void SyncCurrentChapterPlan()
        {
            ValdeDor.Common.Assets.Types.Chapters.Chapter chapter = Singleton<AssetCache>.Instance.SelectedChapter;
            if (chapter == null)
                return;

            // The plan is looked up by the chapter's Guid; with no selected chapter, nothing is
            // created or removed.
            StepPlan plan = StepPlanDataHandler.GetOrCreatePlan(chapter.Guid);
            SyncPlan(plan);
        }
    }
}
