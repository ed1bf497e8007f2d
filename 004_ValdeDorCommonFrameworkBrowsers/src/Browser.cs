/*
 * Displays the folders and asset previews under a persistent-data root as a pooled Unity UI grid,
 * with navigation, text search, and click, range, toggle and lasso selection. PopulateBrowser and
 * SearchBrowser each cancel any earlier load, then start a coroutine that polls an async loader.
 * The loader takes display objects from a pool, records them in two dictionaries (one for folders,
 * one for other objects) and finally reorders them. A static AssetIndex, shared by every instance,
 * maps normalized file paths to searchable name text; it is loaded or built at Start, patched from
 * buffered FileSystemWatcher events in Update and after moves, and saved as JSON beside a version
 * file. Purge events cancel work, tear down the watchers and wait for pending tasks, and a purge
 * generation number lets late completions exit without touching the UI.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ValdeDor.Common.Assets;
using ValdeDor.Common.Assets.Loaders;
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Utilities;
using static ValdeDor.Common.Utilities.Constants;
using ValdeDor.Common.Utilities.Files;
using ValdeDor.Common.Utilities.UI;
using ValdeDor.Common.Framework.Browsers;
using ValdeDor.Common.Assets.Types.Utilities;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.Serialization;
using Debug = UnityEngine.Debug;

using ValdeDor.Common.Manager.Event;

namespace ValdeDor.Common.Framework.Browsers
{
    /// <summary>
    /// Unity component that owns the grid and receives pointer and drag events on its own area.
    /// Clicks that land on individual displays are left to the displays' own handlers.
    /// </summary>
    public class Browser : MonoBehaviour, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>
        /// Signature of the static ItemSelected event. The argument is the displayed object itself,
        /// not its display.
        /// </summary>
        public delegate void OnItemSelect(object sp);

        /// <summary>
        /// Written to the ".version" file next to the index. IsAssetIndexCurrentAsync compares the
        /// file's text to this value, so changing the value makes every existing index count as
        /// stale and be rebuilt.
        /// </summary>
        private const string ASSET_INDEX_VERSION = "2";
        /// <summary>
        /// Shared by every Browser instance. Keys are normalized full file paths; values are the
        /// search text from GetAssetIndexSearchTerms. It is null until it is loaded or built, and
        /// ResumeAssetWatchingAfterReset sets it back to null before rebuilding.
        /// </summary>
        private static Dictionary<string, string> AssetIndex;
        /// <summary>
        /// Static, so across all instances it lets the first started instance that handles
        /// PurgeCompleted rebuild the index, while later instances only resume watching.
        /// OnPurgeStarting resets it to false.
        /// </summary>
        private static bool _hasRebuiltIndexAfterPurge;
        /// <summary>
        /// Holds the task of the current full build, so BuildIndex can refuse to start a second
        /// build while one is running. OnPurgeStarting also awaits it.
        /// </summary>
        private static Task<int> _buildAssetIndexTask;
        /// <summary>
        /// Raised and lowered with Interlocked by the load, build, update and save methods. Nested
        /// calls each add one: CreateIndex calls UpdateAssetIndexWithSpecificAssets, which calls
        /// SaveAssetIndexAsync, giving a count of 3. The count returns to 0 only when the outermost
        /// call finishes.
        /// </summary>
        private static int _assetIndexOperationCount;
        /// <summary>
        /// Holds the most recent save started by SaveAssetIndexAfterMove, so a purge can wait for
        /// that save to finish.
        /// </summary>
        private static Task _moveAssetIndexSaveTask;

        /// <summary>
        /// Either a glob or a key that Constants.FileExtensions recognizes as a file kind.
        /// GetSearchPatterns expands a recognized kind into that kind's patterns and uses any other
        /// value literally as a single pattern.
        /// </summary>
        [SerializeField]
        private string searchPattern = $"*{Constants.FileExtensions.Spark}";

        /// <summary>
        /// Each entry becomes one or more FileSystemWatcher filters in CreateAssetWatchers. When
        /// the array is empty, no watchers are created and the index is never patched from disk
        /// changes.
        /// </summary>
        [SerializeField]
        private string[] importableFileTypes = Array.Empty<string>();

        /// <summary>
        /// Folder under Application.persistentDataPath. It is the breadcrumb root, and
        /// ConfigureSearchResult strips it from search result folder labels.
        /// </summary>
        [SerializeField]
        private string additionalRoot = "Assets";

        /// <summary>
        /// Subfolder of additionalRoot that the browser opens first and watches. CustomPath adds
        /// "My " plus this value below it.
        /// </summary>
        [SerializeField]
        private string additionalPath = "Sparks";

        [SerializeField]
        private GameObject displayPrefab;

        [SerializeField]
        private TMP_InputField searchBar;

        [SerializeField]
        private BreadcrumbTrail breadcrumbTrail;

        [SerializeField]
        private Slider iconScaleSlider;

        [SerializeField]
        private Button addFolderButton;

        [SerializeField]
        private Button linkFolderButton;

        [SerializeField]
        private Button refreshIndexButton;

        [SerializeField]
        private TMP_Text _searchPlaceholderText;

        /// <summary>
        /// The component type decides whether icons can be resized: SetIconSize does nothing unless
        /// this is a GridLayoutGroup.
        /// </summary>
        [Space, FormerlySerializedAs("gridLayoutGroup"), SerializeField]
        private LayoutGroup layoutGroup;

        [SerializeField]
        private Transform content;

        /// <summary>
        /// Rectangle drawn while a lasso drag is in progress. If it is null, no lasso ever starts.
        /// Its parent RectTransform is both the area where a lasso may begin and the bounds the
        /// drag point is clamped to.
        /// </summary>
        [SerializeField]
        private RectTransform selectionBox;

        /// <summary>
        /// Current selection. It is modified only through SelectDisplay, ToggleSelection,
        /// SetDisplaySelected and ClearBrowserSelection, which also switch each display's own
        /// selected look.
        /// </summary>
        [HideInInspector]
        public ObservableCollection<BrowserDisplay> SelectedDisplays = new();

        /// <summary>
        /// The slider fraction is doubled and clamped to the range from MinDisplayScale to
        /// MaxDisplayScale. For example, 0.05 gives 0.1, which is clamped up to 0.2.
        /// </summary>
        private const float MinDisplayScale = 0.2f;
        private const float MaxDisplayScale = 2f;
        /// <summary>
        /// Fixed end of a shift-click range. It is set by plain and toggle clicks, set to null
        /// whenever the selection is cleared, and set by FinishLasso to the last selected display
        /// in sibling order.
        /// </summary>
        private BrowserDisplay _selectionAnchor;
        private ScrollRect _scrollRect;
        /// <summary>
        /// Screen position of the pointer press. Every lasso frame measures from this point.
        /// </summary>
        private Vector2 _lassoStartPosition;
        /// <summary>
        /// True from a valid press on empty space until FinishLasso runs. It lets pointer-up,
        /// end-drag and OnDisable each close the lasso, whichever happens first.
        /// </summary>
        private bool _isLassoPending;
        /// <summary>
        /// True only once the drag threshold has been passed. OnPointerUp checks it so that it
        /// leaves closing the lasso to OnEndDrag.
        /// </summary>
        private bool _isLassoDragging;
        /// <summary>
        /// Decided at press time. When true, displays that were selected before the lasso stay
        /// selected wherever the rectangle goes.
        /// </summary>
        private bool _isLassoAdditive;
        /// <summary>
        /// Enabled state of the ScrollRect before the lasso disabled it. RestoreScrollRect puts
        /// this value back.
        /// </summary>
        private bool _scrollRectWasEnabled;
        /// <summary>
        /// Marks that this component turned the ScrollRect off. RestoreScrollRect touches the
        /// ScrollRect only when this is set.
        /// </summary>
        private bool _scrollRectDisabledForLasso;
        /// <summary>
        /// Set when a drag begins, so that the click Unity raises after the drag does not clear the
        /// lasso's result.
        /// </summary>
        private bool _suppressPointerClick;
        /// <summary>
        /// Copy of the selection taken at press time. Additive lassos use it to keep earlier picks.
        /// </summary>
        private readonly HashSet<BrowserDisplay> _selectionBeforeLasso = new();
        /// <summary>
        /// Reused buffer for GetWorldCorners, so the per-frame hit test over every display does not
        /// allocate a new array for each call.
        /// </summary>
        private readonly Vector3[] _rectCorners = new Vector3[4];

        /// <summary>
        /// Full normalized path of the user's own folder, for example
        /// persistentDataPath/Assets/Sparks/My Sparks with the default fields. Items whose path
        /// does not contain it are locked, and the add and link folder buttons are enabled only
        /// inside it.
        /// </summary>
        public string CustomPath => Path.GetFullPath(Path.Combine(Application.persistentDataPath, additionalRoot, additionalPath, $"My {additionalPath}")).NormalizePath();

        /// <summary>
        /// Static, so it fires for non-folder items in every Browser instance. Each instance's
        /// OnItemSelected ignores objects that are not in its own objectInfoToDisplayLoaded.
        /// </summary>
        public static event OnItemSelect ItemSelected;

        /// <summary>
        /// Raised after a folder load or a search, with the paths whose preview came back null. It
        /// is not raised when no path was skipped.
        /// </summary>
        public static event Action<IReadOnlyList<string>> PreviewsSkipped;

        /// <summary>
        /// Folder displays currently shown. Their enumeration order gives them the first sibling
        /// positions in SortDisplayedObjects.
        /// </summary>
        private Dictionary<FolderInfo, BrowserDisplay> folderInfoToDisplayLoaded = new();

        /// <summary>
        /// Displays for all non-folder objects currently shown. Selection, range, lasso and drag
        /// all look up displays through this map.
        /// </summary>
        private Dictionary<object, BrowserDisplay> objectInfoToDisplayLoaded = new();

        /// <summary>
        /// Pool of display GameObjects. DrainAllPools returns displays to it on every repopulate,
        /// so display objects are reused rather than destroyed.
        /// </summary>
        private ObjectPool<GameObject> BrowserDisplayPool;

        /// <summary>
        /// Replaced, not reset, when a new load starts while an earlier one exists. The earlier
        /// task keeps its own canceled token, and the new task gets a fresh one.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new();
        /// <summary>
        /// Population and search tasks that a purge must wait for. Completed tasks are pruned each
        /// time a new task is added.
        /// </summary>
        private readonly HashSet<Task> _populationTasks = new();

        /// <summary>
        /// Cell size at scale 1. SetIconSize multiplies it, so 0.5 on the slider gives 1 and a 100
        /// by 110 cell.
        /// </summary>
        private readonly Vector2 defaultIconSize = new(100, 110);
        /// <summary>
        /// Manages linked folders under the browser's import path. It is disposed and set to null
        /// while watching is suspended, and recreated afterwards.
        /// </summary>
        private SyncWatchdog _syncWatchdog;

        private List<FileSystemWatcher> _watchers = new();
        
        /// <summary>
        /// Paths reported by the watchers, grouped by change type. Watcher callbacks run off the
        /// main thread, so every access locks this dictionary, and Update drains it on the main
        /// thread.
        /// </summary>
        private Dictionary<WatcherChangeTypes, List<string>> _assetIndexUpdateList = new();
        /// <summary>
        /// Normalized root with no forced trailing separator. ConfigureSearchResult adds a single
        /// separator before using it as a prefix.
        /// </summary>
        private string _browserRootPath = string.Empty;
        /// <summary>
        /// Folder currently shown. PopulateBrowser stores it with exactly one trailing
        /// AltDirectorySeparatorChar, and NormalizeBrowserPath builds the same form so the two can
        /// be compared for equality.
        /// </summary>
        private string _currentPath = string.Empty;
        /// <summary>
        /// Empty while a plain folder listing is shown. While it is non-empty, context menu actions
        /// rerun the search instead of reloading the folder.
        /// </summary>
        private string _activeSearchExpression = string.Empty;
        /// <summary>
        /// Incremental index update started from Update. Update starts no new update until this one
        /// completes, and its continuation sets it back to null.
        /// </summary>
        Task updateAssetIndexTask;
        /// <summary>
        /// Load started by the UpdateAssetIndex coroutine. OnPurgeStarting awaits it.
        /// </summary>
        private Task _assetIndexLoadTask;
        /// <summary>
        /// Static and one-slot, so the index file and its version file are written by one save at a
        /// time across all instances.
        /// </summary>
        private static readonly SemaphoreSlim _assetIndexSaveGate = new(1, 1);
        /// <summary>
        /// Stored so that OnDestroy can remove the same responder instance it registered.
        /// </summary>
        private EventListenerResponder _assetBrowserFileCreatedResponder;
        /// <summary>
        /// Set at the end of Start and cleared in OnDestroy. ResumeAssetWatchingAfterReset does
        /// nothing while it is false.
        /// </summary>
        private bool _isStarted;
        /// <summary>
        /// Last populate or search task. When it is non-null, a new load cancels the current token
        /// before starting.
        /// </summary>
        private Task _populateTask;

        /// <summary>
        /// True only when the shared index is loaded, no load, build, update or save is running,
        /// and no purge is in progress.
        /// </summary>
        internal static bool IsAssetIndexReadyForMove =>
            AssetIndex is not null &&
            _assetIndexOperationCount == 0 &&
            !PurgeCacheUtils.IsPurgeInProgress;

        /// <summary>
        /// Creates the pool and the folders before the first PopulateBrowser, because the load both
        /// needs displays and needs the target directory to exist. The shared index is loaded or
        /// built only if no earlier instance has already done so.
        /// </summary>
        protected virtual void Start()
        {
            // Rebuilds the whole index from disk. BuildIndex ignores the request while a build or
            // a purge is running.
            refreshIndexButton.onClick.AddListener(() => BuildIndex());
            // Found among the content's parents. The lasso disables it for the length of a drag.
            _scrollRect = content.GetComponentInParent<ScrollRect>();
            if (selectionBox != null)
            {
                selectionBox.gameObject.SetActive(false);
            }

            // Create instantiates the prefab under content, get activates the object, release
            // deactivates it, and the destroy callback destroys it when the pool discards it.
            BrowserDisplayPool = new ObjectPool<GameObject>(() =>
            {
                return Instantiate(displayPrefab, content);
            }, s =>
            {
                s.SetActive(true);
            }, s =>
            {
                s.SetActive(false);
            }, s =>
            {
                Destroy(s.gameObject);
            });

            string browserImportLocation = Path.Combine(Application.persistentDataPath, additionalRoot);
            _browserRootPath = browserImportLocation.NormalizePath();

            if (breadcrumbTrail != null)
            {
                // The breadcrumb trail is given PopulateBrowser as its callback, so choosing a
                // crumb reloads the browser at that path.
                breadcrumbTrail.Initialize(browserImportLocation, PopulateBrowser);
            }

            string sparksImportPath = Path.Combine(browserImportLocation, additionalPath);
            // Created here because SyncWatchdog and the FileSystemWatchers below are given this
            // path.
            if (!Directory.Exists(sparksImportPath))
            {
                Directory.CreateDirectory(sparksImportPath);
            }

            if (!Directory.Exists(CustomPath))
            {
                Directory.CreateDirectory(CustomPath);
            }

            _syncWatchdog = new SyncWatchdog(sparksImportPath);

            // Only starts the coroutine and returns. Displays arrive over the following frames.
            PopulateBrowser(sparksImportPath);
            // Applies the slider's starting value, so the grid matches the slider before the user
            // moves it.
            SetIconSize(iconScaleSlider.value);

            // The index is static, so a second Browser skips loading and reuses the index built or
            // loaded by the first.
            if (AssetIndex == null)
            {
                SetupAssetIndex();
            }

            CreateAssetWatchers(sparksImportPath);

            // A finished chapter change reloads the current folder.
            AssetCache.Instance.OnSelectedChapterChangeDone += PopulateCurrentPath;
            // Subscribes this instance to the static event. Selections made in any browser reach
            // this handler, which filters them.
            ItemSelected += OnItemSelected;

            _assetBrowserFileCreatedResponder = new EventListenerResponder
            {
                ActionOnSuccess = RefreshIfAssetInCurrentDirectory
            };
            // A FileCreated event carrying a path in the current folder refreshes the listing.
            EventManager.AddListener(CommonEventCatalog.FileCreated, _assetBrowserFileCreatedResponder);

            PurgeCacheUtils.PurgeStarting += OnPurgeStarting;
            PurgeCacheUtils.PurgeCompleted += OnPurgeCompleted;

            // Marked last, so that a purge completing during startup is not handled before the
            // watchers exist.
            _isStarted = true;
        }

        /// <summary>
        /// Undoes every subscription made in Start and disposes the watchers. _isStarted is cleared
        /// so that a later PurgeCompleted does not recreate watchers for this destroyed object.
        /// </summary>
        private void OnDestroy()
        {
            PurgeCacheUtils.PurgeStarting -= OnPurgeStarting;
            PurgeCacheUtils.PurgeCompleted -= OnPurgeCompleted;
            SuspendAssetWatching();
            _isStarted = false;
            RestoreScrollRect();

            AssetCache.Instance.OnSelectedChapterChangeDone -= PopulateCurrentPath;
            ItemSelected -= OnItemSelected;
            
            EventManager.RemoveListener(CommonEventCatalog.FileCreated, _assetBrowserFileCreatedResponder);
        }

        /// <summary>
        /// A lasso left open when the component is disabled is closed so the box is hidden. Either
        /// branch gives back a ScrollRect that the lasso had disabled.
        /// </summary>
        private void OnDisable()
        {
            if (_isLassoPending)
            {
                FinishLasso();
            }
            else
            {
                RestoreScrollRect();
            }
        }

        /// <summary>
        /// Shift selects a range from the anchor, and with the multi-select modifier also held it
        /// adds to the selection instead of replacing it. The modifier alone toggles one item and
        /// moves the anchor. A plain click replaces the selection with that item.
        /// </summary>
        private void OnItemSelected(object sp)
        {
            if (!objectInfoToDisplayLoaded.TryGetValue(sp, out var browserDisplay))
            {
                return;
            }

            // Checked before the multi-select modifier, so holding both keys gives an added range
            // rather than a toggle.
            if (InputManager.IsShiftHeld)
            {
                SelectRange(
                    browserDisplay,
                    InputManager.IsMultiSelectModifierHeld);
                return;
            }

            if (InputManager.IsMultiSelectModifierHeld)
            {
                ToggleSelection(browserDisplay);
                _selectionAnchor = browserDisplay;
                return;
            }

            ClearBrowserSelection();
            SelectDisplay(browserDisplay);
            _selectionAnchor = browserDisplay;
        }

        /// <summary>
        /// A left click on empty grid space clears the selection. A click produced by the end of a
        /// lasso drag is swallowed once instead.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            if (_suppressPointerClick || _isLassoDragging)
            {
                // Reset here so that only the single click right after a drag is swallowed.
                _suppressPointerClick = false;
                return;
            }

            // Clicks on a display are handled through ItemSelected, so this handler ignores them.
            if (eventData.pointerPress != null &&
                eventData.pointerPress.GetComponentInParent<BrowserDisplay>() != null)
            {
                return;
            }

            ClearBrowserSelection();
        }

        /// <summary>
        /// Arms a lasso only for a left press on empty space inside the selection box's parent. It
        /// snapshots the selection and turns the ScrollRect off, so that dragging draws a rectangle
        /// instead of scrolling.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            // Cleared on every left press, so a flag left by a drag that raised no click cannot
            // swallow a later click.
            _suppressPointerClick = false;

            if (selectionBox == null)
            {
                return;
            }

            // Presses on a display start an item drag, not a lasso.
            if (eventData.pointerCurrentRaycast.gameObject != null &&
                eventData.pointerCurrentRaycast.gameObject.GetComponentInParent<BrowserDisplay>() != null)
            {
                return;
            }

            if (selectionBox.parent is not RectTransform parentRect ||
                !RectTransformUtility.RectangleContainsScreenPoint(
                    parentRect,
                    eventData.position,
                    eventData.pressEventCamera))
            {
                return;
            }

            _isLassoPending = true;
            _isLassoDragging = false;
            // Read at press time. Releasing the keys during the drag does not change the mode.
            _isLassoAdditive = InputManager.IsShiftHeld || InputManager.IsMultiSelectModifierHeld;
            _lassoStartPosition = eventData.position;
            _selectionBeforeLasso.Clear();
            _selectionBeforeLasso.UnionWith(SelectedDisplays);

            if (_scrollRect != null)
            {
                // Remembered, so that a ScrollRect the user had already disabled stays disabled
                // afterwards.
                _scrollRectWasEnabled = _scrollRect.enabled;
                if (_scrollRectWasEnabled)
                {
                    // Stops inertia first, so the content does not keep sliding under a fixed
                    // lasso start point.
                    _scrollRect.StopMovement();
                    _scrollRect.enabled = false;
                    _scrollRectDisabledForLasso = true;
                }
            }
        }

        /// <summary>
        /// A press and release with no drag closes the pending lasso here. When a drag did begin,
        /// OnEndDrag closes it instead.
        /// </summary>
        public void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left ||
                !_isLassoPending ||
                _isLassoDragging)
            {
                return;
            }

            FinishLasso();
        }

        /// <summary>
        /// Keeps Unity's drag threshold on for a pending lasso, so a small wobble during a click
        /// does not start a lasso drag.
        /// </summary>
        public void OnInitializePotentialDrag(PointerEventData eventData)
        {
            if (_isLassoPending)
            {
                eventData.useDragThreshold = true;
            }
        }

        /// <summary>
        /// The drag is now a real lasso: the box is shown and the click that follows is marked to
        /// be swallowed.
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left ||
                !_isLassoPending)
            {
                return;
            }

            _isLassoDragging = true;
            _suppressPointerClick = true;
            selectionBox.gameObject.SetActive(true);
            UpdateLasso(eventData);
        }

        /// <summary>
        /// Redraws the box and reselects on every drag event, but only after OnBeginDrag accepted
        /// the drag.
        /// </summary>
        public void OnDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left ||
                !_isLassoDragging)
            {
                return;
            }

            UpdateLasso(eventData);
        }

        /// <summary>
        /// Closes the lasso when a left-button drag ends.
        /// </summary>
        public void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !_isLassoPending)
            {
                return;
            }

            FinishLasso();
        }

        /// <summary>
        /// Dragging a selected item drags the whole selection. Dragging an unselected item first
        /// replaces the selection with it. An object that has no display here is returned on its
        /// own. The order follows SelectedDisplays.
        /// </summary>
        public IReadOnlyList<object> GetObjectsToDrag(object draggedObject)
        {
            if (!objectInfoToDisplayLoaded.TryGetValue(draggedObject, out var display))
            {
                return new[] { draggedObject };
            }

            if (!SelectedDisplays.Contains(display))
            {
                ClearBrowserSelection();
                SelectDisplay(display);
                _selectionAnchor = display;
            }

            return SelectedDisplays
                .Select(display => display.DisplayedObject)
                .ToArray();
        }

        /// <summary>
        /// Clears each display's look before emptying the collection, then drops the anchor,
        /// because the anchor may have been one of the cleared items.
        /// </summary>
        private void ClearBrowserSelection()
        {
            foreach (var display in SelectedDisplays)
            {
                display.Deselect();
            }

            SelectedDisplays.Clear();
            _selectionAnchor = null;
        }

        /// <summary>
        /// Selects every display between the anchor and the clicked one by sibling index,
        /// inclusive. With anchor at index 5 and a click at index 2, indexes 2 to 5 are selected.
        /// The anchor is kept, so repeated shift-clicks pivot around the same item.
        /// </summary>
        private void SelectRange(BrowserDisplay display, bool preserveSelection)
        {
            // A missing anchor, or one no longer in the current listing after a repopulate, makes
            // this a plain single selection.
            if (_selectionAnchor == null || !objectInfoToDisplayLoaded.ContainsValue(_selectionAnchor))
            {
                ClearBrowserSelection();
                SelectDisplay(display);
                _selectionAnchor = display;
                return;
            }

            // Sibling order is the on-screen grid order after SortDisplayedObjects, so the range
            // matches what the user sees.
            BrowserDisplay[] orderedDisplays = objectInfoToDisplayLoaded.Values
                .OrderBy(browserDisplay => browserDisplay.transform.GetSiblingIndex())
                .ToArray();

            int anchorIndex = Array.IndexOf(orderedDisplays, _selectionAnchor);
            int displayIndex = Array.IndexOf(orderedDisplays, display);
            if (!preserveSelection)
            {
                // Clearing sets the anchor to null, so it is saved first and put back afterwards.
                BrowserDisplay anchor = _selectionAnchor;
                ClearBrowserSelection();
                _selectionAnchor = anchor;
            }

            int firstIndex = Math.Min(anchorIndex, displayIndex);
            int lastIndex = Math.Max(anchorIndex, displayIndex);
            for (int index = firstIndex; index <= lastIndex; index++)
            {
                SelectDisplay(orderedDisplays[index]);
            }
        }

        /// <summary>
        /// Deselects the display if it was selected, otherwise selects it.
        /// </summary>
        private void ToggleSelection(BrowserDisplay display)
        {
            if (SelectedDisplays.Remove(display))
            {
                display.Deselect();
                return;
            }

            SelectDisplay(display);
        }

        private void SelectDisplay(BrowserDisplay display)
        {
            display.Select();
            SelectedDisplays.TryAdd(display);
        }

        /// <summary>
        /// Draws the box in the parent's local space and hit-tests in screen space. The current
        /// point is clamped to the parent's screen rectangle, so dragging outside the viewport
        /// stops at its edge.
        /// </summary>
        private void UpdateLasso(PointerEventData eventData)
        {
            // Without a RectTransform parent there is no space to draw in, so the lasso is ended
            // at once.
            if (selectionBox.parent is not RectTransform parentRect)
            {
                FinishLasso();
                return;
            }

            Rect viewportRect = GetScreenRect(parentRect, eventData.pressEventCamera);
            Vector2 clampedPoint = new(
                Mathf.Clamp(eventData.position.x, viewportRect.xMin, viewportRect.xMax),
                Mathf.Clamp(eventData.position.y, viewportRect.yMin, viewportRect.yMax));
            // If either point cannot be mapped into the parent's plane, the frame is skipped and
            // the previous box and selection stay.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    parentRect,
                    _lassoStartPosition,
                    eventData.pressEventCamera,
                    out Vector2 startPoint) ||
                !RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    parentRect,
                    clampedPoint,
                    eventData.pressEventCamera,
                    out Vector2 endPoint))
            {
                return;
            }

            // Min and max make the rectangle valid whichever direction the drag goes, for example
            // a start at (50,80) and an end at (10,20) give min (10,20) and max (50,80).
            Vector2 min = Vector2.Min(startPoint, endPoint);
            Vector2 max = Vector2.Max(startPoint, endPoint);
            selectionBox.SetParentSpaceRect(Rect.MinMaxRect(min.x, min.y, max.x, max.y));

            // Screen-space rectangle between the press point and the clamped point, compared
            // against each display's screen bounds.
            Rect selectionRect = Rect.MinMaxRect(
                Mathf.Min(_lassoStartPosition.x, clampedPoint.x),
                Mathf.Min(_lassoStartPosition.y, clampedPoint.y),
                Mathf.Max(_lassoStartPosition.x, clampedPoint.x),
                Mathf.Max(_lassoStartPosition.y, clampedPoint.y));

            foreach (var display in objectInfoToDisplayLoaded.Values)
            {
                if (display.transform is not RectTransform displayRect)
                {
                    continue;
                }

                Rect displayScreenRect = GetScreenRect(displayRect, eventData.pressEventCamera);
                // Each frame recomputes every display, so items leave the selection again when the
                // rectangle shrinks away from them. An additive lasso keeps the press-time
                // selection.
                bool shouldSelect = selectionRect.Overlaps(displayScreenRect, allowInverse: true) ||
                    (_isLassoAdditive && _selectionBeforeLasso.Contains(display));
                SetDisplaySelected(display, shouldSelect);
            }
        }

        /// <summary>
        /// Projects the four world corners to screen space and takes their bounds, so the result
        /// still covers a display that is scaled or rotated.
        /// </summary>
        private Rect GetScreenRect(RectTransform rectTransform, Camera eventCamera)
        {
            rectTransform.GetWorldCorners(_rectCorners);
            Vector2 min = RectTransformUtility.WorldToScreenPoint(eventCamera, _rectCorners[0]);
            Vector2 max = min;

            for (int i = 1; i < _rectCorners.Length; i++)
            {
                Vector2 screenPoint = RectTransformUtility.WorldToScreenPoint(
                    eventCamera,
                    _rectCorners[i]);
                min = Vector2.Min(min, screenPoint);
                max = Vector2.Max(max, screenPoint);
            }

            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        /// <summary>
        /// Changes the selection only when the state would actually change, so repeated lasso
        /// frames do not re-add a display or deselect it twice.
        /// </summary>
        private void SetDisplaySelected(BrowserDisplay display, bool selected)
        {
            if (selected)
            {
                if (!SelectedDisplays.Contains(display))
                {
                    SelectDisplay(display);
                }

                return;
            }

            if (SelectedDisplays.Remove(display))
            {
                display.Deselect();
            }
        }

        /// <summary>
        /// Resets all lasso state and hides the box. The anchor becomes the last selected display
        /// in grid order, or null if nothing is selected.
        /// </summary>
        private void FinishLasso()
        {
            _isLassoPending = false;
            _isLassoDragging = false;
            _selectionBeforeLasso.Clear();
            if (selectionBox != null)
            {
                selectionBox.gameObject.SetActive(false);
            }

            _selectionAnchor = SelectedDisplays
                .OrderBy(display => display.transform.GetSiblingIndex())
                .LastOrDefault();

            RestoreScrollRect();
        }

        /// <summary>
        /// Touches the ScrollRect only if this component disabled it, and then clears that mark, so
        /// later calls do nothing.
        /// </summary>
        private void RestoreScrollRect()
        {
            if (_scrollRect != null && _scrollRectDisabledForLasso)
            {
                _scrollRect.enabled = _scrollRectWasEnabled;
            }

            _scrollRectDisabledForLasso = false;
        }

        /// <summary>
        /// Slider value 0.25 gives 0.5 and a 50 by 55 cell; 1 gives the maximum 2, a 200 by 220
        /// cell.
        /// </summary>
        public void SetIconSize(float percentage)
        {
            if (layoutGroup is not GridLayoutGroup gridLayoutGroup)
            {
                return;
            }

            var displayScale = Mathf.Clamp(percentage * MaxDisplayScale, MinDisplayScale, MaxDisplayScale);
            gridLayoutGroup.cellSize = defaultIconSize * displayScale;
        }

        /// <summary>
        /// Matches the chapter-change event signature. It reloads whatever folder is open.
        /// </summary>
        private void PopulateCurrentPath(object sender, Chapter chapter)
        {
            PopulateBrowser(_currentPath);
        }

        /// <summary>
        /// Resets selection and search, and returns every display to the pool right away. It then
        /// loads the folder asynchronously, canceling any earlier load. Calls made during a purge
        /// do nothing.
        /// </summary>
        public void PopulateBrowser(string path)
        {
            if (PurgeCacheUtils.IsPurgeInProgress)
            {
                return;
            }

            // Forces exactly one trailing separator: "x/Sparks" and "x/Sparks//" both become
            // "x/Sparks/".
            path = path.NormalizePath().TrimEnd(Path.AltDirectorySeparatorChar) + Path.AltDirectorySeparatorChar;
            // Captured now, so that a purge that starts while loading makes the coroutine exit
            // instead of logging.
            int generation = PurgeCacheUtils.PurgeGeneration;

            ClearBrowserSelection();
            searchBar.SetTextWithoutNotify(string.Empty);
            _activeSearchExpression = string.Empty;
            _currentPath = path;
            DrainAllPools();

            Lifecycle.StartCoroutine(PopulateBrowserCoroutine());

            IEnumerator PopulateBrowserCoroutine()
            {
                // An earlier load or search may still be running; canceling its token lets it stop
                // at its next check.
                if (_populateTask != null)
                {
                    _cancellationTokenSource.Cancel();
                    _cancellationTokenSource = new CancellationTokenSource();
                }

                // Ensure the directories the AssetWatchers are monitoring always exist when this is opened
                if (!Directory.Exists(path))
                {
                    // CustomPath is created along with the folder, because the watchers and
                    // SyncWatchdog expect both to exist.
                    Directory.CreateDirectory(path);
                    Directory.CreateDirectory(CustomPath);
                }

                var populateTask = LoadDataFromDisk(path, _cancellationTokenSource.Token);
                _populateTask = populateTask;
                TrackPopulationTask(populateTask);

                // Polls once per frame, so the task runs without blocking the main thread.
                while (!populateTask.IsCompleted)
                {
                    yield return null;
                }

                // A purge, or a newer load that canceled this one, ends the coroutine without
                // logging.
                if (generation != PurgeCacheUtils.PurgeGeneration || populateTask.IsCanceled)
                {
                    yield break;
                }

                if (populateTask.IsFaulted)
                {
                    Debug.LogError($"[Browser Search] An error occurred while searching: {populateTask.Exception}");
                }
            }
        }

        public void RefreshBrowser()
        {
            PopulateBrowser(_currentPath);
        }

        /// <summary>
        /// Reloads the listing only when the given normalized directory equals the open folder,
        /// ignoring case.
        /// </summary>
        private void RefreshIfCurrentDirectory(string assetDirectory)
        {
            if (string.IsNullOrWhiteSpace(_currentPath))
            {
                return;
            }

            var currentDirectory = NormalizeBrowserPath(_currentPath);
            if (!string.Equals(currentDirectory, assetDirectory, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            RefreshBrowser();
        }

        /// <summary>
        /// Handles FileCreated. The payload must be a non-blank file path, and its parent directory
        /// is normalized the same way as _currentPath before the comparison.
        /// </summary>
        private void RefreshIfAssetInCurrentDirectory(object payload)
        {
            if (payload is not string filePath || string.IsNullOrWhiteSpace(filePath))
            {
                return;
            }

            var directory = Path.GetDirectoryName(filePath);
            if (string.IsNullOrWhiteSpace(directory))
            {
                return;
            }

            RefreshIfCurrentDirectory(NormalizeBrowserPath(directory));
        }

        /// <summary>
        /// Produces the same form as PopulateBrowser: a full path, normalized, with exactly one
        /// trailing separator.
        /// </summary>
        private static string NormalizeBrowserPath(string path)
        {
            return Path.GetFullPath(path)
                .NormalizePath()
                .TrimEnd(Path.AltDirectorySeparatorChar) + Path.AltDirectorySeparatorChar;
        }

        /// <summary>
        /// An empty string leaves search mode and reloads the current folder, which also clears
        /// _activeSearchExpression. Any other text runs a search in the current folder and all its
        /// subfolders.
        /// </summary>
        public void SearchBrowser(string searchExpression)
        {
            if (PurgeCacheUtils.IsPurgeInProgress)
            {
                return;
            }

            if (searchExpression == string.Empty)
            {
                PopulateBrowser(_currentPath);
                return;
            }

            _activeSearchExpression = searchExpression;
            int generation = PurgeCacheUtils.PurgeGeneration;

            Lifecycle.StartCoroutine(SearchBrowserCoroutine());

            IEnumerator SearchBrowserCoroutine()
            {
                if (_populateTask != null)
                {
                    _cancellationTokenSource.Cancel();
                    _cancellationTokenSource = new CancellationTokenSource();
                }

                var searchTask = SearchBrowserAsync(searchExpression, _cancellationTokenSource.Token);
                _populateTask = searchTask;
                TrackPopulationTask(searchTask);

                while (!searchTask.IsCompleted)
                {
                    yield return null;
                }

                if (generation != PurgeCacheUtils.PurgeGeneration || searchTask.IsCanceled)
                {
                    yield break;
                }

                if (searchTask.IsFaulted)
                {
                    Debug.LogError($"[Browser Search] An error occurred while searching: {searchTask.Exception}");
                }
            }
        }

        /// <summary>
        /// Shows folders whose names contain the text, searched recursively, and files from the
        /// index whose search text contains it. Canceling sorts whatever has already been added
        /// before throwing, so a partial result is still ordered.
        /// </summary>
        public async Task SearchBrowserAsync(string searchExpression, CancellationToken token)
        {
            if (token.IsCancellationRequested)
            {
                SortDisplayedObjects();
                token.ThrowIfCancellationRequested();
            }

            ClearBrowserSelection();
            DrainAllPools();

            // Loads the index from disk on demand if it was never loaded but the file exists.
            if (AssetIndex == null && File.Exists(Constants.FileLocations.AssetIndex))
            {
                await UpdateAssetIndexAsync();
            }

            if (AssetIndex == null)
            {
                Debug.LogError("Asset Index is null. Please update the spark index before proceeding.");
                return;
            }
            
            // Folder matches come straight from the disk, not from the index, and include every
            // depth below the current folder.
            var folders = Directory.EnumerateDirectories(_currentPath, "*", new EnumerationOptions()
            {
                MatchCasing = MatchCasing.CaseInsensitive,
                RecurseSubdirectories = true,
            }).Where(dir => Path.GetFileName(dir)?.Contains(searchExpression, StringComparison.CurrentCultureIgnoreCase) is true);
            
            var folderInfos = folders.Select(x => new FolderInfo() { Name = Path.GetFileName(x), Path = x }).ToList();
            
            foreach (var folder in folderInfos)
            {
                if (token.IsCancellationRequested)
                {
                    SortDisplayedObjects();
                    token.ThrowIfCancellationRequested();
                }

                AssignDisplayToObject(folder);
            }
            
            // Filter specific files for faster loading
            var filteredItems = AssetIndex.Where(x => x.Key.Contains(_currentPath) && MatchesSearchPattern(x.Key) && x.Value.Contains(searchExpression, StringComparison.CurrentCultureIgnoreCase)).ToArray();
            var filesLoaded = 0;
            var skippedFiles = new List<string>();
            foreach (var file in filteredItems)
            {
                // Index entries whose file has been removed are passed over without loading a
                // preview.
                if (!File.Exists(file.Key)) continue;
                var preview = await AssetLoader.LoadPreview(new Spark.BundledAssetInfo(Path.GetFileName(file.Key), file.Key, "File"));

                if (token.IsCancellationRequested)
                {
                    SortDisplayedObjects();
                    token.ThrowIfCancellationRequested();
                }

                // A file with no preview is recorded for PreviewsSkipped but still counted, so the
                // final sort still runs when the last file fails.
                if (preview == null)
                {
                    skippedFiles.Add(file.Key);
                    filesLoaded++;
                    if (filesLoaded == filteredItems.Length)
                    {
                        SortDisplayedObjects();
                    }
                    continue;
                }

                // Files outside the user's own folder are marked locked.
                preview.IsLocked = !preview.FilePath.Contains(CustomPath);
                // Marks the result so ConfigureSearchResult can show the folder it lives in.
                AssignDisplayToObject(preview, true);

                filesLoaded++;
                if (filesLoaded == filteredItems.Length)
                {
                    SortDisplayedObjects();
                }
            }

            NotifyPreviewsSkipped(skippedFiles);
        }

        /// <summary>
        /// Skips the event when nothing was skipped, so listeners hear only about real failures.
        /// </summary>
        private static void NotifyPreviewsSkipped(List<string> skippedFiles)
        {
            if (skippedFiles.Count == 0)
            {
                return;
            }

            PreviewsSkipped?.Invoke(skippedFiles);
        }

        /// <summary>
        /// Prunes finished tasks before adding, which keeps the set no bigger than the loads still
        /// running.
        /// </summary>
        private void TrackPopulationTask(Task task)
        {
            _populationTasks.RemoveWhere(activeTask => activeTask.IsCompleted);
            _populationTasks.Add(task);
        }

        /// <summary>
        /// Takes effect on the next load or search. The current listing is not refreshed.
        /// </summary>
        public void SetSearchPattern(string pattern)
        {
            searchPattern = pattern;
        }

        /// <summary>
        /// Compares the path, with its trailing separator removed, against the seven fixed asset
        /// roots. At a root the listing shows no parent entry.
        /// </summary>
        private bool IsPathARoot(string path)
        {
            path = path.NormalizePath().TrimEnd(Path.AltDirectorySeparatorChar);
            return path.Equals(Constants.FileLocations.Book.NormalizePath()) ||
                   path.Equals(Constants.FileLocations.Chapter.NormalizePath()) ||
                   path.Equals(Constants.FileLocations.Map.NormalizePath()) ||
                   path.Equals(Constants.FileLocations.Player.NormalizePath()) ||
                   path.Equals(Constants.FileLocations.Spark.NormalizePath()) ||
                   path.Equals(Constants.FileLocations.Presets.NormalizePath()) ||
                   path.Equals(Constants.FileLocations.Supplemental.NormalizePath());
        }

        /// <summary>
        /// Lists the parent entry (unless at a root), then the subfolders, then one preview per
        /// matching file in this folder only. The grid is sorted once the last file has been
        /// counted.
        /// </summary>
        private async Task LoadDataFromDisk(string path, CancellationToken token)
        {
            if (token.IsCancellationRequested)
            {
                token.ThrowIfCancellationRequested();
            }

            if (breadcrumbTrail != null)
            {
                breadcrumbTrail.SetBreadcrumbTrail(path);
            }

            DirectoryInfo currentDirectory = new DirectoryInfo(path);

            if (addFolderButton != null)
            {
                // Adding and linking folders are allowed only inside the user's own folder and
                // only when the running version is Stable.
                addFolderButton.interactable = currentDirectory.FullName.NormalizePath().Contains(CustomPath.NormalizePath()) && StateData.Instance.CurrentVersion == Constants.SystemVersion.Stable;
            }

            if (linkFolderButton != null)
            {
                linkFolderButton.interactable = currentDirectory.FullName.NormalizePath().Contains(CustomPath.NormalizePath()) && StateData.Instance.CurrentVersion == Constants.SystemVersion.Stable;
            }

            // Get all the directories and display as FolderItems
            var folders = new List<DirectoryInfo>();
            // The parent folder is added first, so it becomes the up entry.
            if (!IsPathARoot(path))
            {
                var parentDirectory = currentDirectory.Parent;
                if (parentDirectory != null)
                {
                    folders.Add(parentDirectory);
                }
            }
            folders.AddRange(currentDirectory.GetDirectories());
            
            // The projection is lazy and runs during the loop below. IsTraversalUp marks the
            // parent entry; IsLocked marks folders outside CustomPath; IsDeletable is false only
            // for CustomPath itself.
            var folderInfos = folders.Select(folder => new FolderInfo()
            {
                Name = folder.Name,
                Path = folder.FullName,
                IsTraversalUp = currentDirectory.Parent == null || folder.FullName.NormalizePath() == currentDirectory.Parent.FullName.NormalizePath(),
                IsLocked = !folder.FullName.NormalizePath().Contains(CustomPath.NormalizePath()),
                IsDeletable = folder.FullName.NormalizePath() != (CustomPath.NormalizePath()),
                IsSymbolicLink = SyncWatchdog.IsSyncLink(folder.FullName)
            });
            
            foreach (var folder in folderInfos)
            {
                if (token.IsCancellationRequested)
                {
                    token.ThrowIfCancellationRequested();
                }

                AssignDisplayToObject(folder);
            }
            
            // Load the files and associated images (not all the actual data to make it fast)
            
            var files = GetFiles(path);
            var filesLoaded = 0;
            var skippedFiles = new List<string>();
            foreach (var file in files)
            {
                if (token.IsCancellationRequested)
                {
                    token.ThrowIfCancellationRequested();
                }

                // Previews are loaded one at a time, in order, with only the preview data read for
                // each file.
                var preview = await AssetLoader.LoadPreview(new Spark.BundledAssetInfo(Path.GetFileName(file), file, "File"));

                // Checked again after the await, because a new load may have started while this
                // preview was loading.
                if (token.IsCancellationRequested)
                {
                    token.ThrowIfCancellationRequested();
                }

                if (preview == null)
                {
                    skippedFiles.Add(file);
                    filesLoaded++;
                    // With three files, the sort runs when the third is counted, whether it loaded
                    // or was skipped.
                    if (filesLoaded == files.Length)
                    {
                        SortDisplayedObjects();
                    }
                    continue;
                }

                preview.IsLocked = !preview.FilePath.Contains(CustomPath);
                AssignDisplayToObject(preview);

                filesLoaded++;
                if (filesLoaded == files.Length)
                {
                    SortDisplayedObjects();
                }
            }

            NotifyPreviewsSkipped(skippedFiles);
        }

        /// <summary>
        /// Folders take the first positions in dictionary order. Previews follow, ordered by
        /// display name. Other non-folder objects keep the position they got when they were added.
        /// </summary>
        protected virtual void SortDisplayedObjects()
        {
            var siblingIndex = 0;
            foreach (var folder in folderInfoToDisplayLoaded.Values)
            {
                folder.transform.SetSiblingIndex(siblingIndex);
                siblingIndex++;
            }
            var sortedPreviews = objectInfoToDisplayLoaded.Keys.OfType<Preview>().OrderBy(x => DisplayNameUtility.GetDisplayName(x.Metadata.Type, x.Metadata.Name)).ToArray();
            for (var i = 0; i < sortedPreviews.Length; i++)
            {
                objectInfoToDisplayLoaded[sortedPreviews[i]].transform.SetSiblingIndex(siblingIndex);
                siblingIndex++;
            }
        }

        /// <summary>
        /// Takes a pooled display, wires its context-menu and select actions, and registers it in
        /// the folder or object map. The display is placed last, so it keeps load order until the
        /// sort runs. Null objects are ignored.
        /// </summary>
        private void AssignDisplayToObject(object displayedObject, bool isSearchResult = false)
        {
            if (displayedObject == null)
            {
                return;
            }

            GameObject display = BrowserDisplayPool.Get();
            BrowserDisplay browserDisplay = display.GetComponent<BrowserDisplay>();
            Action<object> onSelectAction = null;
            // After a context-menu action, the search is rerun if one is active, otherwise the
            // folder is reloaded. The Unity null check skips this when the browser has been
            // destroyed.
            Action onContextMenuAction = () =>
            {
                if (this == null)
                {
                    return;
                }

                if (!string.IsNullOrEmpty(_activeSearchExpression))
                {
                    searchBar.SetTextWithoutNotify(_activeSearchExpression);
                    SearchBrowser(_activeSearchExpression);
                    return;
                }

                PopulateBrowser(_currentPath);
            };

            // Config an action depending on whether the selected object is a folder or a file
            switch (displayedObject)
            {
                case FolderInfo folder:
                    // A null argument reloads the current folder; any other argument opens the
                    // folder this display stands for.
                    onSelectAction = (f) =>
                    {
                        if (f == null)
                        {
                            PopulateBrowser(_currentPath);
                            return;
                        }
                        else
                        {

                            PopulateBrowser(folder.Path);
                            return;
                        }
                    };
                    folderInfoToDisplayLoaded[folder] = browserDisplay;
                    break;
                default:
                    // Non-folder items raise the static ItemSelected, which every browser's
                    // OnItemSelected receives and filters.
                    onSelectAction = (s) =>
                    {
                        ItemSelected?.Invoke(displayedObject);
                    };
                    objectInfoToDisplayLoaded[displayedObject] = browserDisplay;
                    break;
            }

            browserDisplay.Setup(displayedObject, onContextMenuAction, onSelectAction);
            ConfigureSearchResult(browserDisplay, displayedObject, isSearchResult);
            display.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Only Spark-kind search results inside the browser root get a folder label and a jump
        /// action. All others get nulls, which also clears any label left on a reused pooled
        /// display.
        /// </summary>
        private void ConfigureSearchResult(BrowserDisplay display, object displayedObject, bool isSearchResult)
        {
            if (!isSearchResult || displayedObject is not Preview preview ||
                !Constants.FileExtensions.HasAny(preview.FilePath, Constants.FileExtensions.FileExtensionKind.Spark))
            {
                display.ConfigureSearchResult(null, null);
                return;
            }

            // If the root is persistentDataPath/Assets, a file in Sparks/My Sparks gets the label
            // "Sparks/My Sparks", and its action opens that folder.
            string folderPath = Path.GetDirectoryName(preview.FilePath);
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                display.ConfigureSearchResult(null, null);
                return;
            }

            string relativeFolder = folderPath.NormalizePath();
            string rootPrefix = _browserRootPath.TrimEnd(Path.AltDirectorySeparatorChar) +
                Path.AltDirectorySeparatorChar;
            // The prefix test ignores case and requires the separator, so a sibling folder that
            // only shares the root's name as a prefix is not treated as inside it.
            if (!relativeFolder.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
            {
                display.ConfigureSearchResult(null, null);
                return;
            }

            relativeFolder = relativeFolder.Remove(0, rootPrefix.Length);
            display.ConfigureSearchResult(
                relativeFolder,
                () => PopulateBrowser(folderPath));
        }

        /// <summary>
        /// A recognized file-kind key expands to all of that kind's patterns; any other value is
        /// used as a single glob.
        /// </summary>
        private string[] GetSearchPatterns()
        {
            if (!Constants.FileExtensions.TryGetKind(searchPattern, out var fileKind))
            {
                return new[] { searchPattern };
            }

            return Constants.FileExtensions.SearchPatterns(fileKind).ToArray();
        }
        
        /// <summary>
        /// Looks in the given folder only, not subfolders. Overlapping patterns could return a file
        /// twice, so duplicates are removed, ignoring case.
        /// </summary>
        private string[] GetFiles(string path)
        {
            return GetSearchPatterns()
                .SelectMany(pattern => Directory.GetFiles(path, pattern))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// A recognized kind is checked by extension. Otherwise each glob is turned into a regex
        /// over the whole path, so "*.abc" becomes ^.*\.abc$ and matches case-insensitively.
        /// </summary>
        private bool MatchesSearchPattern(string path)
        {
            if (Constants.FileExtensions.TryGetKind(searchPattern, out var fileKind))
            {
                return Constants.FileExtensions.HasAny(path, fileKind);
            }

            return GetSearchPatterns().Any(pattern =>
                Regex.IsMatch(path, "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase));
        }

        /// <summary>
        /// Picks the first free name in the current folder: "New Folder", then "New Folder 2", "New
        /// Folder 3", and so on. The counter starts at 1 and is raised before use, so no "New
        /// Folder 1" is created.
        /// </summary>
        public void AddFolder()
        {
            var folderName = "New Folder";
            var pathToSet = folderName;
            var affix = 1;
            while (Directory.Exists(Path.Combine(_currentPath, pathToSet)))
            {
                affix++;
                pathToSet = $"{folderName} {affix}";
            }

            Directory.CreateDirectory(Path.Combine(_currentPath, pathToSet));
            PopulateBrowser(_currentPath);
        }

        /// <summary>
        /// Lets the user pick folders starting from Documents and links each one into the current
        /// folder through SyncWatchdog. A canceled dialog or any empty path links nothing.
        /// </summary>
        public void LinkFolder()
        {
            var paths = FileBrowser.OpenFolders(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Link to...");
            SelectPath(paths);

            void SelectPath(string[] pathsChosen)
            {
                if (pathsChosen == null || pathsChosen.Length == 0)
                {
                    return;
                }

                if (pathsChosen.Any(string.IsNullOrEmpty))
                {
                    return;
                }

                foreach (var path in pathsChosen)
                {
                    // The listing is reloaded after each link, so each new link shows up as it is
                    // added.
                    _syncWatchdog.AddPath(_currentPath, path);
                    PopulateBrowser(_currentPath);
                }
            }
        }

        /// <summary>
        /// Runs one command through bash -c and returns its standard output and error text after
        /// the process exits.
        /// </summary>
        private static void RunCommandWithBash(string command, out string output, out string errorMessage)
        {
            
            var processInfo = new ProcessStartInfo
            {
                FileName = "/bin/bash",
                Arguments = $"-c \"{command}\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = Process.Start(processInfo);
            process.WaitForExit();
            output = process.StandardOutput.ReadToEnd();
            errorMessage = process.StandardError.ReadToEnd();
        }

        /// <summary>
        /// Returns every display to the pool. With clearData false the keys stay in the maps with
        /// null values instead of being removed.
        /// </summary>
        private void DrainAllPools(bool clearData = true)
        {
            DrainPool(ref folderInfoToDisplayLoaded);
            DrainPool(ref objectInfoToDisplayLoaded);
            if (!clearData)
            {
                return;
            }
            folderInfoToDisplayLoaded.Clear();
            objectInfoToDisplayLoaded.Clear();
        }
        
        /// <summary>
        /// Works over a copy of the keys because the loop writes to the dictionary. Entries already
        /// null are skipped, so running it twice never releases a display twice.
        /// </summary>
        private void DrainPool<T, V>(ref Dictionary<T, V> dict) where V : Component
        {
            var keys = dict.Keys.ToList(); // Ensure you create a list from the keys
            foreach (var t in keys)
            {
                if (dict[t] == null)
                {
                    continue;
                }

                BrowserDisplayPool.Release(dict[t].gameObject);
                dict[t] = null;
            }
        }

        /// <summary>
        /// An index file on disk is loaded, or rebuilt if its version is stale, while the search
        /// bar is disabled. With no index file, a full build starts.
        /// </summary>
        private void SetupAssetIndex()
        {
            if (PurgeCacheUtils.IsPurgeInProgress)
            {
                return;
            }

            if (File.Exists(Constants.FileLocations.AssetIndex))
            {
                SetSearchBarMessageAndInteractivity(false, "Updating index...");
                // Runs on this component, so Unity stops the coroutine, and the search bar update
                // it would make, if this object is disabled or destroyed.
                StartCoroutine(UpdateAssetIndex((success) =>
                {
                    if (!success)
                    {
                        searchBar.SetTextWithoutNotify("Indexing failed. Please update the index.");
                        return;
                    }
                    SetSearchBarMessageAndInteractivity(true);
                }));
            }
            else
            {
                BuildIndex();
            }
        }
        
        /// <summary>
        /// Polls the load each frame and reports success or failure. A purge that starts meanwhile,
        /// or a canceled load, ends it without calling back.
        /// </summary>
        private IEnumerator UpdateAssetIndex(Action<bool> onComplete = null)
        {
            var generation = PurgeCacheUtils.PurgeGeneration;
            var update = UpdateAssetIndexAsync();
            _assetIndexLoadTask = update;

            while (!update.IsCompleted)
            {
                yield return null;
            }

            if (generation != PurgeCacheUtils.PurgeGeneration || update.IsCanceled)
            {
                yield break;
            }

            if (update.IsFaulted)
            {
                LogUtility.LogException(update.Exception);
                onComplete?.Invoke(false);
                yield break;
            }

            onComplete?.Invoke(true);
        }

        /// <summary>
        /// A missing or mismatched version file triggers a full rebuild; otherwise the JSON
        /// replaces AssetIndex. The operation count stays raised until either path finishes.
        /// </summary>
        private async Task UpdateAssetIndexAsync()
        {
            Interlocked.Increment(ref _assetIndexOperationCount);
            try
            {
                if (!await IsAssetIndexCurrentAsync())
                {
                    await CreateIndex();
                    return;
                }

                AssetIndex = JsonConvert.DeserializeObject<Dictionary<string, string>>(
                    await File.ReadAllTextAsync(Constants.FileLocations.AssetIndex));
            }
            finally
            {
                Interlocked.Decrement(ref _assetIndexOperationCount);
            }
        }

        /// <summary>
        /// Returns false when the version file is missing, and true only for an exact match with
        /// ASSET_INDEX_VERSION.
        /// </summary>
        private static async Task<bool> IsAssetIndexCurrentAsync()
        {
            var versionPath = Constants.FileLocations.AssetIndex + ".version";
            if (!File.Exists(versionPath))
            {
                return false;
            }

            return await File.ReadAllTextAsync(versionPath) == ASSET_INDEX_VERSION;
        }

        /// <summary>
        /// Ignored during a purge or while another build is still running. The callback checks the
        /// generation again, so a purge that starts mid-build leaves the search bar alone.
        /// </summary>
        private void BuildIndex()
        {
            if (PurgeCacheUtils.IsPurgeInProgress ||
                (_buildAssetIndexTask is not null && !_buildAssetIndexTask.IsCompleted))
            {
                return;
            }

            SetSearchBarMessageAndInteractivity(false, "Building index...");
            var generation = PurgeCacheUtils.PurgeGeneration;

            Lifecycle.StartCoroutine(BuildIndexCoroutine(generation, (success) =>
            {
                if (generation != PurgeCacheUtils.PurgeGeneration)
                {
                    return;
                }

                if (!success)
                {
                    searchBar.SetTextWithoutNotify("Indexing failed. Please update the index.");
                    return;
                }

                SetSearchBarMessageAndInteractivity(true);
            }));
        }

        /// <summary>
        /// Static, so it runs even if the browser that started it goes away. A result of 0 files
        /// still counts as success, so the search bar is unlocked.
        /// </summary>
        private static IEnumerator BuildIndexCoroutine(int generation, Action<bool> onComplete = null)
        {
            var task = CreateIndex();
            _buildAssetIndexTask = task;

            while (!task.IsCompleted)
            {
                yield return null;
            }

            if (generation != PurgeCacheUtils.PurgeGeneration || task.IsCanceled)
            {
                yield break;
            }

            if (task.IsFaulted)
            {
                Debug.LogException(task.Exception);
                onComplete?.Invoke(false);
                yield break;
            }

            // An empty library still completes the index, so the search bar does not stay locked.
            if (task.Result == 0)
            {
                Debug.LogWarning("No indexable files found.");
                onComplete?.Invoke(true);
                yield break;
            }

            Debug.Log($"Found and indexed {task.Result} items.");
            onComplete?.Invoke(true);
        }
            
        /// <summary>
        /// Replaces AssetIndex with an empty dictionary first, then indexes every Spark and Map
        /// file under their roots, searching recursively. The returned count is the number of files
        /// found, including those whose preview failed.
        /// </summary>
        private static async Task<int> CreateIndex()
        {
            Interlocked.Increment(ref _assetIndexOperationCount);
            try
            {
                AssetIndex = new Dictionary<string, string>();
                var images = EnumerateAssetFiles(
                    Constants.FileLocations.Spark,
                    Constants.FileExtensions.FileExtensionKind.Spark
                ).Concat(EnumerateAssetFiles(
                        Constants.FileLocations.Map,
                        Constants.FileExtensions.FileExtensionKind.Map
                    ))
                    .AsParallel().Select(x => x.NormalizePath());

                return await UpdateAssetIndexWithSpecificAssets(images.ToArray());
            }
            finally
            {
                Interlocked.Decrement(ref _assetIndexOperationCount);
            }
        }

        /// <summary>
        /// Merges all of the kind's patterns into one list with duplicates removed, ignoring case,
        /// because one file can match more than one pattern.
        /// </summary>
        private static IEnumerable<string> EnumerateAssetFiles(string path, Constants.FileExtensions.FileExtensionKind kind)
        {
            return Constants.FileExtensions.SearchPatterns(kind)
                .SelectMany(pattern => Directory.EnumerateFiles(
                    path,
                    pattern,
                    new EnumerationOptions { RecurseSubdirectories = true }))
                .Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Loads previews one at a time and stores each file's search terms, then saves the whole
        /// index. An empty list returns 0 without saving. Files with no preview are left out of the
        /// index but still counted in the result.
        /// </summary>
        private static async Task<int> UpdateAssetIndexWithSpecificAssets(params string[] assetPaths)
        {
            Interlocked.Increment(ref _assetIndexOperationCount);
            try
            {
                var files = assetPaths.Select(path => path.NormalizePath()).ToList();
                LogUtility.Log($"Updating asset index with {files.Count} files.");
                if (files.ToList().Count == 0)
                {
                    return 0;
                }

                foreach (var file in files)
                {
                    var preview = await AssetLoader.LoadPreview(new Spark.BundledAssetInfo(Path.GetFileName(file), file, "Asset"));
                    if (preview == null)
                    {
                        continue;
                    }
                    AssetIndex[file] = GetAssetIndexSearchTerms(preview);
                }

                await SaveAssetIndexAsync();

                LogUtility.Log($"Updated asset index with {files.Count} files successfully.");
                return files.Count();
            }
            finally
            {
                Interlocked.Decrement(ref _assetIndexOperationCount);
            }
        }

        /// <summary>
        /// If the display name is "Fire Ball" and the technical name is "fire_ball", the result is
        /// "Fire Ball\nfire_ball", so a search for either name matches. An empty display name, or
        /// one equal to the technical name, gives the technical name alone.
        /// </summary>
        private static string GetAssetIndexSearchTerms(Preview preview)
        {
            string technicalName = preview.Metadata.Name;
            string displayName = DisplayNameUtility.GetDisplayName(preview.Metadata.Type, technicalName);
            if (string.IsNullOrEmpty(displayName) ||
                string.Equals(displayName, technicalName, StringComparison.Ordinal))
            {
                return technicalName;
            }

            return displayName + "\n" + technicalName;
        }

        /// <summary>
        /// Re-keys the moved item, or everything below a moved folder, under the new path. Moving
        /// "a/b" to "c/d" turns "a/b/x.y" into "c/d/x.y". Passing a preview refreshes the
        /// destination's search text. This does not save; SaveAssetIndexAfterMove does.
        /// </summary>
        internal static void UpdateAssetIndexAfterMove(string previousPath, string destination, Preview preview = null)
        {
            if (AssetIndex == null)
            {
                return;
            }

            previousPath = previousPath.NormalizePath().TrimEnd(Path.AltDirectorySeparatorChar);
            destination = destination.NormalizePath().TrimEnd(Path.AltDirectorySeparatorChar);
            // The separator in the prefix keeps "a/bc/x" from matching when the moved path is
            // "a/b".
            string folderPrefix = $"{previousPath}{Path.AltDirectorySeparatorChar}";

            foreach (var entry in AssetIndex
                .Where(entry => string.Equals(entry.Key.NormalizePath(), previousPath, StringComparison.OrdinalIgnoreCase) ||
                    entry.Key.NormalizePath().StartsWith(folderPrefix, StringComparison.OrdinalIgnoreCase))
                .ToArray())
            {
                // Everything after the old path, including its leading separator, is appended to
                // the destination.
                string remainder = entry.Key.NormalizePath()[previousPath.Length..];
                AssetIndex.Remove(entry.Key);
                AssetIndex[destination + remainder] = entry.Value;
            }

            if (preview != null)
            {
                AssetIndex[destination] = GetAssetIndexSearchTerms(preview);
            }
        }

        /// <summary>
        /// Stored so that a purge can wait for this save.
        /// </summary>
        internal static Task SaveAssetIndexAfterMove()
        {
            _moveAssetIndexSaveTask = SaveMovedAssetIndexAsync();
            return _moveAssetIndexSaveTask;
        }

        /// <summary>
        /// Save errors are logged here, so a caller that awaits the move save does not see an
        /// exception.
        /// </summary>
        private static async Task SaveMovedAssetIndexAsync()
        {
            try
            {
                await SaveAssetIndexAsync();
            }
            catch (Exception ex)
            {
                LogUtility.LogException(ex);
            }
        }

        /// <summary>
        /// The gate is held across both writes, so the index file and its version file are written
        /// together and not interleaved with another save.
        /// </summary>
        private static async Task SaveAssetIndexAsync()
        {
            Interlocked.Increment(ref _assetIndexOperationCount);
            try
            {
                await _assetIndexSaveGate.WaitAsync();
                try
                {
                    await File.WriteAllTextAsync(
                        Constants.FileLocations.AssetIndex,
                        JsonConvert.SerializeObject(AssetIndex, Formatting.Indented));
                    await File.WriteAllTextAsync(
                        Constants.FileLocations.AssetIndex + ".version",
                        ASSET_INDEX_VERSION);
                }
                finally
                {
                    _assetIndexSaveGate.Release();
                }
            }
            finally
            {
                Interlocked.Decrement(ref _assetIndexOperationCount);
            }
        }

        /// <summary>
        /// Cancels loading, stops the watchers, and waits for every tracked task. Cancellations are
        /// ignored and other errors are logged, so one failed task does not stop the purge.
        /// </summary>
        private async Task OnPurgeStarting()
        {
            _hasRebuiltIndexAfterPurge = false;

            _cancellationTokenSource.Cancel();
            SuspendAssetWatching();
            await Task.WhenAll(_populationTasks
                .Select(AwaitTaskCompletion)
                .Append(AwaitTaskCompletion(updateAssetIndexTask))
                .Append(AwaitTaskCompletion(_assetIndexLoadTask))
                .Append(AwaitTaskCompletion(_moveAssetIndexSaveTask))
                .Append(AwaitTaskCompletion(_buildAssetIndexTask)));
            _populationTasks.RemoveWhere(task => task.IsCompleted);
        }

        /// <summary>
        /// The flag is static and is combined with |=, so once one instance has rebuilt the index,
        /// other instances resume watching without rebuilding it again.
        /// </summary>
        private void OnPurgeCompleted()
        {
            _hasRebuiltIndexAfterPurge |=
                ResumeAssetWatchingAfterReset(!_hasRebuiltIndexAfterPurge);
        }

        /// <summary>
        /// Null tasks finish at once. Cancellation is expected during a purge, so it is not logged.
        /// </summary>
        private static async Task AwaitTaskCompletion(Task task)
        {
            if (task is null)
            {
                return;
            }

            try
            {
                await task;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                LogUtility.LogException(ex);
            }
        }

        /// <summary>
        /// Disposes the watchers and SyncWatchdog and drops any queued changes, so events from
        /// before a purge are never applied afterwards.
        /// </summary>
        private void SuspendAssetWatching()
        {
            foreach (var watcher in _watchers)
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }
            _watchers.Clear();

            _syncWatchdog?.Dispose();
            _syncWatchdog = null;

            lock (_assetIndexUpdateList)
            {
                _assetIndexUpdateList.Clear();
            }
        }

        /// <summary>
        /// Returns false and does nothing before Start or after OnDestroy. Otherwise it recreates
        /// the folders, SyncWatchdog and watchers, reopens the import folder, and, if asked, clears
        /// and reloads the index.
        /// </summary>
        private bool ResumeAssetWatchingAfterReset(bool rebuildIndex)
        {
            if (!_isStarted)
            {
                return false;
            }

            var browserImportLocation = Path.Combine(
                Path.Combine(Application.persistentDataPath, additionalRoot),
                additionalPath);
            Directory.CreateDirectory(browserImportLocation);
            Directory.CreateDirectory(CustomPath);

            _syncWatchdog = new SyncWatchdog(browserImportLocation);
            CreateAssetWatchers(browserImportLocation);
            PopulateBrowser(browserImportLocation);

            if (!rebuildIndex)
            {
                return true;
            }

            AssetIndex = null;
            SetupAssetIndex();
            return true;
        }

        /// <summary>
        /// A fileType that is not a recognized kind becomes a single filter, with "*" added in
        /// front if it is missing: "abc" becomes "*abc". Each watcher covers subfolders and reports
        /// only created and deleted files.
        /// </summary>
        private void CreateAssetWatchers(string initialPath)
        {
            foreach (var fileType in importableFileTypes)
            {
                var searchPatterns = Constants.FileExtensions.TryGetKind(fileType, out var fileKind)
                    ? Constants.FileExtensions.SearchPatterns(fileKind)
                    : new[] { fileType.StartsWith("*") ? fileType : $"*{fileType}" };

                foreach (var searchPattern in searchPatterns)
                {
                    var fileWatcher = new FileSystemWatcher(initialPath, searchPattern);

                    fileWatcher.IncludeSubdirectories = true;

                    fileWatcher.Created += UpdateAssetIndexChange;
                    fileWatcher.Deleted += UpdateAssetIndexChange;
                    fileWatcher.Error += delegate(object sender, ErrorEventArgs args) { LogUtility.LogException(args.GetException()); };

                    fileWatcher.EnableRaisingEvents = true;

                    _watchers.Add(fileWatcher);
                }
            }
        }

        /// <summary>
        /// Runs on a watcher thread, so it only appends the normalized path under the lock. Update
        /// does the real work.
        /// </summary>
        private void UpdateAssetIndexChange(object sender, FileSystemEventArgs e)
        {
            lock (_assetIndexUpdateList)
            {
                if (_assetIndexUpdateList.TryGetValue(e.ChangeType, out var files))
                {
                    files.Add(e.FullPath.NormalizePath());
                }
                else
                {
                    _assetIndexUpdateList[e.ChangeType] = new List<string>()
                    {
                        e.FullPath.NormalizePath()
                    };
                }
            }
        }

        /// <summary>
        /// Applies queued file changes once per frame. While a purge, a chapter load, or an earlier
        /// update is in progress, the queue is kept for a later frame.
        /// </summary>
        private void Update()
        {
            if (PurgeCacheUtils.IsPurgeInProgress)
            {
                return;
            }

            lock (_assetIndexUpdateList)
            {
                if (_assetIndexUpdateList.Count == 0 || AssetCache.Instance.IsLoadingChapter)
                {
                    return;
                }

                if (updateAssetIndexTask != null && !updateAssetIndexTask.IsCompleted)
                {
                    return;
                }

                if (_assetIndexUpdateList.TryGetValue(WatcherChangeTypes.Created, out var createdAssets))
                {
                    var generation = PurgeCacheUtils.PurgeGeneration;
                    SetSearchBarMessageAndInteractivity(false, "Updating index...");
                    // The continuation runs on the main thread's context, so it can update the
                    // search bar and reload the listing.
                    updateAssetIndexTask = UpdateAssetIndexWithSpecificAssets(createdAssets.ToArray()).ContinueWith(task =>
                    {
                        if (generation != PurgeCacheUtils.PurgeGeneration)
                        {
                            updateAssetIndexTask = null;
                            return;
                        }

                        if (task.IsFaulted)
                        {
                            LogUtility.LogException(task.Exception);
                            updateAssetIndexTask = null;
                            return;
                        }

                        // Reloads the listing when a new file's directory appears within the
                        // current path.
                        if (createdAssets.Any(x => _currentPath.Contains(Path.GetDirectoryName(x))))
                        {
                            PopulateCurrentPath(null, null);
                        }

                        SetSearchBarMessageAndInteractivity(true);
                        updateAssetIndexTask = null;
                    }, TaskScheduler.FromCurrentSynchronizationContext());
                }

                if (_assetIndexUpdateList.TryGetValue(WatcherChangeTypes.Deleted, out var deletedAssets))
                {
                    foreach (var deletedAsset in deletedAssets)
                    {
                        // Removes an entry only if the path is still gone from disk, so a file
                        // that was recreated before this frame stays indexed.
                        if (!File.Exists(deletedAsset) && !Directory.Exists(deletedAsset) && AssetIndex.ContainsKey(deletedAsset))
                        {
                            AssetIndex.Remove(deletedAsset);
                        }
                    }

                    if (deletedAssets.Any(x => _currentPath.Contains(Path.GetDirectoryName(x))))
                    {
                        PopulateCurrentPath(null, null);
                    }
                }

                // Empties the queue after both change types have been handled.
                _assetIndexUpdateList.Clear();
            }
        }

        /// <summary>
        /// The message appears as the search bar's placeholder text. Interactive calls reset it to
        /// "Search...".
        /// </summary>
        private void SetSearchBarMessageAndInteractivity(bool isInteractive, string message = "Search...")
        {
            searchBar.interactable = isInteractive;
            _searchPlaceholderText.text = message;
        }
    }
}
