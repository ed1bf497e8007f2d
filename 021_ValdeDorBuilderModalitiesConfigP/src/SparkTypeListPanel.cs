/*
 * Shows the sparks of type T in the selected chapter as a list of displays, either flat or grouped
 * by the class directly derived from T, with a filter combo box, an alphabetical sort and drag
 * reordering recorded for undo. AssetCache events drive it: a chapter selection change or a change
 * to the chapter's Sparks rebuilds the displays, and most such changes that arrive while the
 * selected chapter is not stable only set a pending flag that a later chapter-change-done event
 * turns into a full reload. _items holds the list order. That order is saved per chapter guid in
 * shared book state when a chapter switch starts and before the book is written, and it is
 * restored when the counts match. RefreshDisplay turns _items into the visible hierarchy on each
 * call, returning pooled group headers and reparenting item displays. Handlers attached to sparks
 * and their containers are kept in dictionaries so they can be detached on removal, clear and
 * destroy.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using ValdeDor.Builder.Manager;
using ValdeDor.Builder.Manager.Event;
using ValdeDor.Builder.Manager.Event.BrowserDrop;
using ValdeDor.Builder.Modalities.EntitiesPanel;
using ValdeDor.Common.Assets.Loaders;
using ValdeDor.Common.Assets.Loaders.Gameplay;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Assets.Types.Sparks.Hierarchy.UIContainer;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Assets.Writers.Gameplay;
using ValdeDor.Common.Framework.Browsers;
using ValdeDor.Common.Framework.Windowing.Generic;
using ValdeDor.Common.Manager.Event;
using ValdeDor.Common.Manager.State;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities;
using static ValdeDor.Common.Utilities.Constants;
using ValdeDor.Common.Utilities.UI.ModalDialogs;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Pool;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using Button = UnityEngine.UI.Button;
using Object = UnityEngine.Object;
using Debug = UnityEngine.Debug;
using Vector2 = UnityEngine.Vector2;

namespace ValdeDor.Builder.Modalities.ConfigPanel
{
    /// <summary>
    /// Generic panel component over a Spark subtype. Sparks of any other type are skipped wherever
    /// chapter sparks are read or loaded, and the panel also takes browser drops through
    /// IHandleBrowserDrop.
    /// </summary>
    public class SparkTypeListPanel<T> : MonoBehaviour, IHandleBrowserDrop where T : Spark
    {
        /// <summary>
        /// Options are item names plus group options, and the chosen text becomes _currentFilter.
        /// </summary>
        [SerializeField]
        UnityEngine.UI.Extensions.AutoCompleteComboBox _itemsComboBox;
        /// <summary>
        /// Reorder control for the flat view. The grouped view disables it, and each group display
        /// carries its own reorder callback instead.
        /// </summary>
        [SerializeField]
        ReorderableList _reorderableList;
        [SerializeField]
        Button _buttonSortAlpha;
        [SerializeField]
        Toggle _toggleGroupedView;

        /// <summary>
        /// One spark display prefab is instantiated per shown spark; the group prefab feeds the
        /// group display pool.
        /// </summary>
        [Space]
        [SerializeField]
        SparkTypeListPanelInstance _sparkDisplayPrefab;
        [SerializeField]
        EntitiesPanelGroupInstance _instanceGroupPrefab;

        /// <summary>
        /// Parent of flat items and of active group displays. Its parent is handed to each group
        /// display when the display is created.
        /// </summary>
        [SerializeField]
        Transform _content;

        /// <summary>
        /// The order of this list is the source of truth: saved orders, sorting, grouping and flat
        /// sibling order all derive from it. ApplyItemOrder replaces the list object rather than
        /// reordering it in place.
        /// </summary>
        internal List<SparkTypeListPanelInstance> _items = new();

        /// <summary>
        /// Maps a spark's GuidInstance to its display so selection changes find outlines without
        /// scanning _items. Add, remove and clear keep it in step with _items.
        /// </summary>
        private readonly Dictionary<Guid, SparkTypeListPanelInstance> _guidToInstanceMapper = new();
        /// <summary>
        /// Saved GuidInstance order per chapter Guid, held in the shared book state rather than on
        /// this component.
        /// </summary>
        private Dictionary<Guid, List<Guid>> _chapterToItemOrder
        {
            get => BookState.ItemOrder;
            set => BookState.ItemOrder = value;
        }
        /// <summary>
        /// Expanded flag per group label. A label with no entry counts as expanded, as
        /// IsGroupExpanded shows.
        /// </summary>
        private Dictionary<string, bool> _groupExpandedStates => BookState.GroupStates;
        /// <summary>
        /// The container each spark's name handler was attached to, so the handler is removed from
        /// that same container even after ContainedIn has changed.
        /// </summary>
        private readonly Dictionary<Spark, UIContainer> _observedContainers = new();
        private readonly Dictionary<Spark, Action<string>> _containerNameChangedHandlers = new();
        /// <summary>
        /// One PropertyChanged delegate per spark, kept so DetachSparkPropertyChanged can remove
        /// exactly that delegate.
        /// </summary>
        private readonly Dictionary<Spark, PropertyChangedEventHandler> _sparkPropertyChangedHandlers = new();
        /// <summary>
        /// Group displays taken from the pool for the current build. ResetVisualsToPool releases
        /// each one and empties this list.
        /// </summary>
        private readonly List<EntitiesPanelGroupInstance> _activeGroupDisplays = new();

        internal EventListenerResponder _chapterChangeResponder;

        /// <summary>
        /// Chapter whose Sparks collection has OnSparkCollectionChanged attached. It is swapped on
        /// each chapter change so that one chapter is observed at a time.
        /// </summary>
        private Chapter _subscribedChapter;
        private ObjectPool<EntitiesPanelGroupInstance> _groupDisplayPool;
        private Transform _groupPoolHolder;
        private bool _isBookLoading
        {
            get => BookState.IsBookLoading;
            set => BookState.IsBookLoading = value;
        }
        /// <summary>
        /// Null keeps groups in the order their first item appears in _items; true or false sorts
        /// group labels ascending or descending. It is cleared when a chapter switch starts.
        /// </summary>
        private bool? _activeGroupSortAscending;
        /// <summary>
        /// Direction the next sort click uses. It starts true and flips after each click, so clicks
        /// alternate between ascending and descending.
        /// </summary>
        private bool _sortAscendingOnNextClick = true;
        /// <summary>
        /// Set when a change arrives while the chapter is not stable. LoadChapterEnvironment and
        /// ApplyPendingStableRefresh clear it.
        /// </summary>
        private bool _hasPendingStableRefresh;
        private bool _isGroupedView = true;
        /// <summary>
        /// Null or empty shows every item. Text that starts with GroupFilterIdentifier filters by
        /// group label, and any other text filters by name.
        /// </summary>
        private string _currentFilter;

        /// <summary>
        /// Besides naming the order entry, this key picks the shared state: Config when it equals
        /// Config's order member, Symbols for any other value.
        /// </summary>
        protected virtual string KEY_ITEM_ORDER => "UIItemOrder.json";
        protected virtual string KEY_GROUP_STATE => "UIItemGroupState.json";
        /// <summary>
        /// The shared state that reads and writes this panel's order and group members in the
        /// book (the one whose order member is KEY_ITEM_ORDER), so that one writer owns each member.
        /// </summary>
        private PanelBookState BookState => KEY_ITEM_ORDER == PanelBookState.Config.OrderMember ? PanelBookState.Config : PanelBookState.Symbols;
        /// <summary>
        /// Prefix that marks a dropdown option as a group filter; with this default, group label X
        /// becomes the option "Type: X".
        /// </summary>
        protected virtual string GroupFilterIdentifier => "Type: ";
        protected virtual string GroupReorderRejectedMessage => "Items can only be reordered within the same type group.";
        private bool HasActiveFilter => !string.IsNullOrEmpty(_currentFilter);

        /// <summary>
        /// The pool and its holder are created before OnChapterChanged runs, because loading the
        /// chapter builds the grouped display and takes group displays from the pool.
        /// </summary>
        private void Awake()
        {
            // Dragging in the flat list starts off, and each display build sets it off again.
            _reorderableList.IsDraggable = false;

            // The holder is an inactive child, so released group displays parented under it stay
            // hidden and outside the _content layout.
            _groupPoolHolder = new GameObject($"{typeof(T).Name} Group Pool").transform;
            _groupPoolHolder.SetParent(transform, false);
            _groupPoolHolder.gameObject.SetActive(false);

            // Unity ObjectPool with collection check on, so releasing an instance twice throws, an
            // initial capacity of 10 and at most 10000 kept. On get a group joins _content and
            // becomes active; on release it is reset, hidden and parked under the holder; when the
            // pool discards one, it is destroyed.
            _groupDisplayPool = new ObjectPool<EntitiesPanelGroupInstance>(
                CreateGroupDisplay,
                group =>
                {
                    group.transform.SetParent(_content, false);
                    group.gameObject.SetActive(true);
                },
                group =>
                {
                    // Unity's overloaded equality makes destroyed displays compare equal to null,
                    // so they are skipped here.
                    if (group == null || group.gameObject == null)
                    {
                        return;
                    }

                    group.ResetForPool();
                    group.gameObject.SetActive(false);
                    group.transform.SetParent(_groupPoolHolder, false);
                },
                group =>
                {
                    if (group != null && group.gameObject != null)
                    {
                        Destroy(group.gameObject);
                    }
                },
                true,
                10,
                10000);

            // Grouped is the starting mode. Setting the toggle without notify keeps the toggle and
            // the field in step without triggering a refresh.
            _toggleGroupedView.SetIsOnWithoutNotify(true);
            _isGroupedView = true;

            _itemsComboBox.OnSelectionChanged.AddListener(OnDropdownSelectionChanged);
            _buttonSortAlpha.onClick.AddListener(OnSortAlphaClicked);
            _toggleGroupedView.onValueChanged.AddListener(OnGroupedViewToggleChanged);

            // Loads the current chapter at once, or marks a pending refresh if the chapter is not
            // stable yet.
            OnChapterChanged();

            AssetCache.Instance.PropertyChanged += OnChapterChanged;
            PanelBookState.EnsureInitialized();
            // The current chapter's order is copied into the shared map right before the book is
            // written.
            BookState.BeforeWrite += CaptureItemOrder;

            // A chapter switch start saves the outgoing order and its end restores the saved
            // order; a newly loaded book resets sorting to ascending.
            AssetCache.Instance.OnSelectedChapterChangeStart += OnChapterChangeStartSaveItemOrder;
            AssetCache.Instance.OnSelectedChapterChangeDone += OnChapterChangeEndLoadItemOrder;
            AssetCache.Instance.OnLoadedBookChangeDone += OnLoadedBookChangeDone;

            // Keeps display outlines in step with the global selection.
            AssetCache.Instance.SelectedSparks.CollectionChanged += OnSelectedSparksChanged;
        }

        /// <summary>
        /// Runs after Awake's first load, so this ascending sort applies to the items that load
        /// produced. It is not recorded for undo.
        /// </summary>
        private void Start()
        {
            ResetSortToAscending();
        }

        /// <summary>
        /// Saves the order under the chapter that AssetCache reports as selected when the start
        /// event fires; the event's chapter argument is not used. Nothing is saved for an empty
        /// guid or while a book is loading, and group sorting goes back to first-appearance order.
        /// </summary>
        private void OnChapterChangeStartSaveItemOrder(object sender, Chapter e)
        {
            _activeGroupSortAscending = null;
            var chapter = AssetCache.Instance.SelectedChapter;

            if (chapter.Guid == Guid.Empty || _isBookLoading)
            {
                return;
            }

            _chapterToItemOrder[chapter.Guid] = _items.Select(x => x.SparkShown.GuidInstance).ToList();
        }

        /// <summary>
        /// Clears the book-loading flag so that later switches save again. The pending reload runs
        /// before the saved order is applied, so the order is matched against freshly built items,
        /// and it is applied only when its count equals the item count. For example, a saved order
        /// of 4 guids is ignored once the chapter holds 5 sparks of type T.
        /// </summary>
        private void OnChapterChangeEndLoadItemOrder(object sender, Chapter chapter)
        {
            if (_isBookLoading)
            {
                _isBookLoading = false;
            }

            ApplyPendingStableRefresh(chapter);

            if (chapter.Guid == Guid.Empty)
            {
                return;
            }

            if (!_chapterToItemOrder.TryGetValue(chapter.Guid, out var itemOrder) || itemOrder.Count != _items.Count)
            {
                return;
            }

            ApplyItemOrder(itemOrder);
        }

        /// <summary>
        /// Hooked to BeforeWrite. It stores the current order under the selected chapter's guid as
        /// it stands, with no check on that guid or on book loading.
        /// </summary>
        private void CaptureItemOrder()
        {
            _chapterToItemOrder[AssetCache.Instance.SelectedChapter.Guid] = _items.Select(x => x.SparkShown.GuidInstance).ToList();
        }

        /// <summary>
        /// The Sparks subscription moves to the newly selected chapter before the stability check,
        /// so collection changes are still heard while a reload is pending.
        /// </summary>
        private void OnChapterChanged()
        {
            if (_subscribedChapter != null)
            {
                _subscribedChapter.Sparks.CollectionChanged -= OnSparkCollectionChanged;
            }

            _subscribedChapter = AssetCache.Instance.SelectedChapter;
            _subscribedChapter.Sparks.CollectionChanged += OnSparkCollectionChanged;

            if (!IsSelectedChapterStable(_subscribedChapter))
            {
                _hasPendingStableRefresh = true;
                return;
            }

            LoadChapterEnvironment();
        }

        /// <summary>
        /// Passes on only AssetCache changes to the SelectedChapter property.
        /// </summary>
        private void OnChapterChanged(object sender, PropertyChangedEventArgs eventArgs)
        {
            if (eventArgs.PropertyName != "SelectedChapter")
            {
                return;
            }

            OnChapterChanged();
        }

        /// <summary>
        /// Detaches everything attached in Awake, along with the per-spark and per-container
        /// handlers, so AssetCache, sparks and containers no longer call into a destroyed panel.
        /// </summary>
        internal void OnDestroy()
        {
            EventManager.RemoveListener(CommonEventCatalog.OnChapterSelectedChangeDone, _chapterChangeResponder);
            AssetCache.Instance.PropertyChanged -= OnChapterChanged;
            BookState.BeforeWrite -= CaptureItemOrder;
            AssetCache.Instance.SelectedSparks.CollectionChanged -= OnSelectedSparksChanged;
            AssetCache.Instance.OnSelectedChapterChangeStart -= OnChapterChangeStartSaveItemOrder;
            AssetCache.Instance.OnSelectedChapterChangeDone -= OnChapterChangeEndLoadItemOrder;
            AssetCache.Instance.OnLoadedBookChangeDone -= OnLoadedBookChangeDone;
            _buttonSortAlpha.onClick.RemoveListener(OnSortAlphaClicked);
            _toggleGroupedView.onValueChanged.RemoveListener(OnGroupedViewToggleChanged);
            ClearContainedInNameSubscriptions();
            ClearSparkPropertyChangedHandlers();

            _items.Clear();
            _chapterChangeResponder = default;

            if (_subscribedChapter != null)
            {
                _subscribedChapter.Sparks.CollectionChanged -= OnSparkCollectionChanged;
            }
        }

        /// <summary>
        /// Creates and wires one display: click selection, icon, name, name and container handlers,
        /// and a close callback. It then appends the display to _items and the guid map. It does
        /// not rebuild the view, so callers follow it with UpdateDropdownItems and RefreshDisplay.
        /// </summary>
        public void AddNewEnvironmentSpark(T spark)
        {
            PrepareSparkForDisplay(spark);

            //Create a new display element for this environment spark
            var newDisplay = Instantiate(_sparkDisplayPrefab, _content);
            // Clicking makes this spark the only selection, because the selection set is cleared
            // before the spark is added.
            newDisplay.Setup(spark, delegate(object o)
            {
                var item = o as Spark;
                if (item == null)
                {
                    return;
                }
                
                StateManager.Instance.Assets.SelectedSparks.Clear();
                SparkSelectionUtility.TryAddSelected(item);
            });
            // The sprite covers the whole preview texture. A pivot of (1,1) is the top-right
            // corner in normalized sprite coordinates.
            newDisplay.Icon = Sprite.Create(spark.Preview, new Rect(Vector2.zero, new Vector2(spark.Preview.width, spark.Preview.height)), Vector2.one);
            newDisplay.SetName(GetDisplayName(spark), spark.NameInstance);
            // This handler captures the display and is stored so it can be detached when the
            // display is removed. The null checks on newDisplay guard against it firing after the
            // display has been destroyed.
            DetachSparkPropertyChanged(spark);
            // A ContainedIn change runs subclass preparation again, moves the name subscription to
            // the new container, and rebuilds the dropdown and the view, because the display name
            // shows the container's name. While the chapter is unstable, it only marks a pending
            // refresh.
            PropertyChangedEventHandler propertyChangedHandler = delegate(object sender, PropertyChangedEventArgs args)
            {
                if (args.PropertyName == nameof(Spark.NameInstance) && newDisplay != null)
                {
                    newDisplay.SetName(GetDisplayName(spark), spark.NameInstance);
                }

                if (args.PropertyName == nameof(Spark.ContainedIn))
                {
                    if (!IsSelectedChapterStable())
                    {
                        _hasPendingStableRefresh = true;
                        return;
                    }

                    PrepareSparkForDisplay(spark);
                    if (newDisplay != null)
                    {
                        newDisplay.SetName(GetDisplayName(spark), spark.NameInstance);
                    }
                    SubscribeToContainedInNameChanges(spark);
                    UpdateDropdownItems();
                    RefreshDisplay();
                }
            };
            // Storing the delegate before attaching it lets DetachSparkPropertyChanged remove
            // exactly this delegate later.
            _sparkPropertyChangedHandlers[spark] = propertyChangedHandler;
            spark.PropertyChanged += propertyChangedHandler;

            SubscribeToContainedInNameChanges(spark);

            // Closing destroys the spark only if OnCloseValid allows it, then reloads the whole
            // list from the chapter instead of removing just this display.
            newDisplay.OnCloseCallback += delegate (object o)
            {
                var closingSpark = o as T;
                if (closingSpark == null)
                {
                    return;
                }

                if (!OnCloseValid(closingSpark))
                {
                    return;
                }

                closingSpark.Destroy();
                LoadChapterEnvironment();
            };

            _items.Add(newDisplay);
            _guidToInstanceMapper[spark.GuidInstance] = newDisplay;
        }
        
        /// <summary>
        /// Subclass hook, called before a display is created and again after a ContainedIn change.
        /// The base version does nothing.
        /// </summary>
        protected virtual void PrepareSparkForDisplay(T spark)
        {
        }

        /// <summary>
        /// Gives the type's display name for the spark's Name, followed by " - " and the
        /// container's Name when the spark is contained, e.g. "&lt;type name&gt; - &lt;container
        /// name&gt;".
        /// </summary>
        private string GetDisplayName(Spark sp)
        {
            var str = sp.GetType().GetDisplayName(sp.Name);

            if (sp.ContainedIn != null)
            {
                str += " - " + sp.ContainedIn.Name;
            }

            return str;
        }

        /// <summary>
        /// Subclass gate for closing. Returning false leaves both the spark and its display
        /// untouched.
        /// </summary>
        protected virtual bool OnCloseValid(T env)
        {
            return true;
        }

        /// <summary>
        /// Reverses what AddNewEnvironmentSpark set up for one spark: list entry, guid entry,
        /// container and property handlers, and the display object. Like adding, it does not
        /// rebuild the view.
        /// </summary>
        public void RemoveEnvironmentSpark(T spark)
        {
            var instance = _items.FirstOrDefault(s => s.SparkShown == spark);
            if (instance == null)
            {
                Debug.LogWarning("[Environment] Could not find Environment spark " + spark.Name + " to remove from the Environment panel.");
                return;
            }
            
            // Remove the instance from the panel and map
            _items.Remove(instance);
            _guidToInstanceMapper.Remove(spark.GuidInstance);
            UnsubscribeFromContainedInNameChanges(spark);
            DetachSparkPropertyChanged(spark);
            Destroy(instance.gameObject);
        }

        /// <summary>
        /// Reacts to changes in the observed chapter's Sparks. A Reset clears the panel and re-adds
        /// from the sender; other actions add NewItems and then remove OldItems. Sparks that are
        /// not T are ignored, and the view is rebuilt once at the end.
        /// </summary>
        private void OnSparkCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (!this.IsSelectedChapterStable())
            {
                _hasPendingStableRefresh = true;
                return;
            }

            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                // A sender that is not an ObservableCollection<Spark> yields an empty collection,
                // which leaves the panel cleared.
                var sparkCollection = sender as ObservableCollection<Spark> ?? new ObservableCollection<Spark>();
                ClearEnvironment();
                foreach (var spark in sparkCollection)
                {
                    if (spark is T typedSpark)
                    {
                        AddNewEnvironmentSpark(typedSpark);
                    }
                }
            }
            else
            {
                // Handle added sparks
                if (e.NewItems != null)
                {
                    foreach (var spark in e.NewItems)
                    {
                        if (spark is T typedSpark)
                        {
                            AddNewEnvironmentSpark(typedSpark);
                        }
                    }
                }

                // Handle removed sparks
                if (e.OldItems != null)
                {
                    foreach (var spark in e.OldItems)
                    {
                        if (spark is T typedSpark)
                        {
                            RemoveEnvironmentSpark(typedSpark);
                        }
                    }
                }
            }

            UpdateDropdownItems();
            RefreshDisplay();
        }

        /// <summary>
        /// Full rebuild from the selected chapter. The order is captured before clearing and
        /// reapplied afterwards, so when the same set of guids comes back, they keep their
        /// positions; otherwise the chapter's own order stands.
        /// </summary>
        private void LoadChapterEnvironment()
        {
            if (!IsSelectedChapterStable())
            {
                _hasPendingStableRefresh = true;
                return;
            }

            _hasPendingStableRefresh = false;

            var itemOrder = GetCurrentItemOrder();

            ClearEnvironment();
            foreach (var spark in AssetCache.Instance.SelectedChapter.Sparks)
            {
                if (spark is T typeSpark)
                {
                    AddNewEnvironmentSpark(typeSpark);
                }
            }

            ApplyItemOrder(itemOrder);
            UpdateDropdownItems();
            RefreshDisplay();
        }

        /// <summary>
        /// Returns group displays to the pool first, so item displays are taken out of groups
        /// before those groups are released. It then destroys every item display and drops every
        /// per-spark subscription.
        /// </summary>
        internal void ClearEnvironment()
        {
            ResetVisualsToPool();

            if (_items != null && _items.Any())
            {
                foreach (var spark in _items)
                {
                    Destroy(spark.gameObject);
                }
                
                _items.Clear();
            }
            
            _guidToInstanceMapper.Clear();
            ClearContainedInNameSubscriptions();
            ClearSparkPropertyChangedHandlers();
        }

        /// <summary>
        /// Add and Remove switch outlines for the listed sparks, and Reset recomputes every display
        /// from the whole selection. Sparks that have no display in this panel are ignored.
        /// </summary>
        private void OnSelectedSparksChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                if (e.NewItems == null)
                {
                    return;
                }
                
                foreach (var spark in e.NewItems.OfType<Spark>())
                {
                    if (_guidToInstanceMapper.TryGetValue(spark.GuidInstance, out var instance))
                    {
                        instance.SetOutlineActive(true);
                    }
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                if (e.OldItems == null)
                {
                    return;
                }

                foreach (var spark in e.OldItems.OfType<Spark>())
                {
                    if (_guidToInstanceMapper.TryGetValue(spark.GuidInstance, out var instance))
                    {
                        instance.SetOutlineActive(false);
                    }
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                var selectedSet = AssetCache.Instance.SelectedSparks.ToHashSet();
                foreach (var instance in _guidToInstanceMapper.Values)
                {
                    instance.SetOutlineActive(selectedSet.Contains(instance.SparkShown));
                }
            }
        }

        /// <summary>
        /// Handles a raw Preview drop. Only files with a spark extension are loaded; a loaded spark
        /// that is not a T is destroyed at once, and a T is added to the loaded sparks.
        /// </summary>
        public void OnBrowserDrop(object droppedObject)
        {
            var preview = droppedObject as Preview;
            if (preview == null || !preview.FilePath.HasAny(FileExtensions.FileExtensionKind.Spark))
            {
                return;
            }

            AssetLoader.LoadSpark(preview.FilePath, loadedSpark =>
            {
                if (loadedSpark is not T)
                {
                    loadedSpark.Destroy();
                    return;
                }

                StateManager.Instance.Assets.LoadedSparks.Add(loadedSpark);
            });
        }

        /// <summary>
        /// Flat-view drag handler. A drop from another list, or any drop while grouped, is
        /// cancelled so the list control puts the item back.
        /// </summary>
        public void OnItemsReorder(ReorderableList.ReorderableListEventStruct eventStruct)
        {
            if (eventStruct.FromList != eventStruct.ToList)
            {
                Debug.LogError("Dropping from a different list is not implemented at this point.");
                eventStruct.Cancel();
                return;
            }

            if (_isGroupedView)
            {
                eventStruct.Cancel();
                return;
            }

            if (eventStruct.FromIndex == eventStruct.ToIndex)
            {
                return;
            }

            // needsReorder is false because the dragged visual already sits at its new place.
            // Later Do and Undo calls rebuild the display themselves.
            var command = new ReorderItemsCommand(this, eventStruct, false);
            command.Do();
            UndoManager.RecordChange($"Reorder {typeof(T).Name}s", command);
            UpdateDropdownItems();
            RefreshDisplay();
        }

        /// <summary>
        /// Indices here are positions within one group's list. The group's guids are reordered and
        /// written back into the slots that group holds in the full order, and the change is
        /// applied and recorded only if the full order actually differs.
        /// </summary>
        private void OnGroupedItemsReorder(
            EntitiesPanelGroupInstance groupInstance,
            ReorderableList.ReorderableListEventStruct eventStruct)
        {
            if (eventStruct.FromList != eventStruct.ToList)
            {
                eventStruct.Cancel();
                ShowGroupedReorderRejectedToast();
                return;
            }

            // With a filter on, the visible indices would not match group positions, so the drop
            // is cancelled and the view rebuilt to put the item back.
            if (!_isGroupedView || HasActiveFilter)
            {
                eventStruct.Cancel();
                RefreshDisplay();
                return;
            }

            if (eventStruct.FromIndex == eventStruct.ToIndex)
            {
                return;
            }

            // Group members are taken in _items order, which matches what BuildGroupedDisplay
            // shows when no filter is active.
            var reorderedVisibleGroup = ReorderGuidList(
                _items
                    .Where(item => string.Equals(GetItemGroupLabel(item.SparkShown), groupInstance.GroupLabel, StringComparison.OrdinalIgnoreCase))
                    .Select(item => item.SparkShown.GuidInstance)
                    .ToList(),
                eventStruct.FromIndex,
                eventStruct.ToIndex);

            // Null means an index fell outside the group's member count.
            if (reorderedVisibleGroup == null)
            {
                eventStruct.Cancel();
                RefreshDisplay();
                return;
            }

            var previousOrder = GetCurrentItemOrder();
            var nextOrder = BuildItemOrderForGroup(groupInstance.GroupLabel, reorderedVisibleGroup);
            if (nextOrder == null || previousOrder.SequenceEqual(nextOrder))
            {
                return;
            }

            var command = new ApplyItemOrderCommand(this, previousOrder, nextOrder);
            command.Do();
            UndoManager.RecordChange($"Reorder {groupInstance.GroupLabel} {typeof(T).Name}s", command);
        }

        /// <summary>
        /// Sorts items by NameInstance and groups by label in the direction
        /// _sortAscendingOnNextClick holds, then flips that direction. The command is always
        /// applied so the flags update, but it is recorded for undo only when the item or group
        /// order changed. For example, with a single item only the direction flips and nothing is
        /// recorded.
        /// </summary>
        private void OnSortAlphaClicked()
        {
            var sortAscending = _sortAscendingOnNextClick;
            var previousOrder = GetCurrentItemOrder();
            var sortedOrder = BuildAlphabeticalOrder(sortAscending);
            var previousGroupSortAscending = _activeGroupSortAscending;
            var nextGroupSortAscending = sortAscending;
            var previousSortAscendingOnNextClick = _sortAscendingOnNextClick;
            var nextSortAscendingOnNextClick = !sortAscending;
            // Group order as currently shown, which depends on _activeGroupSortAscending before
            // the command runs.
            var previousGroupOrder = GetOrderedItemGroups()
                .Select(group => group.Key)
                .ToList();
            var nextGroupOrder = BuildAlphabeticalGroupOrder(previousGroupOrder, sortAscending);
            var command = new SortItemsCommand(
                this,
                previousOrder,
                sortedOrder,
                previousGroupSortAscending,
                nextGroupSortAscending,
                previousSortAscendingOnNextClick,
                nextSortAscendingOnNextClick);
            command.Do();

            if (!previousOrder.SequenceEqual(sortedOrder) || !previousGroupOrder.SequenceEqual(nextGroupOrder, StringComparer.OrdinalIgnoreCase))
            {
                UndoManager.RecordChange($"Sort {typeof(T).Name}s", command);
            }
        }
        
        /// <summary>
        /// Stable name sort: names that tie under case-insensitive ordinal comparison keep their
        /// current relative order, and a null name sorts as empty. For names [b, A, a] at indices
        /// 0, 1, 2, ascending gives A, a, b and descending gives b, A, a.
        /// </summary>
        private List<Guid> BuildAlphabeticalOrder(bool ascending)
        {
            var currentIndices = _items
                .Select((item, index) => new { item.SparkShown.GuidInstance, index })
                .ToDictionary(entry => entry.GuidInstance, entry => entry.index);

            return (ascending
                    ? _items.OrderBy(item => item.SparkShown.NameInstance ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    : _items.OrderByDescending(item => item.SparkShown.NameInstance ?? string.Empty, StringComparer.OrdinalIgnoreCase))
                .ThenBy(item => currentIndices[item.SparkShown.GuidInstance])
                .Select(item => item.SparkShown.GuidInstance)
                .ToList();
        }

        private static List<string> BuildAlphabeticalGroupOrder(IEnumerable<string> groupLabels, bool ascending)
        {
            return ascending
                ? groupLabels.OrderBy(label => label, StringComparer.OrdinalIgnoreCase).ToList()
                : groupLabels.OrderByDescending(label => label, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Brings the list to ascending order without an undo record. If items and groups are
        /// already ascending, only the flags change; either way, the next click sorts descending.
        /// </summary>
        private void ResetSortToAscending()
        {
            var currentOrder = GetCurrentItemOrder();
            var ascendingItemOrder = BuildAlphabeticalOrder(true);
            var ascendingGroupOrder = BuildAlphabeticalGroupOrder(
                GetOrderedItemGroups()
                    .Select(group => group.Key)
                    .ToList(),
                true);

            if (currentOrder.SequenceEqual(ascendingItemOrder) &&
                ascendingGroupOrder.SequenceEqual(
                    GetOrderedItemGroups()
                        .Select(group => group.Key)
                        .ToList(),
                    StringComparer.OrdinalIgnoreCase))
            {
                _activeGroupSortAscending = true;
                _sortAscendingOnNextClick = false;
                return;
            }

            ApplySortState(ascendingItemOrder, true, false);
        }

        private void OnLoadedBookChangeDone(object sender, Common.Assets.Types.Books.Book book)
        {
            ResetSortToAscending();
        }

        /// <summary>
        /// Guids of the shown items in list order; a fresh list each call, so callers can keep it
        /// as a snapshot.
        /// </summary>
        private List<Guid> GetCurrentItemOrder()
        {
            return _items.Select(item => item.SparkShown.GuidInstance).ToList();
        }

        /// <summary>
        /// Reorders _items and sibling indices to match an order holding the same number of guids
        /// as the shown items and containing every one of them; any other list is ignored. This
        /// makes saved or undo orders no-ops once the set of items has changed. For example,
        /// current [a,b,c] with the order [c,a,b] sets siblings c=0, a=1, b=2.
        /// </summary>
        private void ApplyItemOrder(IReadOnlyList<Guid> itemOrder)
        {
            if (itemOrder == null || _items?.Count == 0 || itemOrder.Count != _items.Count ||
                !_items.All(item => Enumerable.Contains(itemOrder, item.SparkShown.GuidInstance)))
            {
                return;
            }

            var itemsByGuid = _items.ToDictionary(item => item.SparkShown.GuidInstance, item => item);
            var orderedItems = new List<SparkTypeListPanelInstance>(itemOrder.Count);
            for (var i = 0; i < itemOrder.Count; i++)
            {
                if (!itemsByGuid.TryGetValue(itemOrder[i], out var item))
                {
                    return;
                }

                orderedItems.Add(item);
                item.transform.SetSiblingIndex(i);
            }

            _items = orderedItems;
            UpdateDropdownItems();
            RefreshDisplay();
        }

        /// <summary>
        /// Both flags are set before the order is applied, because the rebuild that ApplyItemOrder
        /// triggers reads _activeGroupSortAscending for group order.
        /// </summary>
        private void ApplySortState(IReadOnlyList<Guid> itemOrder, bool? groupSortAscending, bool sortAscendingOnNextClick)
        {
            _activeGroupSortAscending = groupSortAscending;
            _sortAscendingOnNextClick = sortAscendingOnNextClick;
            ApplyItemOrder(itemOrder);
        }

        /// <summary>
        /// Options are each item's NameInstance plus the group prefix joined to each group label.
        /// Blank options are dropped, duplicates merged case-insensitively, and the result sorted.
        /// An active filter is written back into the text after the options are replaced.
        /// </summary>
        private void UpdateDropdownItems()
        {
            var nameOptions = _items.Select(x => x.SparkShown.NameInstance);
            var groupOptions = _items.Select(x => GroupFilterIdentifier + GetItemGroupLabel(x.SparkShown));
            var combinedOptions = nameOptions.Concat(groupOptions)
                .Where(option => !string.IsNullOrWhiteSpace(option))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(option => option, StringComparer.OrdinalIgnoreCase)
                .ToList();

            _itemsComboBox.SetAvailableOptions(combinedOptions);

            if (!string.IsNullOrEmpty(_currentFilter))
            {
                _itemsComboBox.Text = _currentFilter;
            }

            _itemsComboBox.RebuildPanel();
        }

        /// <summary>
        /// isValid is not consulted, so any text the combo box reports becomes the filter.
        /// </summary>
        private void OnDropdownSelectionChanged(string value, bool isValid)
        {
            _currentFilter = value;
            RefreshDisplay();
        }

        private void FilterItems()
        {
            RefreshDisplay();
        }

        /// <summary>
        /// With the default prefix, "Type: lig" matches items whose group label contains "lig" in
        /// any case. Plain text matches the display's Name or the spark's NameInstance as a
        /// substring.
        /// </summary>
        private bool IsValidInFilter(SparkTypeListPanelInstance ent)
        {
            if (string.IsNullOrEmpty(_currentFilter))
            {
                return true;
            }

            if (_currentFilter.StartsWith(GroupFilterIdentifier, StringComparison.OrdinalIgnoreCase))
            {
                // Strips the prefix by length, since StartsWith matched it ignoring case.
                var groupFilter = _currentFilter.Remove(0, GroupFilterIdentifier.Length);
                return GetItemGroupLabel(ent.SparkShown).Contains(groupFilter, StringComparison.OrdinalIgnoreCase);
            }

            return (ent.Name ?? string.Empty).Contains(_currentFilter, StringComparison.OrdinalIgnoreCase) ||
                (ent.SparkShown.NameInstance ?? string.Empty).Contains(_currentFilter, StringComparison.OrdinalIgnoreCase);
        }

        private void OnGroupedViewToggleChanged(bool isGrouped)
        {
            _isGroupedView = isGrouped;
            RefreshDisplay();
        }

        /// <summary>
        /// Rebuilds the visible hierarchy from _items. While the chapter is unstable, it leaves a
        /// pending refresh instead.
        /// </summary>
        private void RefreshDisplay()
        {
            if (_items == null || _content == null)
            {
                return;
            }

            if (!IsSelectedChapterStable())
            {
                _hasPendingStableRefresh = true;
                return;
            }

            ResetVisualsToPool();

            if (_isGroupedView)
            {
                BuildGroupedDisplay();
            }
            else
            {
                BuildFlatDisplay();
            }
        }

        /// <summary>
        /// Items are reparented to _content before groups are released, because release moves a
        /// group under the hidden holder and would take child items along with it.
        /// </summary>
        private void ResetVisualsToPool()
        {
            if (_items != null)
            {
                foreach (var item in _items)
                {
                    if (item == null) continue;
                    item.gameObject.SetActive(false);
                    item.transform.SetParent(_content, false);
                }
            }

            foreach (var group in _activeGroupDisplays)
            {
                if (group != null)
                {
                    _groupDisplayPool.Release(group);
                }
            }
            _activeGroupDisplays.Clear();
        }

        /// <summary>
        /// Visible items take sibling indices 0 to n-1 in _items order. Filtered-out items are
        /// hidden and keep whatever index they had.
        /// </summary>
        private void BuildFlatDisplay()
        {
            _reorderableList.enabled = true;
            _reorderableList.IsDraggable = false;
            
            var visibleIndex = 0;
            foreach (var item in _items)
            {
                if (item == null) continue;
                var isValid = IsValidInFilter(item);
                item.transform.SetParent(_content, false);
                item.gameObject.SetActive(isValid);
                if (isValid)
                {
                    item.transform.SetSiblingIndex(visibleIndex++);
                }
            }
        }

        /// <summary>
        /// The shared reorderable list is disabled in this view; reordering goes through each group
        /// display's own callback.
        /// </summary>
        private void BuildGroupedDisplay()
        {
            _reorderableList.IsDraggable = false;
            _reorderableList.enabled = false;

            var visibleGroupIndex = 0;
            foreach (var group in GetOrderedItemGroups())
            {
                var visibleItems = group.Value.Where(IsValidInFilter).ToList();

                if (visibleItems.Count == 0)
                {
                    continue;
                }

                var display = _groupDisplayPool.Get();
                display.transform.SetSiblingIndex(visibleGroupIndex++);
                _activeGroupDisplays.Add(display);
                // While filtering, every shown group is expanded and its count is the number of
                // matching items. The stored expanded state and the full count apply only when no
                // filter is active.
                var isExpanded = HasActiveFilter || IsGroupExpanded(group.Key);
                display.Configure(group.Key, HasActiveFilter ? visibleItems.Count : group.Value.Count, isExpanded, !HasActiveFilter);

                var itemIndex = 0;
                foreach (var item in visibleItems)
                {
                    item.transform.SetParent(display.ContentRoot, false);
                    item.transform.SetSiblingIndex(itemIndex++);
                    item.gameObject.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Buckets items by group label, compared case-insensitively, with groups in the order of
        /// their first item and items in _items order. For example, labels [A, B, a] give A holding
        /// the first and third items and B the second; a bucket keeps the first spelling seen.
        /// </summary>
        private List<KeyValuePair<string, List<SparkTypeListPanelInstance>>> GetOrderedItemGroups()
        {
            var orderedGroups = new List<KeyValuePair<string, List<SparkTypeListPanelInstance>>>();
            var groupIndices = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (var item in _items)
            {
                var groupLabel = GetItemGroupLabel(item.SparkShown);

                if (!groupIndices.TryGetValue(groupLabel, out var groupIndex))
                {
                    groupIndex = orderedGroups.Count;
                    orderedGroups.Add(new KeyValuePair<string, List<SparkTypeListPanelInstance>>(groupLabel, new List<SparkTypeListPanelInstance>()));
                    groupIndices[groupLabel] = groupIndex;
                }

                orderedGroups[groupIndex].Value.Add(item);
            }

            if (!_activeGroupSortAscending.HasValue)
            {
                return orderedGroups;
            }

            return _activeGroupSortAscending.Value
                ? orderedGroups.OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase).ToList()
                : orderedGroups.OrderByDescending(group => group.Key, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// The default label is the name of the class directly derived from T in the spark's
        /// ancestry. Subclasses can override it to group differently.
        /// </summary>
        protected virtual string GetItemGroupLabel(Spark spark)
        {
            return ResolveSparkBaseType(spark?.GetType()).Name;
        }

        /// <summary>
        /// Walks up from the runtime type and returns the first type whose base is T. For example,
        /// with Z : Y : T, Z gives Y, while T itself, a null type, or a type not derived from T
        /// gives T.
        /// </summary>
        private static Type ResolveSparkBaseType(Type runtimeType)
        {
            var baseType = typeof(T);
            if (runtimeType == null)
            {
                return baseType;
            }

            for (var currentType = runtimeType; currentType != null && currentType != baseType; currentType = currentType.BaseType)
            {
                if (currentType.BaseType == baseType)
                {
                    return currentType;
                }
            }

            return baseType;
        }

        private bool IsGroupExpanded(string groupLabel)
        {
            return !_groupExpandedStates.TryGetValue(groupLabel, out var isExpanded) || isExpanded;
        }

        /// <summary>
        /// Called by a group display when it is expanded or collapsed; the state is stored under
        /// the group's label.
        /// </summary>
        private void OnGroupExpandedChanged(EntitiesPanelGroupInstance groupDisplay)
        {
            if (groupDisplay == null || string.IsNullOrEmpty(groupDisplay.GroupLabel))
            {
                return;
            }

            _groupExpandedStates[groupDisplay.GroupLabel] = groupDisplay.IsExpanded;
        }

        /// <summary>
        /// Each group display receives _content's parent as a RectTransform and callbacks bound to
        /// that display, so reorder events know which group they came from.
        /// </summary>
        private EntitiesPanelGroupInstance CreateGroupDisplay()
        {
            var groupDisplay = Instantiate(_instanceGroupPrefab, _groupPoolHolder);
            groupDisplay.Initialize(_content.parent as RectTransform, OnGroupExpandedChanged, eventStruct => OnGroupedItemsReorder(groupDisplay, eventStruct));
            groupDisplay.gameObject.SetActive(false);
            return groupDisplay;
        }

        /// <summary>
        /// Writes the reordered group members into the positions the group holds in the full order,
        /// leaving other groups in place. For example, full [a1,b1,a2,b2] with group a reordered to
        /// [a2,a1] fills indices 0 and 2, giving [a2,b1,a1,b2]. It returns null when the member
        /// count differs.
        /// </summary>
        private List<Guid> BuildItemOrderForGroup(string groupLabel, IReadOnlyList<Guid> reorderedGroupMembers)
        {
            var groupIndices = new List<int>();
            for (var i = 0; i < _items.Count; i++)
            {
                if (string.Equals(GetItemGroupLabel(_items[i].SparkShown), groupLabel, StringComparison.OrdinalIgnoreCase))
                {
                    groupIndices.Add(i);
                }
            }

            if (groupIndices.Count != reorderedGroupMembers.Count)
            {
                return null;
            }

            var nextOrder = GetCurrentItemOrder();
            for (var i = 0; i < groupIndices.Count; i++)
            {
                nextOrder[groupIndices[i]] = reorderedGroupMembers[i];
            }

            return nextOrder;
        }

        /// <summary>
        /// Removal comes before insertion, so toIndex is a position in the shortened list. For
        /// example, [x,y,z] moved from 0 to 2 gives [y,z,x], and from 2 to 0 gives [z,x,y].
        /// </summary>
        private static List<Guid> ReorderGuidList(IReadOnlyList<Guid> currentOrder, int fromIndex, int toIndex)
        {
            if (currentOrder == null || fromIndex < 0 || toIndex < 0 || fromIndex >= currentOrder.Count || toIndex >= currentOrder.Count)
            {
                return null;
            }

            var reorderedList = currentOrder.ToList();
            var movingItem = reorderedList[fromIndex];
            reorderedList.RemoveAt(fromIndex);
            reorderedList.Insert(toIndex, movingItem);
            return reorderedList;
        }

        private void ShowGroupedReorderRejectedToast()
        {
            LogUtility.LogWarning(GroupReorderRejectedMessage);
            ModalDialogManager.Instance.ShowDialog(
                "Can't Reorder There",
                GroupReorderRejectedMessage,
                buttons: null,
                "Toast",
                false,
                null,
                ModalDialogManager.DefaultTimeToAutoCloseIfEnabled);
        }
        
        /// <summary>
        /// Replaces any earlier subscription for this spark with one on its current container. The
        /// handler captures the spark and refreshes its name, the dropdown and the view, or marks a
        /// pending refresh while the chapter is unstable.
        /// </summary>
        private void SubscribeToContainedInNameChanges(Spark spark)
        {
            UnsubscribeFromContainedInNameChanges(spark);

            if (spark?.ContainedIn == null)
            {
                return;
            }

            _observedContainers[spark] = spark.ContainedIn;
            _containerNameChangedHandlers[spark] = _ =>
            {
                if (!IsSelectedChapterStable())
                {
                    _hasPendingStableRefresh = true;
                    return;
                }

                RefreshItemDisplayName(spark);
                UpdateDropdownItems();
                RefreshDisplay();
            };

            spark.ContainedIn.OnContainerNameChanged += _containerNameChangedHandlers[spark];
        }

        private void UnsubscribeFromContainedInNameChanges(Spark spark)
        {
            if (spark == null)
            {
                return;
            }

            if (_observedContainers.TryGetValue(spark, out var container) &&
                _containerNameChangedHandlers.TryGetValue(spark, out var handler))
            {
                container.OnContainerNameChanged -= handler;
            }

            _observedContainers.Remove(spark);
            _containerNameChangedHandlers.Remove(spark);
        }

        /// <summary>
        /// Detaches every container handler, then forgets all observed containers.
        /// </summary>
        private void ClearContainedInNameSubscriptions()
        {
            foreach (var kvp in _observedContainers.ToList())
            {
                if (_containerNameChangedHandlers.TryGetValue(kvp.Key, out var handler))
                {
                    kvp.Value.OnContainerNameChanged -= handler;
                }
            }

            _observedContainers.Clear();
            _containerNameChangedHandlers.Clear();
        }

        private void DetachSparkPropertyChanged(Spark spark)
        {
            if (_sparkPropertyChangedHandlers.TryGetValue(spark, out var handler))
            {
                spark.PropertyChanged -= handler;
                _sparkPropertyChangedHandlers.Remove(spark);
            }
        }

        /// <summary>
        /// Detaches every per-spark PropertyChanged handler; called when the panel is cleared or
        /// destroyed.
        /// </summary>
        private void ClearSparkPropertyChangedHandlers()
        {
            foreach (var kvp in _sparkPropertyChangedHandlers)
            {
                kvp.Key.PropertyChanged -= kvp.Value;
            }

            _sparkPropertyChangedHandlers.Clear();
        }

        private void RefreshItemDisplayName(Spark spark)
        {
            var item = _items.FirstOrDefault(item => item.SparkShown == spark);
            item?.SetName(GetDisplayName(spark), spark.NameInstance);
        }

        /// <summary>
        /// Runs the deferred reload once the event's chapter is selected and no chapter is loading.
        /// </summary>
        private void ApplyPendingStableRefresh(Chapter chapter)
        {
            if (!_hasPendingStableRefresh || !IsSelectedChapterStable(chapter))
            {
                return;
            }

            _hasPendingStableRefresh = false;
            LoadChapterEnvironment();
        }

        private bool IsSelectedChapterStable()
        {
            return IsSelectedChapterStable(AssetCache.Instance.SelectedChapter);
        }

        /// <summary>
        /// Stable means the chapter is not null, is marked selected, and AssetCache is not loading
        /// a chapter.
        /// </summary>
        private static bool IsSelectedChapterStable(Chapter chapter)
        {
            return chapter is { IsSelected: true } && !AssetCache.Instance.IsLoadingChapter;
        }

        /// <summary>
        /// Moves the _items entry without touching any visual.
        /// </summary>
        private void MoveItemInList(int fromIndex, int toIndex)
        {
            if (fromIndex >= _items.Count || toIndex >= _items.Count)
            {
                return;
            }
            
            var item = _items[fromIndex];
            _items.RemoveAt(fromIndex);
            _items.Insert(toIndex, item);
        }

        private void MoveItemInListAndReorder(int fromIndex, int toIndex)
        {
            if (fromIndex >= _items.Count || toIndex >= _items.Count)
            {
                return;
            }

            MoveItemInList(fromIndex, toIndex);
            // Undo and redo have no drag that moved the visual, so the display is rebuilt from
            // the new list order.
            UpdateDropdownItems();
            RefreshDisplay();
        }
        
        /// <summary>
        /// Undo step for a flat drag. The first Do fixes only _items, and every later Do or Undo
        /// also rebuilds the view. Undo moves from ToIndex back to FromIndex, which reverses the
        /// RemoveAt and Insert move.
        /// </summary>
        private class ReorderItemsCommand : ICommand
        {
            public readonly SparkTypeListPanel<T> Panel;
            public readonly int FromIndex;
            public readonly int ToIndex;

            private bool _needsReorder;

            public ReorderItemsCommand(SparkTypeListPanel<T> panel,
                ReorderableList.ReorderableListEventStruct eventStruct, bool needsReorder) : this(
                panel, eventStruct.FromIndex, eventStruct.ToIndex, needsReorder)
            {

            }

            public ReorderItemsCommand(SparkTypeListPanel<T> panel, int fromIndex, int toIndex, bool needsReorder)
            {
                Panel = panel;
                FromIndex = fromIndex;
                ToIndex = toIndex;
                _needsReorder = needsReorder;
            }

            public void Do()
            {
                if (!_needsReorder)
                {
                    Panel.MoveItemInList(FromIndex, ToIndex);
                }
                else
                {
                    Panel.MoveItemInListAndReorder(FromIndex, ToIndex);
                }

                _needsReorder = true;
            }

            public void Undo()
            {
                Panel.MoveItemInListAndReorder(ToIndex, FromIndex);
            }
        }

        /// <summary>
        /// Holds full before and after orders plus both sort flags, so undo restores the items, the
        /// group sort direction and the next-click direction together.
        /// </summary>
        private class SortItemsCommand : ICommand
        {
            private readonly SparkTypeListPanel<T> _panel;
            private readonly List<Guid> _previousOrder;
            private readonly List<Guid> _sortedOrder;
            private readonly bool? _previousGroupSortAscending;
            private readonly bool _nextGroupSortAscending;
            private readonly bool _previousSortAscendingOnNextClick;
            private readonly bool _nextSortAscendingOnNextClick;

            public SortItemsCommand(
                SparkTypeListPanel<T> panel,
                List<Guid> previousOrder,
                List<Guid> sortedOrder,
                bool? previousGroupSortAscending,
                bool nextGroupSortAscending,
                bool previousSortAscendingOnNextClick,
                bool nextSortAscendingOnNextClick)
            {
                _panel = panel;
                _previousOrder = previousOrder;
                _sortedOrder = sortedOrder;
                _previousGroupSortAscending = previousGroupSortAscending;
                _nextGroupSortAscending = nextGroupSortAscending;
                _previousSortAscendingOnNextClick = previousSortAscendingOnNextClick;
                _nextSortAscendingOnNextClick = nextSortAscendingOnNextClick;
            }

            public void Do()
            {
                _panel.ApplySortState(_sortedOrder, _nextGroupSortAscending, _nextSortAscendingOnNextClick);
            }

            public void Undo()
            {
                _panel.ApplySortState(_previousOrder, _previousGroupSortAscending, _previousSortAscendingOnNextClick);
            }
        }

        /// <summary>
        /// Switches between two full order snapshots. Each snapshot takes effect only while it
        /// still matches the shown items.
        /// </summary>
        private class ApplyItemOrderCommand : ICommand
        {
            private readonly SparkTypeListPanel<T> _panel;
            private readonly List<Guid> _previousOrder;
            private readonly List<Guid> _nextOrder;

            public ApplyItemOrderCommand(SparkTypeListPanel<T> panel, List<Guid> previousOrder, List<Guid> nextOrder)
            {
                _panel = panel;
                _previousOrder = previousOrder;
                _nextOrder = nextOrder;
            }

            public void Do()
            {
                _panel.ApplyItemOrder(_nextOrder);
            }

            public void Undo()
            {
                _panel.ApplyItemOrder(_previousOrder);
            }
        }

        /// <summary>
        /// Typed drop path. When BrowserUtility loads a T, a drop event carries it along with the
        /// hit component and the mouse position; otherwise a warning is logged and a toast names
        /// the object and the expected type.
        /// </summary>
        public virtual void OnBrowserDrop(DropArgs dropArgs)
        {
            var didLoadSpark = BrowserUtility.TryLoadSpark<T>(dropArgs, (loadedSpark) =>
            {
                EventManager.TriggerEvent(
                    BuilderEventCatalog.OnDropBrowserObject,
                    new OnDropBrowserObjectPayload<Spark>
                    {
                        BrowserObjectDropped = loadedSpark,
                        ValidComponentHit = dropArgs.droppedOn,
                        MousePosition = (Common.Framework.Windowing.Generic.Vector2)dropArgs.mousePosition
                    });
            });

            if (!didLoadSpark)
            {
                var textInfo = CultureInfo.CurrentCulture.TextInfo;
                var declaredObject = dropArgs.droppedObject as Preview;
                // The type label is the last dot-separated segment of T's full name, title-cased
                // by the current culture.
                var type = $"{typeof(T)}";
                var splitType = type.Split('.');
                type = splitType[^1];

                // A Preview is described by its metadata type's display name, and any other
                // dropped object is formatted directly.
                var str =
                    $"Object '{(declaredObject == null ? dropArgs.droppedObject : declaredObject.Metadata.Type.GetDisplayName(declaredObject.Metadata.Name))}' is not a valid <b>{textInfo.ToTitleCase(type)}</b>.";

                LogUtility.LogWarning(str);

                ModalDialogManager.Instance.ShowDialog(
                    "Can't Drop There",
                    str,
                    buttons: null,
                    "Toast",
                    false,
                    null,
                    ModalDialogManager.DefaultTimeToAutoCloseIfEnabled);
            }
        }
    }
}
