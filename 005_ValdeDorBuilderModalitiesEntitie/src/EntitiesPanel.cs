/*
 * Shows the selected chapter's entities as a list of pooled row widgets, either flat or grouped
 * under collapsible headers by the direct subclass of Entity each one derives from. A chain of
 * property bonds mirrors the selected chapter's sparks into a local observable collection. Its
 * change events keep the entity list, the GUID-to-row map and the loaded groups in step, and most
 * changes then rebuild the filter options and the display. Per-chapter entity order and group
 * expansion flags live in shared book state; they are stored when a chapter change starts or
 * before a write, and reapplied when a chapter change ends. Drag reorders and alphabetical sorts
 * go through undoable commands that call back into ApplyEntityOrder, and a separate mode lets the
 * user tick rows and submit them as a new group spark.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using ValdeDor.Builder.Manager;
using ValdeDor.Common.Assets.Loaders;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Configs;
using ValdeDor.Common.Assets.Types.Sparks.Entities;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Framework.Browsers;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.ModalDialogs;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Pool;
using UnityEngine.Serialization;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace ValdeDor.Builder.Modalities.EntitiesPanel
{
  public class EntitiesPanel : MonoBehaviour, IHandleBrowserDrop
  {
    /// <summary>
    /// Every accessor below reads through PanelBookState.Entities, so the order map, the group
    /// expansion flags and the loading flag live in that shared state rather than in this
    /// component.
    /// </summary>
    private static PanelBookState BookState => PanelBookState.Entities;
    private static string entitiesOrderKey => BookState.OrderMember;
    private static string entitiesGroupStateKey => BookState.GroupMember;
    /// <summary>
    /// Maps a header label, which is a base type name, to whether that header is expanded;
    /// IsGroupExpanded treats a label missing from the map as expanded.
    /// </summary>
    private Dictionary<string, bool> _groupExpandedStates
    {
      get => BookState.GroupStates;
      set => BookState.GroupStates = value;
    }
    /// <summary>
    /// Prefixes for combobox options; IsValidInFilter checks the filter text for them to choose
    /// between type matching, group-trait matching and plain name matching.
    /// </summary>
    private const string groupIdentifier = "Group: ";
    private const string typeIdentifier = "Type: ";

    /// <summary>
    /// Panel order of the entities. The flat view and order saving both follow this list, and
    /// ApplyEntityOrder replaces its contents wholesale.
    /// </summary>
    private readonly List<Entity> _entities = new List<Entity>();
    /// <summary>
    /// One pooled row per entity GuidInstance; CreateEntityPanelInstance skips an entity whose GUID
    /// is already here, so a duplicate never gets a second row.
    /// </summary>
    private readonly Dictionary<Guid, EntitiesPanelInstance> _guidToInstanceMapper = new Dictionary<Guid, EntitiesPanelInstance>();
    /// <summary>
    /// Filled by the CollectionBond built in Awake from the selected chapter's Sparks; its
    /// CollectionChanged event drives OnLoadedSparksChanged.
    /// </summary>
    private readonly ObservableCollection<Spark> _sparks = new ObservableCollection<Spark>();
    /// <summary>
    /// Groups among the loaded sparks, tracked so their renames can be observed and their names
    /// offered as filter options.
    /// </summary>
    private readonly HashSet<Group> _loadedGroups = new HashSet<Group>();
    /// <summary>
    /// Header widgets taken from the group pool for the current grouped build; ResetVisualsToPool
    /// releases all of them before each rebuild.
    /// </summary>
    private readonly List<EntitiesPanelGroupInstance> _activeGroupDisplays = new List<EntitiesPanelGroupInstance>();
    [FormerlySerializedAs("groupsCombobox")]
    [SerializeField]
    private AutoCompleteComboBox entitiesAndGroupsCombobox;
    [SerializeField]
    private ReorderableList reorderableList;
    [SerializeField]
    private Button _buttonSortAlpha;
    [FormerlySerializedAs("groupedViewToggle")]
    [SerializeField]
    private Toggle _toggleGroupedView;
    [SerializeField]
    [Space]
    private Toggle createGroupToggle;
    [SerializeField]
    private TMP_InputField newGroupNameIF;
    [SerializeField]
    private GameObject createGroupControls;
    /// <summary>
    /// Rows ticked while create-group mode is on. The set is cleared when the mode toggles or the
    /// sparks reset, and trimmed when a row's entity is removed.
    /// </summary>
    private readonly HashSet<EntitiesPanelInstance> _entitiesInNewGroup = new HashSet<EntitiesPanelInstance>();
    [SerializeField]
    [Space]
    private RectTransform content;
    [SerializeField]
    [Tooltip("A separate transform not underneath Content to hold the inactive pool objects since the ReorderableList takes into account all objects")]
    private Transform poolHolder;
    [SerializeField]
    private EntitiesPanelInstance instancePrefab;
    [SerializeField]
    private EntitiesPanelGroupInstance _instanceGroupPrefab;

    private ObjectPool<EntitiesPanelInstance> _entityDisplayPool;
    private ObjectPool<EntitiesPanelGroupInstance> _groupDisplayPool;

    /// <summary>
    /// Deep copy of the order map taken when play mode starts, so reorders made during play can be
    /// dropped when edit mode is restored.
    /// </summary>
    private Dictionary<Guid, List<Guid>> _playModeEntityOrder;
    /// <summary>
    /// Null means headers follow their first appearance in _entities; true or false makes
    /// GetOrderedEntityGroups sort headers by label ascending or descending.
    /// </summary>
    private bool? _activeGroupSortAscending;
    /// <summary>
    /// Direction the next sort click will use; each click flips it, so successive clicks alternate
    /// between A to Z and Z to A.
    /// </summary>
    private bool _sortAscendingOnNextClick = true;
    private string _currentFilter;
    private bool _isGroupedView = true;

    private PropertyBond<AssetCache, Chapter> _sparksInSelectedChapterBond;
    private Coroutine _submitGroupCoroutine;

    /// <summary>
    /// Set while a book's order is being loaded and cleared at the next chapter-change end. While
    /// it is set, a chapter-change start does not overwrite the stored order with the current list.
    /// </summary>
    private bool _isBookLoading
    {
      get => BookState.IsBookLoading;
      set => BookState.IsBookLoading = value;
    }

    private Dictionary<Guid, List<Guid>> _chapterToEntityOrder
    {
      get => BookState.ItemOrder;
      set => BookState.ItemOrder = value;
    }
    private bool HasActiveFilter => !string.IsNullOrEmpty(_currentFilter);

    /// <summary>
    /// Builds both pools, binds the sparks collection, wires UI and cache events and draws once.
    /// Start then restores the stored order on top of this wiring.
    /// </summary>
    private void Awake()
    {
      // Disable the reorderable list since the custom list pool tool takes over
      reorderableList.IsDraggable = false;

      // Rows are created under poolHolder, and their tick toggle is wired to the selection set
      // only once, at creation. Because rows are reused, that listener stays with the row
      // whichever entity it later shows.
      _entityDisplayPool = new ObjectPool<EntitiesPanelInstance>(
        () =>
        {
          var entitiesPanelInstance = Instantiate(instancePrefab, poolHolder);
          entitiesPanelInstance.SelectedToggle.onValueChanged.AddListener((isOn) =>
          {
            AddRemoveFromGroupSelection(isOn, entitiesPanelInstance);
          });
          return entitiesPanelInstance;
        },

        // On get.
        (inst) =>
        {
          // worldPositionStays is false so the row takes local layout coordinates under content
          // instead of keeping its placement from poolHolder.
          inst.transform.SetParent(content, false);
          inst.gameObject.SetActive(true);
        },

        // On release.
        (inst) =>
        {
          // Unity's overloaded null check is true for a destroyed object, so a row already
          // destroyed with its scene is skipped rather than reset.
          if (inst == null || inst.gameObject == null)
          {
            return;
          }

          inst.ResetForPool();

          inst.gameObject.SetActive(false);
          inst.transform.SetParent(poolHolder, false);
        },

        // On destroy.
        (inst) =>
        {
          if (inst != null && inst.gameObject != null)
          {
            Destroy(inst.gameObject);
          }
        },

        // Collection checks.
        true,

        // Default capacity.
        10,

        // Max size.
        10000);

      // Header widgets use the same get and release pattern; creation goes through
      // CreateGroupDisplay so each header's callbacks are bound to that header.
      _groupDisplayPool = new ObjectPool<EntitiesPanelGroupInstance>(
        CreateGroupDisplay,

        // On get.
        (group) =>
        {
          group.transform.SetParent(content, false);
          group.gameObject.SetActive(true);
        },

        // On release.
        (group) =>
        {
          if (group == null || group.gameObject == null)
          {
            return;
          }

          group.ResetForPool();
          group.gameObject.SetActive(false);
          group.transform.SetParent(poolHolder, false);
        },

        // On destroy.
        (group) =>
        {
          if (group != null && group.gameObject != null)
          {
            Destroy(group.gameObject);
          }
        },

        // Collection checks.
        true,

        // Default capacity.
        10,

        // Max size.
        10000
      );

      // So prefab doesn't turn up in active list.
      instancePrefab.gameObject.SetActive(false);

      // Subscribed before Bind below, so any items the bond pushes into _sparks during binding
      // reach OnLoadedSparksChanged.
      _sparks.CollectionChanged += OnLoadedSparksChanged;

      // The nested bonds follow AssetCache.SelectedChapter, then that chapter's Sparks, and mirror
      // the result into _sparks; the strings name the property followed at each level.
      _sparksInSelectedChapterBond = new PropertyBond<AssetCache, Chapter>("SelectedChapter", new IBond[]
      {
        new PropertyBond<Chapter, ObservableCollection<Spark>>("Sparks", new IBond[]
        {
          new CollectionBond<Spark>(_sparks)
        })
      });
      _sparksInSelectedChapterBond.Bind(AssetCache.Instance);

      entitiesAndGroupsCombobox.OnSelectionChanged.AddListener(OnGroupSelectionChanged);
      _buttonSortAlpha.onClick.AddListener(OnSortAlphaClicked);
      _toggleGroupedView.onValueChanged.AddListener(OnGroupedViewToggleChanged);

      createGroupToggle.onValueChanged.AddListener(OnCreateGroupToggleChanged);

      // Before each write of the shared book state, CaptureItemOrder stores the current chapter's
      // list order into the order map.
      PanelBookState.EnsureInitialized();
      BookState.BeforeWrite += CaptureItemOrder;
      AssetCache.Instance.OnSelectedChapterChangeStart += OnChapterChangeStartSaveEntityOrder;
      AssetCache.Instance.OnSelectedChapterChangeDone += OnChapterChangeEndLoadEntityOrder;
      AssetCache.Instance.OnLoadedBookChangeDone += OnLoadedBookChangeDone;
      StateData.Instance.OnPlayModeChanged += OnPlayModeChanged;

      AssetCache.Instance.SelectedSparks.CollectionChanged += OnSelectedSparksChanged;

      // The toggle's serialized state is read directly, because the listener only fires on later
      // changes.
      _isGroupedView = _toggleGroupedView.isOn;

      RefreshFilterOptions();
      RefreshDisplay();
    }

    /// <summary>
    /// Runs after Awake's wiring, so the stored order for the selected chapter and the book-level
    /// sort default are applied to the rows Awake set up.
    /// </summary>
    private void Start()
    {
      OnChapterChangeEndLoadEntityOrder(this, AssetCache.Instance.SelectedChapter);
      OnLoadedBookChangeDone(this, AssetCache.Instance.LoadedBook);
    }

    /// <summary>
    /// The JSON that OnSaveEntityOrder returns is discarded; only its side effect of storing the
    /// current order is needed here.
    /// </summary>
    private void CaptureItemOrder()
    {
      OnSaveEntityOrder();
    }

    /// <summary>
    /// Detaches every handler added in Awake or per entity and group, so the singleton sources and
    /// the shared book state stop calling into this component once it is gone.
    /// </summary>
    private void OnDestroy()
    {
      BookState.BeforeWrite -= CaptureItemOrder;
      AssetCache.Instance.OnSelectedChapterChangeStart -= OnChapterChangeStartSaveEntityOrder;
      AssetCache.Instance.OnSelectedChapterChangeDone -= OnChapterChangeEndLoadEntityOrder;
      AssetCache.Instance.OnLoadedBookChangeDone -= OnLoadedBookChangeDone;
      StateData.Instance.OnPlayModeChanged -= OnPlayModeChanged;
      AssetCache.Instance.SelectedSparks.CollectionChanged -= OnSelectedSparksChanged;

      _sparks.CollectionChanged -= OnLoadedSparksChanged;
      foreach (var entity in _entities)
      {
        entity.PropertyChanged -= OnEntityPropertyChanged;
      }
      foreach (var group in _loadedGroups.ToArray())
      {
        group.PropertyChanged -= OnGroupNameChanged;
      }
      _buttonSortAlpha.onClick.RemoveListener(OnSortAlphaClicked);
      _toggleGroupedView.onValueChanged.RemoveListener(OnGroupedViewToggleChanged);
      createGroupToggle.onValueChanged.RemoveListener(OnCreateGroupToggleChanged);

      _sparksInSelectedChapterBond.Dispose();
    }

    /// <summary>
    /// Mirrors the cache's selection as row outlines. Add and Remove touch only the affected rows;
    /// Reset carries no item lists, so every row is checked against a snapshot of the whole
    /// selection.
    /// </summary>
    private void OnSelectedSparksChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      switch (e.Action)
      {
        case NotifyCollectionChangedAction.Add:
          {
            foreach (Spark spark in e.NewItems)
            {
              if (_guidToInstanceMapper.TryGetValue(spark.GuidInstance, out var entitiesPanelInstance))
              {
                entitiesPanelInstance.SetOutlineActive(true);
              }
            }
            break;
          }
        case NotifyCollectionChangedAction.Remove:
          {
            foreach (Spark spark in e.OldItems)
            {
              if (_guidToInstanceMapper.TryGetValue(spark.GuidInstance, out var entitiesPanelInstance))
              {
                entitiesPanelInstance.SetOutlineActive(false);
              }
            }
            break;
          }
        case NotifyCollectionChangedAction.Reset:
          {
            HashSet<Spark> sparkSet = AssetCache.Instance.SelectedSparks.ToHashSet();
            foreach (EntitiesPanelInstance entitiesPanelInstance in _guidToInstanceMapper.Values)
            {
              entitiesPanelInstance.SetOutlineActive(sparkSet.Contains(entitiesPanelInstance.SparkShown));
            }
            break;
          }
      }
    }

    /// <summary>
    /// Only a rename matters here, since names feed both the filter options and name matching;
    /// other property changes are ignored.
    /// </summary>
    private void OnEntityPropertyChanged(object sender, PropertyChangedEventArgs args)
    {
      if (args.PropertyName != "NameInstance")
      {
        return;
      }

      RefreshFilterOptions();
      RefreshDisplay();
    }

    private void OnGroupNameChanged(object sender, PropertyChangedEventArgs args)
    {
      if (args.PropertyName != "NameInstance")
      {
        return;
      }

      RefreshFilterOptions();
      RefreshDisplay();
    }

    private void OnGroupedViewToggleChanged(bool isOn)
    {
      _isGroupedView = isOn;
      RefreshDisplay();
    }

    /// <summary>
    /// The combobox text becomes the filter even when isValid is false, so partly typed text
    /// without a prefix filters by name substring.
    /// </summary>
    private void OnGroupSelectionChanged(string value, bool isValid)
    {
      _currentFilter = value;
      RefreshDisplay();
    }

    /// <summary>
    /// Removals run before additions, so a Replace first drops the old rows and group subscriptions
    /// and then creates the new ones. A Reset rebuilds from the collection itself, and every change
    /// ends with a full refresh of options and display.
    /// </summary>
    private void OnLoadedSparksChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      if (e.Action is NotifyCollectionChangedAction.Remove or NotifyCollectionChangedAction.Replace)
      {
        foreach (var group in e.OldItems.OfType<Group>())
        {
          RemoveLoadedGroup(group);
        }

        foreach (var entity in e.OldItems.OfType<Entity>())
        {
          RemoveEntityPanelInstance(entity);
        }
      }

      if (e.Action is NotifyCollectionChangedAction.Add or NotifyCollectionChangedAction.Replace)
      {
        foreach (var group in e.NewItems.OfType<Group>())
        {
          AddLoadedGroup(group);
        }

        foreach (var entity in e.NewItems.OfType<Entity>())
        {
          CreateEntityPanelInstance(entity);
        }
      }

      if (e.Action == NotifyCollectionChangedAction.Reset)
      {
        ResetToLoadedSparks(sender as ObservableCollection<Spark>);
      }

      RefreshFilterOptions();
      RefreshDisplay();
    }

    /// <summary>
    /// HashSet.Add returns false for a group already tracked, which stops a second subscription;
    /// unsubscribing before subscribing is a further guard against a duplicate handler.
    /// </summary>
    private void AddLoadedGroup(Group group)
    {
      if (group is null || !_loadedGroups.Add(group))
      {
        return;
      }

      group.PropertyChanged -= OnGroupNameChanged;
      group.PropertyChanged += OnGroupNameChanged;
    }

    private void RemoveLoadedGroup(Group group)
    {
      if (group is null || !_loadedGroups.Remove(group))
      {
        return;
      }

      group.PropertyChanged -= OnGroupNameChanged;
    }

    /// <summary>
    /// Tears down every row, subscription and selection before rebuilding from the given
    /// collection. Rows go back to the pool, and a null collection leaves the panel empty.
    /// </summary>
    private void ResetToLoadedSparks(ObservableCollection<Spark> sparks)
    {
      _entitiesInNewGroup.Clear();

      foreach (var entity in _entities.ToArray())
      {
        entity.PropertyChanged -= OnEntityPropertyChanged;
      }

      foreach (var group in _loadedGroups.ToArray())
      {
        RemoveLoadedGroup(group);
      }

      // Rows are released while the map still holds them; clearing the map first would leave
      // nothing to release.
      foreach (var inst in _guidToInstanceMapper.Values)
      {
        _entityDisplayPool.Release(inst);
      }

      _guidToInstanceMapper.Clear();
      _entities.Clear();

      if (sparks is null)
      {
        return;
      }

      foreach (var group in sparks.OfType<Group>())
      {
        AddLoadedGroup(group);
      }

      foreach (var entity in sparks.OfType<Entity>())
      {
        CreateEntityPanelInstance(entity);
      }
    }

    /// <summary>
    /// A new row picks up the current create-group mode, so its tick box shows if the mode is on.
    /// The entity is appended, so new entities land at the end of the order.
    /// </summary>
    private void CreateEntityPanelInstance(Entity newItem)
    {
      if (newItem is null || _guidToInstanceMapper.ContainsKey(newItem.GuidInstance))
      {
        return;
      }

      var inst = _entityDisplayPool.Get();
      inst.SetEntityShown(newItem);
      inst.ShowHideToggle(createGroupToggle.isOn);

      newItem.PropertyChanged -= OnEntityPropertyChanged;
      newItem.PropertyChanged += OnEntityPropertyChanged;

      _entities.Add(newItem);
      _guidToInstanceMapper[newItem.GuidInstance] = inst;
    }

    /// <summary>
    /// The entity is unsubscribed and dropped from the list even when it has no row. If it has one,
    /// the row leaves the selection set before returning to the pool, so a later submit cannot
    /// include it.
    /// </summary>
    private void RemoveEntityPanelInstance(Entity oldItem)
    {
      if (oldItem == null)
      {
        return;
      }

      oldItem.PropertyChanged -= OnEntityPropertyChanged;

      _entities.Remove(oldItem);

      if (!_guidToInstanceMapper.TryGetValue(oldItem.GuidInstance, out var instance))
      {
        return;
      }

      _guidToInstanceMapper.Remove(oldItem.GuidInstance);
      _entitiesInNewGroup.Remove(instance);
      _entityDisplayPool.Release(instance);
    }

    /// <summary>
    /// Each toggle of the mode starts a fresh selection. Ticks are reset without notifying, because
    /// the set is already cleared directly above, and the name field is emptied.
    /// </summary>
    public void OnCreateGroupToggleChanged(bool isOn)
    {
      createGroupControls.SetActive(isOn);

      _entitiesInNewGroup.Clear();

      foreach (var pair in _guidToInstanceMapper)
      {
        var inst = pair.Value;

        inst.SelectedToggle.SetIsOnWithoutNotify(false);
        inst.ShowHideToggle(isOn);
      }

      newGroupNameIF.text = string.Empty;

      RefreshDisplay();
    }

    /// <summary>
    /// A submission already in progress is stopped, so a second press restarts the submission
    /// instead of running two at once.
    /// </summary>
    public void OnSubmitGroup()
    {
      if (_submitGroupCoroutine != null)
      {
        StopCoroutine(_submitGroupCoroutine);
      }

      _submitGroupCoroutine = StartCoroutine(SubmitGroupCoroutine());
    }

    /// <summary>
    /// Fails fast with logged errors on a blank name or an empty selection. It then finds and loads
    /// a fixed spark as a Group, adds the ticked rows' entities, and puts the group into the
    /// cache's loaded sparks before setting its group name. Turning the mode off at the end clears
    /// the selection through OnCreateGroupToggleChanged.
    /// </summary>
    private IEnumerator SubmitGroupCoroutine()
    {
      if (string.IsNullOrEmpty(newGroupNameIF.text))
      {
        Debug.LogError("Cannot create a group with a blank name");
        yield break;
      }

      if (_entitiesInNewGroup.Count == 0)
      {
        Debug.LogError("Cannot create a group with no elements");
        yield break;
      }

      // Fixed GUID looked up through AssetFinder; the spark loaded from it has to be a Group or
      // the submission stops.
      var guid = Guid.Parse("fd98db91-2cf6-425e-88fd-ceaa6eeb3b79");
      var findSparkTask = AssetFinder.FindSpark(guid);
      // Each task is polled once per frame with WaitUntil so the main thread is not blocked; a
      // faulted task logs its exception and ends the coroutine.
      yield return new WaitUntil(() => findSparkTask.IsCompleted);

      if (findSparkTask.IsFaulted)
      {
        Debug.LogError($"Unable to find SparkGroup spark {guid}. {findSparkTask.Exception}");
        yield break;
      }

      var loadSparkTask = AssetLoader.LoadSpark(findSparkTask.Result);
      yield return new WaitUntil(() => loadSparkTask.IsCompleted);

      if (loadSparkTask.IsFaulted)
      {
        Debug.LogError($"Unable to load SparkGroup spark {guid}. {loadSparkTask.Exception}");
        yield break;
      }

      var spark = loadSparkTask.Result as Group;
      if (spark is null)
      {
        Debug.LogError("An error occurred while constructing the group spark.");
        yield break;
      }

      // The name is read after the waits, so it is the field's text at that point that the group
      // receives.
      var nameInstance = newGroupNameIF.text;
      spark.NameInstance = nameInstance;

      foreach (var entityDisplayInstance in _entitiesInNewGroup)
      {
        spark.AddSpark(entityDisplayInstance.SparkShown);
      }

      AssetCache.Instance.LoadedSparks.Add(spark);

      spark.SetGroupName(nameInstance);

      createGroupToggle.isOn = false;
    }

    /// <summary>
    /// Drop handler for the flat list. A drop from another list logs an error and is cancelled, and
    /// any drop in grouped view is cancelled too. The move is worked out on GUIDs and applied
    /// through an undoable command only if it changes the order.
    /// </summary>
    public void OnEntitiesReorder(ReorderableList.ReorderableListEventStruct eventStruct)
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

      var previousOrder = GetCurrentEntityOrder();
      // Example: order [A,B,C,D] with FromIndex 0 and ToIndex 2 removes A to give [B,C,D], then
      // inserts it at 2 to give [B,C,A,D].
      var nextOrder = ReorderGuidList(previousOrder, eventStruct.FromIndex, eventStruct.ToIndex);
      if (nextOrder == null || previousOrder.SequenceEqual(nextOrder))
      {
        return;
      }

      var command = new ApplyEntityOrderCommand(this, previousOrder, nextOrder);
      command.Do();
      UndoManager.RecordChange("Reorder Entities", command);
    }

    /// <summary>
    /// Drop handler for one header's list. Its indices are positions inside that header, so the
    /// move is applied to that header's members and spliced back into the full order. A cross-list
    /// drop gets a toast, and a drop while flat or filtered is cancelled and redrawn, because
    /// filtered positions need not match member positions.
    /// </summary>
    private void OnGroupedEntitiesReorder(EntitiesPanelGroupInstance groupInstance, ReorderableList.ReorderableListEventStruct eventStruct)
    {
      if (eventStruct.FromList != eventStruct.ToList)
      {
        eventStruct.Cancel();
        ShowGroupedReorderRejectedToast();
        return;
      }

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

      // Members are collected in _entities order, which is how BuildGroupedDisplay lays them out
      // when no filter is active.
      var groupMembers = _entities.Where((entity) => string.Equals(GetEntityTypeLabel(entity), groupInstance.GroupLabel, StringComparison.OrdinalIgnoreCase)).Select((entity) => entity.GuidInstance).ToList();
      var reorderedGroupMembers = ReorderGuidList(groupMembers, eventStruct.FromIndex, eventStruct.ToIndex);
      if (reorderedGroupMembers == null)
      {
        eventStruct.Cancel();
        RefreshDisplay();
        return;
      }

      var previousOrder = GetCurrentEntityOrder();
      // Example: _entities [A1,B1,A2,A3] with header A reordered to [A3,A1,A2] refills slots 0, 2
      // and 3, giving [A3,B1,A1,A2]; entities of other types stay in place.
      var nextOrder = BuildEntityOrderForGroup(groupInstance.GroupLabel, reorderedGroupMembers);
      if (nextOrder == null || previousOrder.SequenceEqual(nextOrder))
      {
        return;
      }

      var command = new ApplyEntityOrderCommand(this, previousOrder, nextOrder);
      command.Do();
      UndoManager.RecordChange($"Reorder {groupInstance.GroupLabel} Entities", command);
    }

    /// <summary>
    /// One click sorts both entity names and header labels in the current direction. Do always
    /// runs, so the direction flips even when nothing moves, but an undo step is recorded only when
    /// the entity order or the header order changed.
    /// </summary>
    private void OnSortAlphaClicked()
    {
      var sortAscending = _sortAscendingOnNextClick;
      var previousOrder = GetCurrentEntityOrder();
      var nextOrder = BuildAlphabeticalOrder(sortAscending);
      var previousGroupOrder = GetOrderedEntityGroups().Select((group) => group.groupLabel).ToList();
      var nextGroupOrder = BuildAlphabeticalGroupOrder(previousGroupOrder, sortAscending);
      // The previous header sort is passed as it is, which may be null, and the next one is this
      // click's direction. The next-click flag goes from its current value to the opposite of this
      // direction.
      var command = new SortEntityOrderCommand(this, previousOrder, nextOrder, _activeGroupSortAscending, sortAscending, _sortAscendingOnNextClick, !sortAscending);
      command.Do();

      if (!previousOrder.SequenceEqual(nextOrder) || !previousGroupOrder.SequenceEqual(nextGroupOrder, StringComparer.OrdinalIgnoreCase))
      {
        UndoManager.RecordChange("Sort Entities", command);
      }
    }

    /// <summary>
    /// Names compare case-insensitively with null treated as empty, and ThenBy on the current index
    /// keeps entities with equal names in their present relative order. Example: names b, A, a at
    /// indices 0, 1, 2 sorted ascending give A, a, b.
    /// </summary>
    private List<Guid> BuildAlphabeticalOrder(bool ascending)
    {
      var currentIndices = _entities.Select((entity, index) => new { entity.GuidInstance, index }).ToDictionary((entry) => entry.GuidInstance, (entry) => entry.index);

      return (ascending
        ? _entities.OrderBy((entity) => entity.NameInstance ?? string.Empty, StringComparer.OrdinalIgnoreCase)
        : _entities.OrderByDescending((entity) => entity.NameInstance ?? string.Empty, StringComparer.OrdinalIgnoreCase))
        .ThenBy((entity) => currentIndices[entity.GuidInstance])
        .Select((entity) => entity.GuidInstance)
        .ToList();
    }

    private static List<string> BuildAlphabeticalGroupOrder(IEnumerable<string> groupLabels, bool ascending)
    {
      return ascending
        ? groupLabels.OrderBy((label) => label, StringComparer.OrdinalIgnoreCase).ToList()
        : groupLabels.OrderByDescending((label) => label, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Puts the panel into the ascending alphabetical state. If entities and headers are already in
    /// that order, only the flags are set so the next click sorts descending; otherwise
    /// ApplySortState reorders with the same flags.
    /// </summary>
    private void ResetSortToAscending()
    {
      var currentOrder = GetCurrentEntityOrder();
      var alphaOrder = BuildAlphabeticalOrder(true);
      var currentGroupOrder = GetOrderedEntityGroups().Select((group) => group.groupLabel).ToList();
      var alphaGroupOrder = BuildAlphabeticalGroupOrder(currentGroupOrder, true);
      if (currentOrder.SequenceEqual(alphaOrder) && currentGroupOrder.SequenceEqual(alphaGroupOrder, StringComparer.OrdinalIgnoreCase))
      {
        _activeGroupSortAscending = true;
        _sortAscendingOnNextClick = false;
        return;
      }

      ApplySortState(alphaOrder, true, false);
    }

    /// <summary>
    /// A chapter that has a stored order keeps it; only the header sort is cleared and the next
    /// click is reset to ascending.
    /// </summary>
    private void OnLoadedBookChangeDone(object sender, Book book)
    {
      // For books with no saved entity order (new or pre-feature), default to alphabetical.
      if (!_chapterToEntityOrder.ContainsKey(AssetCache.Instance.SelectedChapter.Guid))
      {
        ResetSortToAscending();
        return;
      }

      _activeGroupSortAscending = null;
      _sortAscendingOnNextClick = true;
      RefreshDisplay();
    }

    /// <summary>
    /// Replaces the order map with the deserialized value, or with an empty map when the result is
    /// null. It also sets the loading flag, so OnChapterChangeStartSaveEntityOrder skips saving
    /// until the next chapter-change end clears it.
    /// </summary>
    private void OnBookChangeLoadEntityOrder(string key, string value)
    {
      if (key != entitiesOrderKey)
      {
        return;
      }

      _isBookLoading = true;
      // The existing map instance is cleared before the new one is assigned, which also empties it
      // for anything else still holding that dictionary.
      _chapterToEntityOrder.Clear();

      _chapterToEntityOrder = JsonConvert.DeserializeObject<Dictionary<Guid, List<Guid>>>(value) ?? new Dictionary<Guid, List<Guid>>();
    }

    /// <summary>
    /// Entries are copied into the existing expansion map instead of replacing it; a null
    /// deserialization leaves the map empty.
    /// </summary>
    private void OnBookChangeLoadGroupState(string key, string value)
    {
      if (key != entitiesGroupStateKey)
      {
        return;
      }

      _groupExpandedStates.Clear();

      var storedStates = JsonConvert.DeserializeObject<Dictionary<string, bool>>(value);
      if (storedStates == null)
      {
        return;
      }

      foreach (var pair in storedStates)
      {
        _groupExpandedStates[pair.Key] = pair.Value;
      }
    }

    /// <summary>
    /// SelectedChapter is read here as the chapter whose order gets stored. Saving is skipped for
    /// an empty GUID, while a book is loading, or while play-mode restoration is pending.
    /// </summary>
    private void OnChapterChangeStartSaveEntityOrder(object sender, Chapter e)
    {
      _activeGroupSortAscending = null; // Reset sort state for next chapter

      var selectedChapter = AssetCache.Instance.SelectedChapter;
      if (selectedChapter.Guid == Guid.Empty || _isBookLoading || StateData.Instance.PlayModeRestorationPending)
      {
        return;
      }

      _chapterToEntityOrder[selectedChapter.Guid] = _entities.Select(x => x.GuidInstance).ToList();
    }

    /// <summary>
    /// Entering play stores the current chapter's order and deep-copies the whole map, copying each
    /// list as well. Leaving play swaps that snapshot back in only when restoration is pending, and
    /// the snapshot is dropped either way.
    /// </summary>
    private void OnPlayModeChanged(object sender, bool isPlaying)
    {
      if (isPlaying)
      {
        _chapterToEntityOrder[AssetCache.Instance.SelectedChapter.Guid] = _entities.Select(x => x.GuidInstance).ToList();
        _playModeEntityOrder = _chapterToEntityOrder.ToDictionary((pair) => pair.Key, (pair) => pair.Value.ToList());
      }
      else
      {
        // Restoration to Edit mode
        if (StateData.Instance.PlayModeRestorationPending && _playModeEntityOrder is not null)
        {
          _chapterToEntityOrder = _playModeEntityOrder;
        }

        _playModeEntityOrder = null;
      }
    }

    /// <summary>
    /// The stored order is applied only if it names exactly the current entities, with the same
    /// count and every entity's GUID present. Otherwise the current list is drawn as it is, and in
    /// every case the loading flag is cleared.
    /// </summary>
    private void OnChapterChangeEndLoadEntityOrder(object sender, Chapter chapter)
    {
      if (_isBookLoading)
      {
        _isBookLoading = false;
      }

      // Example: a stored order [A,B] against entities A, B and C fails the count test, so the
      // display is refreshed without reordering.
      if (chapter.Guid == Guid.Empty || !_chapterToEntityOrder.TryGetValue(chapter.Guid, out var entityOrder) || entityOrder.Count != _entities.Count || !_entities.All(ent => Enumerable.Contains(entityOrder, ent.GuidInstance)))
      {
        RefreshDisplay();
        return;
      }

      ApplyEntityOrder(entityOrder);
    }

    /// <summary>
    /// The selected chapter's entry is refreshed from the live list before the whole map is
    /// serialized, so the returned JSON includes the current order.
    /// </summary>
    private string OnSaveEntityOrder()
    {
      _chapterToEntityOrder[AssetCache.Instance.SelectedChapter.Guid] = _entities.Select(x => x.GuidInstance).ToList();
      return JsonConvert.SerializeObject(_chapterToEntityOrder);
    }

    private string OnSaveGroupState() => JsonConvert.SerializeObject(_groupExpandedStates);

    /// <summary>
    /// Options are entity names, the group prefix plus each group name, and the type prefix plus
    /// each base type name. Blanks are dropped, case-insensitive duplicates are merged and the list
    /// is sorted ignoring case; the filter text is then written back so the rebuilt panel still
    /// shows it.
    /// </summary>
    private void RefreshFilterOptions()
    {
      var availableOptions = _entities
        .Select((entity) => entity.NameInstance)
        .Concat(_loadedGroups.Select((group) => groupIdentifier + group.NameInstance))
        .Concat(_entities.Select((entity) => typeIdentifier + GetEntityTypeLabel(entity)))
        .Where((option) => !string.IsNullOrWhiteSpace(option))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .OrderBy((option) => option, StringComparer.OrdinalIgnoreCase)
        .ToList();

      entitiesAndGroupsCombobox.SetAvailableOptions(availableOptions);

      if (!string.IsNullOrEmpty(_currentFilter))
      {
        entitiesAndGroupsCombobox.Text = _currentFilter;
      }

      entitiesAndGroupsCombobox.RebuildPanel();
    }

    /// <summary>
    /// Every redraw starts over: rows are detached and headers released, then the chosen view is
    /// built again.
    /// </summary>
    private void RefreshDisplay()
    {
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
    /// Entity rows are only hidden and reparented, not released, because _guidToInstanceMapper
    /// still owns them. Headers are released because each grouped build takes fresh ones from the
    /// pool.
    /// </summary>
    private void ResetVisualsToPool()
    {
      foreach (var pair in _guidToInstanceMapper)
      {
        var inst = pair.Value;
        if (inst == null)
        {
          continue;
        }

        inst.gameObject.SetActive(false);
        inst.transform.SetParent(poolHolder, false);
      }

      foreach (var group in _activeGroupDisplays)
      {
        _groupDisplayPool.Release(group);
      }

      _activeGroupDisplays.Clear();
    }

    /// <summary>
    /// Rows are placed at their _entities index, and a row that fails the filter is hidden rather
    /// than skipped, so sibling index still matches list index.
    /// </summary>
    private void BuildFlatDisplay()
    {
      reorderableList.enabled = true;
      reorderableList.IsDraggable = false;

      for (int i = 0; i < _entities.Count; i++)
      {
        var entity = _entities[i];
        if (!_guidToInstanceMapper.TryGetValue(entity.GuidInstance, out var inst))
        {
          continue;
        }

        inst.transform.SetParent(content, false);
        inst.transform.SetSiblingIndex(i);
        inst.ShowHideToggle(createGroupToggle.isOn);
        inst.gameObject.SetActive(IsValidInFilter(entity));
      }
    }

    /// <summary>
    /// The reorderable list on content is disabled in this view. A header with no matching members
    /// is left out, and while a filter is active each shown header is forced open and counts only
    /// the matching members.
    /// </summary>
    private void BuildGroupedDisplay()
    {
      reorderableList.IsDraggable = false;
      reorderableList.enabled = false;

      int siblingIndex = 0;
      foreach (var group in GetOrderedEntityGroups())
      {
        var groupLabel = group.groupLabel;
        var members = group.members;
        var filteredMembers = members.Where(IsValidInFilter).ToList();
        if (filteredMembers.Count == 0)
        {
          continue;
        }

        var groupDisplay = _groupDisplayPool.Get();
        groupDisplay.transform.SetParent(content, false);
        groupDisplay.transform.SetSiblingIndex(siblingIndex++);

        var isExpanded = HasActiveFilter || IsGroupExpanded(groupLabel);
        groupDisplay.Configure(
          groupLabel,
          HasActiveFilter ? filteredMembers.Count : members.Count,
          isExpanded,
          !HasActiveFilter);
        _activeGroupDisplays.Add(groupDisplay);

        int memberIndex = 0;
        foreach (var entity in filteredMembers)
        {
          if (!_guidToInstanceMapper.TryGetValue(entity.GuidInstance, out var inst))
          {
            continue;
          }

          inst.transform.SetParent(groupDisplay.ContentRoot, false);
          inst.transform.SetSiblingIndex(memberIndex++);
          inst.ShowHideToggle(createGroupToggle.isOn);
          inst.gameObject.SetActive(true);
        }
      }
    }

    /// <summary>
    /// Buckets entities by base type label, ignoring case. Headers come in order of first
    /// appearance and members in list order, and an active header sort then reorders headers by
    /// label. Example: p1 of type P, n1 of type N, p2 of type P give P [p1,p2] followed by N [n1].
    /// </summary>
    private IEnumerable<(string groupLabel, List<Entity> members)> GetOrderedEntityGroups()
    {
      var groupedEntities = new List<(string groupLabel, List<Entity> members)>();
      var lookup = new Dictionary<string, List<Entity>>(StringComparer.OrdinalIgnoreCase);

      foreach (var entity in _entities)
      {
        var groupLabel = GetEntityTypeLabel(entity);
        if (!lookup.TryGetValue(groupLabel, out var members))
        {
          members = new List<Entity>();
          lookup[groupLabel] = members;
          groupedEntities.Add((groupLabel, members));
        }

        members.Add(entity);
      }

      if (!_activeGroupSortAscending.HasValue)
      {
        return groupedEntities;
      }

      return _activeGroupSortAscending.Value
        ? groupedEntities.OrderBy((group) => group.groupLabel, StringComparer.OrdinalIgnoreCase)
        : groupedEntities.OrderByDescending((group) => group.groupLabel, StringComparer.OrdinalIgnoreCase);
    }

    private string GetEntityTypeLabel(Entity entity)
    {
      var entityBaseType = ResolveEntityBaseType(entity?.GetType() ?? typeof(Entity));
      return entityBaseType.Name;
    }

    /// <summary>
    /// Walks up the inheritance chain to the class whose direct base is Entity. Example: for C
    /// derived from B derived from Entity it returns B. Entity itself, null, or a type not derived
    /// from Entity all give Entity.
    /// </summary>
    private static Type ResolveEntityBaseType(Type type)
    {
      if (type == null)
      {
        return typeof(Entity);
      }

      for (var currentType = type; currentType != null && currentType != typeof(Entity); currentType = currentType.BaseType)
      {
        if (currentType.BaseType == typeof(Entity))
        {
          return currentType;
        }
      }

      return typeof(Entity);
    }

    /// <summary>
    /// A type filter matches the base type name by substring, a group filter matches any of the
    /// entity's group trait values by substring, and any other text matches the entity name by
    /// substring, all ignoring case. An entity without a groups trait never matches a group filter.
    /// Example: Type: pro matches a base type named Prop.
    /// </summary>
    private bool IsValidInFilter(Entity entity)
    {
      if (string.IsNullOrEmpty(_currentFilter))
      {
        return true;
      }
      else if (_currentFilter.StartsWith(typeIdentifier, StringComparison.OrdinalIgnoreCase))
      {
        var entityTypeFilter = _currentFilter.Remove(0, typeIdentifier.Length);
        return GetEntityTypeLabel(entity).Contains(entityTypeFilter, StringComparison.OrdinalIgnoreCase);
      }
      else if (_currentFilter.StartsWith(groupIdentifier, StringComparison.OrdinalIgnoreCase))
      {
        var groupsTrait = entity.GetTrait<Entity.TraitGroups>();
        string groupFilter = _currentFilter.Remove(0, groupIdentifier.Length);
        return groupsTrait != null && groupsTrait.Value.Any((x) => x.Contains(groupFilter, StringComparison.OrdinalIgnoreCase));
      }
      else
      {
        var nameInstance = entity.NameInstance ?? string.Empty;
        return nameInstance.Contains(_currentFilter, StringComparison.OrdinalIgnoreCase);
      }
    }

    /// <summary>
    /// A label with no stored state counts as expanded, so a newly seen type opens until the user
    /// collapses it.
    /// </summary>
    private bool IsGroupExpanded(string groupLabel)
    {
      return !_groupExpandedStates.TryGetValue(groupLabel, out var isExpanded) || isExpanded;
    }

    /// <summary>
    /// The new state is stored under the header's label, so it survives rebuilds and applies to
    /// whichever pooled header later shows that label.
    /// </summary>
    private void OnGroupExpandedChanged(EntitiesPanelGroupInstance groupDisplay)
    {
      _groupExpandedStates[groupDisplay.GroupLabel] = groupDisplay.IsExpanded;
      RefreshDisplay();
    }

    /// <summary>
    /// Headers start inactive under poolHolder. The reorder callback captures this header instance,
    /// so each header's drop events are handled against its own label.
    /// </summary>
    private EntitiesPanelGroupInstance CreateGroupDisplay()
    {
      var groupDisplay = Instantiate(_instanceGroupPrefab, poolHolder.transform);
      groupDisplay.Initialize(
        content.parent as RectTransform,
        (group) => OnGroupExpandedChanged(group),
        (eventStruct) => OnGroupedEntitiesReorder(groupDisplay, eventStruct));
      groupDisplay.gameObject.SetActive(false);
      return groupDisplay;
    }

    /// <summary>
    /// Returns a new list with one element moved and leaves the input unchanged. A null input or
    /// either index out of range gives null, which callers treat as no change or as a cancel.
    /// </summary>
    private static List<Guid> ReorderGuidList(List<Guid> guids, int fromIndex, int toIndex)
    {
      if (guids == null || fromIndex < 0 || toIndex < 0 || fromIndex >= guids.Count || toIndex >= guids.Count)
      {
        return null;
      }

      var reorderedGuids = new List<Guid>(guids);
      var movingGuid = reorderedGuids[fromIndex];
      reorderedGuids.RemoveAt(fromIndex);
      reorderedGuids.Insert(toIndex, movingGuid);

      return reorderedGuids;
    }

    /// <summary>
    /// Collects the _entities positions holding the header's type and writes the reordered members
    /// into those positions in order, leaving all other entities where they are. It returns null
    /// when the number of positions differs from the number of reordered members.
    /// </summary>
    private List<Guid> BuildEntityOrderForGroup(string groupLabel, IReadOnlyList<Guid> reorderedGroupMembers)
    {
      var indicesInGroup = new List<int>();
      for (int i = 0; i < _entities.Count; i++)
      {
        if (!string.Equals(GetEntityTypeLabel(_entities[i]), groupLabel, StringComparison.OrdinalIgnoreCase))
        {
          continue;
        }

        indicesInGroup.Add(i);
      }

      if (indicesInGroup.Count != reorderedGroupMembers.Count)
      {
        return null;
      }

      var nextOrder = GetCurrentEntityOrder();
      for (int i = 0; i < indicesInGroup.Count; i++)
      {
        nextOrder[indicesInGroup[i]] = reorderedGroupMembers[i];
      }

      return nextOrder;
    }

    private List<Guid> GetCurrentEntityOrder()
    {
      return _entities.Select((entity) => entity.GuidInstance).ToList();
    }

    /// <summary>
    /// Rejects an order unless it has the same count as _entities and contains every entity's GUID.
    /// The list is rebuilt from the rows' shown entities and left untouched if any GUID has no row,
    /// so an order that no longer fits is ignored rather than partly applied.
    /// </summary>
    private void ApplyEntityOrder(IReadOnlyList<Guid> entityOrder)
    {
      if (entityOrder == null || entityOrder.Count != _entities.Count || !_entities.All(ent => Enumerable.Contains(entityOrder, ent.GuidInstance)))
      {
        return;
      }

      var updateOrder = new List<Entity>(entityOrder.Count);
      for (int i = 0; i < entityOrder.Count; i++)
      {
        if (!_guidToInstanceMapper.TryGetValue(entityOrder[i], out var inst))
        {
          return;
        }

        updateOrder.Add(inst.SparkShown);
      }

      _entities.Clear();
      _entities.AddRange(updateOrder);
      RefreshDisplay();
    }

    /// <summary>
    /// The header sort flag and the next-click direction are set before reordering, so the redraw
    /// inside ApplyEntityOrder already uses the new header order. If the order is rejected, the
    /// flags still change but nothing is redrawn.
    /// </summary>
    private void ApplySortState(IReadOnlyList<Guid> entityOrder, bool? groupSortAscending, bool sortAscendingOnNextClick)
    {
      _activeGroupSortAscending = groupSortAscending;
      _sortAscendingOnNextClick = sortAscendingOnNextClick;
      ApplyEntityOrder(entityOrder);
    }

    /// <summary>
    /// Fed by each row's tick toggle; because it is a HashSet, a row is never counted twice.
    /// </summary>
    private void AddRemoveFromGroupSelection(bool isOn, EntitiesPanelInstance inst)
    {
      if (isOn)
      {
        _entitiesInNewGroup.Add(inst);
      }
      else
      {
        _entitiesInNewGroup.Remove(inst);
      }
    }

    private void ShowGroupedReorderRejectedToast()
    {
      LogUtility.LogWarning("Entities can only be reordered within the same base type group.");

      ModalDialogManager.Instance.ShowDialog(
        "Can't Reorder There",
        "Entities can only be reordered within the same base type group.",
        type: ModalDialogManager.DialogButtonType.Toast,
        autoCloseTime: ModalDialogManager.DefaultTimeToAutoCloseIfEnabled);
    }

    /// <summary>
    /// Undo step for a drag. It holds the full GUID order from before and after the move and
    /// reapplies one or the other through ApplyEntityOrder.
    /// </summary>
    private class ApplyEntityOrderCommand : ICommand
    {
      private readonly EntitiesPanel _panel;
      private readonly List<Guid> _previousOrder;
      private readonly List<Guid> _nextOrder;

      public ApplyEntityOrderCommand(EntitiesPanel panel, List<Guid> previousOrder, List<Guid> nextOrder)
      {
        _panel = panel;
        _previousOrder = previousOrder;
        _nextOrder = nextOrder;
      }

      public void Do()
      {
        _panel.ApplyEntityOrder(_nextOrder);
      }

      public void Undo()
      {
        _panel.ApplyEntityOrder(_previousOrder);
      }
    }

    /// <summary>
    /// Undo step for a sort. Besides both orders it keeps the header sort state and the next-click
    /// direction on each side, so undoing a sort also restores the direction the next click will
    /// use.
    /// </summary>
    private class SortEntityOrderCommand : ICommand
    {
      private readonly EntitiesPanel _panel;
      private readonly List<Guid> _previousOrder;
      private readonly List<Guid> _nextOrder;
      private readonly bool? _previousGroupSortAscending;
      private readonly bool _nextGroupSortAscending;
      private readonly bool _previousSortAscendingOnNextClick;
      private readonly bool _nextSortAscendingOnNextClick;

      public SortEntityOrderCommand(EntitiesPanel panel,
        List<Guid> previousOrder,
        List<Guid> nextOrder,
        bool? previousGroupSortAscending,
        bool nextGroupSortAscending,
        bool previousSortAscendingOnNextClick,
        bool nextSortAscendingOnNextClick)
      {
        _panel = panel;
        _previousOrder = previousOrder;
        _nextOrder = nextOrder;
        _previousGroupSortAscending = previousGroupSortAscending;
        _nextGroupSortAscending = nextGroupSortAscending;
        _previousSortAscendingOnNextClick = previousSortAscendingOnNextClick;
        _nextSortAscendingOnNextClick = nextSortAscendingOnNextClick;
      }

      public void Do()
      {
        _panel.ApplySortState(_nextOrder, _nextGroupSortAscending, _nextSortAscendingOnNextClick);
      }

      public void Undo()
      {
        _panel.ApplySortState(_previousOrder, _previousGroupSortAscending, _previousSortAscendingOnNextClick);
      }
    }

    #region Browser drop support
    /// <summary>
    /// A drop is accepted only when BrowserUtility loads it as an Entity. Otherwise a warning is
    /// logged and a toast names the object, using the preview's display name when the drop is a
    /// Preview and the raw object otherwise.
    /// </summary>
    public void OnBrowserDrop(DropArgs dropArgs)
    {
      if (!BrowserUtility.TryLoadSpark<Entity>(dropArgs))
      {
        var preview = dropArgs.droppedObject as Preview;
        var errorMessage = $"Object '{(preview is null ? (object)dropArgs.droppedObject : DisplayNameUtility.GetDisplayName(preview.Metadata.Type, preview.Metadata.Name))}' is not a valid <b>Entity</b>.";
        LogUtility.LogWarning(errorMessage);

        ModalDialogManager.Instance.ShowDialog(
          "Can't Drop There",
          errorMessage,
          type: ModalDialogManager.DialogButtonType.Toast,
          autoCloseTime: ModalDialogManager.DefaultTimeToAutoCloseIfEnabled);
      }
    }
    #endregion
  }
}
