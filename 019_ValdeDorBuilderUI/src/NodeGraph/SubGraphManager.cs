/*
 * Shows one draggable element per sub-graph of the selected chapter while no sub-graph is open,
 * and lets the user create, open, close and flatten sub-graphs. The manager binds to the chapter's
 * observable SubGraphs collection and rebuilds or patches its element list through
 * BindingFunctions when that collection changes. Setting OpenSubGraph drops that binding, so the
 * list empties while inside a sub-graph; it also toggles the buttons and label, clears selections
 * and raises SubGraphChanged. Book, chapter and play-mode restore changes close any open sub-graph
 * and rebind, while the search field toggles which elements are interactable.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using ValdeDor.Builder.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ValdeDor.Builder.UI.NodeGraph
{
    public class SubGraphManager : MonoBehaviour
    {
        /// <summary>
        /// Raised whenever OpenSubGraph changes to a different value, and after a play-mode restore
        /// that found no sub-graph open.
        /// </summary>
        public event Action SubGraphChanged;
        /// <summary>
        /// Raised only when a new sub-graph is added and recorded; CreateStepSubGraph does not
        /// raise it when it reuses an existing step sub-graph.
        /// </summary>
        public event Action<SubGraph> SubGraphCreated;
        
        /// <summary>
        /// The companion-command factory used for flatten undo. The command it returns for the sub-graph being flattened
        /// is done together with the flatten and undone together with its undo.
        /// </summary>
        public static Func<SubGraph, ICommand> FlattenCompanionCommandFactory { get; set; }
        
        /// <summary>
        /// Used for every sub-graph unless it is a step sub-graph and a step prefab has been set.
        /// </summary>
        [SerializeField]
        private SubGraphElement elementPrefab;
        
        /// <summary>
        /// Parent for instantiated elements; they are created with worldPositionStays false, so
        /// they keep their local layout.
        /// </summary>
        [SerializeField]
        private Transform content;
        
        [SerializeField]
        private Button createButton;
        
        [SerializeField]
        private Button flattenButton;
        
        [SerializeField]
        private Button closeButton;
        
        [SerializeField]
        private TMP_Text activeSubGraphLabel;
        
        [SerializeField]
        private GameObject closeButtonRoot;
        
        /// <summary>
        /// Its listener is added in OnEnable and removed in OnDisable, so search only filters while
        /// this component is enabled.
        /// </summary>
        [SerializeField]
        private TMP_InputField searchField;
        
        /// <summary>
        /// Supplies the spawn position for elements that have no saved position and for the layout
        /// pass after a full rebuild.
        /// </summary>
        [SerializeField]
        private GraphView graphView;
        
        [NonSerialized]
        private SubGraph openSubGraph;

        /// <summary>
        /// Optional prefab used for step sub-graphs instead of the default element prefab.
        /// </summary>
        private StepSubGraphElement _stepElementPrefab;

        /// <summary>
        /// Affects only elements created afterwards; elements already in the list keep their prefab
        /// until the list is rebuilt.
        /// </summary>
        public void SetStepElementPrefab(StepSubGraphElement prefab) => _stepElementPrefab = prefab;

        /// <summary>
        /// Kept in the same order as source by BindingFunctions; holds SubGraphElement or
        /// StepSubGraphElement instances.
        /// </summary>
        private readonly List<MonoBehaviour> elements = new List<MonoBehaviour>();
        /// <summary>
        /// Null while a sub-graph is open or when no chapter UI is available; then no elements
        /// exist.
        /// </summary>
        private ClearableObservableCollection<SubGraph> source;
        /// <summary>
        /// Reused buffer refilled on each CreateSubGraph; it defines the selection boundary used to
        /// cut links.
        /// </summary>
        private readonly HashSet<IBehavior> selectedBehaviors = new HashSet<IBehavior>();

        public SubGraph OpenSubGraph
        {
            get => openSubGraph;
            set
            {
                // Assigning the current value does nothing, so selections are kept and no event
                // fires.
                if (openSubGraph == value)
                {
                    return;
                }

                openSubGraph = value;

                // Runs before the UI toggles; with a sub-graph open the source becomes null and
                // all chapter-level elements are destroyed.
                UpdateSource();

                if (closeButtonRoot)
                {
                    closeButtonRoot.SetActive(value != null);
                }

                if (activeSubGraphLabel)
                {
                    activeSubGraphLabel.gameObject.SetActive(value != null);
                    // Line breaks become spaces so the label stays on one line; "A\r\nB" gives "A
                    // B", since \r\n is tried first and yields one space, not two.
                    activeSubGraphLabel.text = value != null ? Regex.Replace(value.Name, @"\r\n|\n|\r", " ") : "";
                }

                if (flattenButton)
                {
                    flattenButton.gameObject.SetActive(value != null);
                }

                if (createButton)
                {
                    createButton.gameObject.SetActive(value == null);
                }

                // Selections are cleared because they refer to items of the view being left.
                UIData.Instance.SelectedElements.Clear();
                AssetCache.Instance.SelectedBehaviors.Clear();
                AssetCache.Instance.SelectedSparks.Clear();
                SubGraphChanged?.Invoke();
            }
        }

        private void Start()
        {
            // The initial bind happens before the button and asset listeners are attached.
            UpdateSource();
            
            if (createButton)
            {
                createButton.onClick.AddListener(CreateSubGraph);
            }
            
            if (flattenButton)
            {
                flattenButton.onClick.AddListener(FlattenSubGraph);
            }

            if (closeButton)
            {
                closeButton.onClick.AddListener(CloseSubGraph);
            }
            
            // Both handlers share one PropertyChanged event and each ignores every property except
            // its own.
            AssetCache.Instance.PropertyChanged += UpdateSourceOnBookChange;
            AssetCache.Instance.PropertyChanged += UpdateSourceOnChapterChange;
            UIData.Instance.PlayModeUIDataRestored += UpdateSourceOnPlayModeUIDataRestored;
        }

        private void OnEnable()
        {
            if (searchField)
            {
                searchField.onValueChanged.AddListener(UpdateSearchInteractables);
            }
        }

        private void OnDisable()
        {
            if (searchField)
            {
                searchField.onValueChanged.RemoveListener(UpdateSearchInteractables);
            }
        }

        private void OnDestroy()
        {
            if (createButton)
            {
                createButton.onClick.RemoveListener(CreateSubGraph);
            }
            
            if (closeButton)
            {
                closeButton.onClick.RemoveListener(CloseSubGraph);
            }
            
            if (source != null)
            {
                // Unsubscribing keeps the chapter's collection from calling into this destroyed
                // component.
                source.CollectionChanged -= OnSourceChanged;
            }
            
            AssetCache.Instance.PropertyChanged -= UpdateSourceOnBookChange;
            AssetCache.Instance.PropertyChanged -= UpdateSourceOnChapterChange;
            UIData.Instance.PlayModeUIDataRestored -= UpdateSourceOnPlayModeUIDataRestored;
        }

        private void CreateSubGraph()
        {
            // The new sub-graph is added to the chapter list first, so when that list is bound its
            // element appears before any contents are connected.
            var chapterUI = UIData.Instance.GetOrCreateSelectedChapterUI();
            var subGraph = new SubGraph { Chapter = chapterUI };
            chapterUI.SubGraphs.Add(subGraph);

            // Only selected comment elements that are still live contribute, through their comment
            // target; other selected elements are skipped.
            foreach (var guid in UIData.Instance.SelectedElements)
            {
                if (!UIData.Instance.LiveElements.TryGetValue(guid, out var uiElement))
                {
                    continue;
                }

                if (uiElement is CommentElement commentElement)
                {
                    subGraph.Connect(commentElement.Target);
                }
            }

            // A snapshot of the selected behaviors; it includes behaviors left in other
            // sub-graphs, so their links count as inside the selection when links are cut below.
            selectedBehaviors.Clear();
            selectedBehaviors.AddRange(AssetCache.Instance.SelectedBehaviors);
            
            foreach (var behavior in selectedBehaviors)
            {
                var behaviorUI = UIData.Instance.GetOrCreateBehaviorUI(behavior);

                // A behavior already in some sub-graph stays there instead of moving into the new
                // one.
                if (behaviorUI.SubGraph == null)
                {
                    subGraph.Connect(behaviorUI);
                }
            }
            
            // Every cause and effect instance of every spark in the chapter is checked, so each
            // link crossing the selection boundary is removed, whatever its direction.
            foreach (var spark in AssetCache.Instance.SelectedChapter.Sparks)
            {
                foreach (var cause in spark.CauseInstances)
                {
                    DisconnectUnselectedBehavior(cause, selectedBehaviors);
                }

                foreach (var effect in spark.EffectInstances)
                {
                    DisconnectUnselectedBehavior(effect, selectedBehaviors);
                }
            }

            // Recorded only after contents are connected and boundary links are cut, and just
            // before SubGraphCreated.
            BuilderUIUtility.RecordCreation(subGraph);
            SubGraphCreated?.Invoke(subGraph);
        }

        /// <summary>
        /// Moves the open sub-graph's behaviors and comments back to chapter level as one undoable
        /// command; it does nothing when no sub-graph is open.
        /// </summary>
        private void FlattenSubGraph()
        {
            if (OpenSubGraph == null)
            {
                return;
            }

            var subGraph = OpenSubGraph;
            var chapterUI = subGraph.Chapter;
            // The original position in the chapter list is captured so undo can put the sub-graph
            // back where it was.
            var subGraphIndex = chapterUI.SubGraphs.IndexOf(subGraph);

            // Copies are taken before Do, so undo reconnects exactly the members present at
            // flatten time.
            var behaviors = new List<BehaviorUI>(subGraph.Behaviors);
            var comments = new List<Comment>(subGraph.Comments);

            // Built once, so redo and undo reuse the same companion; null when no factory is set,
            // and the ?. calls then skip it.
            var companion = FlattenCompanionCommandFactory?.Invoke(subGraph);

            var flattenSubGraph = new Command(
                () =>
                {
                    // The companion is done first and undone last, so undo mirrors the order of
                    // do.
                    companion?.Do();

                    foreach (var behavior in behaviors)
                    {
                        subGraph.Disconnect(behavior);
                    }

                    foreach (var comment in comments)
                    {
                        subGraph.Disconnect(comment);
                    }

                    // Step sub-graphs stay in the chapter list after flattening; only their
                    // contents are moved out.
                    if (!subGraph.IsStepSubGraph)
                    {
                        chapterUI.Disconnect(subGraph);
                    }
                    
                    // Closing last rebinds to the chapter list, so the freed behaviors and
                    // comments are shown at chapter level and SubGraphChanged fires.
                    OpenSubGraph = null;
                },
                () =>
                {
                    // A step sub-graph was never removed, so it is neither reconnected nor moved.
                    if (!chapterUI.SubGraphs.Contains(subGraph))
                    {
                        chapterUI.Connect(subGraph);
                        // Puts the sub-graph back at its old index, clamped to the list; if it was
                        // at 5 and the list now holds 3 items, it goes to index 2.
                        chapterUI.SubGraphs.Move(chapterUI.SubGraphs.IndexOf(subGraph), Mathf.Clamp(subGraphIndex, 0, chapterUI.SubGraphs.Count - 1));
                    }

                    foreach (var behavior in behaviors)
                    {
                        subGraph.Connect(behavior);
                    }

                    foreach (var comment in comments)
                    {
                        subGraph.Connect(comment);
                    }

                    companion?.Undo();
                    
                    // Reopening the sub-graph last shows the restored contents inside it.
                    OpenSubGraph = subGraph;
                });
            
            // The command is applied once here and then handed to the undo manager already
            // applied.
            flattenSubGraph.Do();
            UndoManager.RecordChange("Flatten Sub Graph", flattenSubGraph);
        }

        private static void DisconnectUnselectedBehavior(ICause behavior, ICollection<IBehavior> selectedBehaviors)
        {
            // Links between a selected and an unselected behavior are removed.
            var behaviorSelected = selectedBehaviors.Contains(behavior);

            // Each output slot i is checked; effects are walked from the end so removing entry j
            // does not shift entries not yet visited.
            for (var i = 0; i < behavior.Outputs.Count; i++)
            {
                var effects = behavior.Outputs[i];
                for (var j = effects.Count - 1; j >= 0; j--)
                {
                    var effect = effects[j];
                    var effectSelected = selectedBehaviors.Contains(effect);
                    // A link is cut only when exactly one end is selected; with cause selected and
                    // outputs [A selected, B unselected], only B is unregistered.
                    if (behaviorSelected != effectSelected)
                    {
                        behavior.Unregister(effect, i);
                    }
                }
            }
        }
        
        private void UpdateSourceOnBookChange(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(AssetCache.LoadedBook))
            {
                return;
            }

            CloseSubGraph();
            UpdateSource();
        }
        
        private void UpdateSourceOnChapterChange(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(AssetCache.SelectedChapter))
            {
                return;
            }

            CloseSubGraph();
            UpdateSource();
        }

        private void UpdateSourceOnPlayModeUIDataRestored(object sender, EventArgs e)
        {
            // CloseSubGraph raises SubGraphChanged only if a sub-graph was open, so the event is
            // raised here when none was, and listeners hear it once either way.
            var hadSubGraph = openSubGraph != null;
            CloseSubGraph();
            UpdateSource();
            if (!hadSubGraph)
            {
                SubGraphChanged?.Invoke();
            }
        }
        
        private void UpdateSource()
        {
            // The chapter list is bound only when no sub-graph is open; a null chapter UI also
            // gives a null source.
            UpdateSource(openSubGraph == null ? UIData.Instance.GetOrCreateSelectedChapterUI()?.SubGraphs : null);
        }

        private void UpdateSource(ClearableObservableCollection<SubGraph> subGraphSource)
        {
            // Rebinding to the same collection returns early, skipping both the rebuild and the
            // search refresh.
            if (source == subGraphSource)
            {
                return;
            }

            // Existing elements are destroyed before the swap, even when the new source is null.
            Clear();
            if (source != null)
            {
                source.CollectionChanged -= OnSourceChanged;
            }

            source = subGraphSource;
            if (source != null)
            {
                source.CollectionChanged += OnSourceChanged;
                // Subscribing before Rebuild means changes to the list after this point update the
                // elements in place.
                Rebuild();
            }

            if (searchField)
            {
                UpdateSearchInteractables(searchField.text);
            }
        }

        private void OnSourceChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (source == null)
            {
                Clear();
                return;
            }
            
            // Applies just the collection change to elements, creating or destroying the affected
            // elements, then reapplies the current search text to the new set.
            BindingFunctions.PropagateChange(source, elements, e, InitializeElement, DeInitializeElement);
            
            if (searchField)
            {
                UpdateSearchInteractables(searchField.text);
            }
        }

        private void Rebuild()
        {
            if (source == null)
            {
                Clear();
                return;
            }

            BindingFunctions.PropagateChange(source, elements, BindingFunctions.ResetArgs, InitializeElement, DeInitializeElement);
            // After a full rebuild the live elements are laid out around the graph view's current
            // spawn point.
            UIData.Instance.PositionLiveElements(graphView.GetSpawnPosition());
        }

        private void Clear()
        {
            BindingFunctions.RemoveThenDeInitializeElements(elements, BindingFunctions.ResetArgs, DeInitializeElement);
        }

        private MonoBehaviour InitializeElement(SubGraph target)
        {
            // The step path runs only when a step prefab is set; otherwise step sub-graphs use the
            // default element prefab.
            if (target != null && target.IsStepSubGraph && _stepElementPrefab != null)
            {
                var stepElement = Instantiate(_stepElementPrefab, content, false);
                stepElement.Bind(target);
                UIData.Instance.LiveElements.Add(target.Guid, stepElement);
                // A saved position is loaded if one exists; only elements with no stored position
                // are placed at the spawn point.
                UIData.Instance.Positions.TryLoadPosition(stepElement);
                stepElement.Opened += OpenStepSubGraphElement;
                if (!UIData.Instance.Positions.Values.ContainsKey(target.Guid))
                {
                    UIData.Instance.PositionNewElement(graphView.GetSpawnPosition(), stepElement);
                }
                return stepElement;
            }

            var subGraphElement = Instantiate(elementPrefab, content, false);
            subGraphElement.Bind(target);
            UIData.Instance.LiveElements.Add(target.Guid, subGraphElement);
            UIData.Instance.Positions.TryLoadPosition(subGraphElement);
            subGraphElement.Opened += OpenSubGraphElement;
            if (!UIData.Instance.Positions.Values.ContainsKey(target.Guid))
            {
                UIData.Instance.PositionNewElement(graphView.GetSpawnPosition(), subGraphElement);
            }
            return subGraphElement;
        }

        private void DeInitializeElement(MonoBehaviour element)
        {
            // Reverses InitializeElement: unregister from LiveElements, detach Opened, unbind,
            // destroy; any other MonoBehaviour is left untouched.
            if (element is StepSubGraphElement stepSubGraphElement)
            {
                UIData.Instance.LiveElements.Remove(stepSubGraphElement.Guid);
                stepSubGraphElement.Opened -= OpenStepSubGraphElement;
                stepSubGraphElement.Unbind();
                Destroy(stepSubGraphElement.gameObject);
                return;
            }

            if (element is SubGraphElement subGraphElement)
            {
                UIData.Instance.LiveElements.Remove(subGraphElement.Guid);
                subGraphElement.Opened -= OpenSubGraphElement;
                subGraphElement.Unbind();
                Destroy(subGraphElement.gameObject);
            }
        }

        private void OpenSubGraphElement(SubGraphElement subGraphElement)
        {
            // Opening clears the bound source, so the element list disappears while inside the
            // sub-graph.
            OpenSubGraph = subGraphElement.Target;
        }

        private void OpenStepSubGraphElement(StepSubGraphElement stepSubGraphElement)
        {
            OpenSubGraph = stepSubGraphElement.Target;
        }

        private void CloseSubGraph()
        {
            OpenSubGraph = null;
        }

        private void UpdateSearchInteractables(string value)
        {
            // Walks the matchable tree from the top-level elements; matches that are not
            // IInteractable are left as they are.
            foreach (var matchable in (elements.OfType<IMatchable>()).GetMatchablesRecursive())
            {
                if (matchable is IInteractable interactable)
                {
                    interactable.IsInteractable = matchable.Matches(value);
                }
            }
        }

        /// <summary>
        /// Creates a step sub-graph for the given step in the selected chapter. If a sub-graph already exists for this step,
        /// it is renamed and returned. A non-null prefab replaces the prefab used for step sub-graph elements.
        /// </summary>
        public SubGraph CreateStepSubGraph(Guid stepId, string displayName, StepSubGraphElement stepNodePrefab)
        {
            // An empty step id or a missing chapter UI returns null and creates nothing.
            if (stepId == Guid.Empty)
            {
                return null;
            }

            var chapterUI = UIData.Instance.GetOrCreateSelectedChapterUI();
            if (chapterUI == null)
            {
                return null;
            }

            // Reuse an existing step sub-graph for this step if present.
            for (var i = 0; i < chapterUI.SubGraphs.Count; i++)
            {
                var existing = chapterUI.SubGraphs[i];
                // The first matching step sub-graph wins; reusing it only renames it, with no undo
                // record and no SubGraphCreated.
                if (existing != null && existing.IsStepSubGraph && existing.StepId == stepId)
                {
                    existing.Name = displayName;
                    return existing;
                }
            }

            var subGraph = new SubGraph
            {
                Chapter = chapterUI,
                Kind = SubGraphKinds.Step,
                StepId = stepId,
                Name = displayName,
            };

            // A null prefab keeps the prefab set earlier. This assignment comes before Add, so the
            // element created for this sub-graph uses the prefab passed for it.
            if (stepNodePrefab != null)
            {
                _stepElementPrefab = stepNodePrefab;
            }

            // If this list is bound, that is with no sub-graph open, adding it creates its element
            // at once; otherwise it appears when the open sub-graph closes.
            chapterUI.SubGraphs.Add(subGraph);

            BuilderUIUtility.RecordCreation(subGraph);

            SubGraphCreated?.Invoke(subGraph);

            return subGraph;
        }
    }
}
