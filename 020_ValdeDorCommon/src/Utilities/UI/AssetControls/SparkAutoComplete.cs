/*
 * Wraps an AutoCompleteComboBox so the user can pick a Spark from AssetCache's selected chapter. A
 * bond chain mirrors SelectedChapter.Sparks into `sparks`. RefreshOptions rebuilds the option list
 * on changes to that list, the excluded GUIDs, the filter or a visible spark's name, and on
 * advanced-mode changes and chapter loads. Each visible spark gets a unique dropdown name, and two
 * maps link names to sparks and GUIDs to names. The selected GUID is stored apart from
 * SelectedSpark, so a selection survives rebuilds even while its spark is hidden.
 * _suppressSelectionEvents stops programmatic combo box writes from being treated as the user
 * clearing the box.
 */
using DG.Tweening;
using ValdeDor.Common.Assets.Types;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities.UI.AssetControls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI.Extensions;
using static ValdeDor.Common.Assets.Types.Utilities.SparkSelectionUtility;

namespace ValdeDor.Common.Utilities.UI.AssetControls
{
    public class SparkAutoComplete : MonoBehaviour
    {
        /// <summary>
        /// GUIDs in this list are hidden from the dropdown. Any change triggers a rebuild, and that
        /// subscription lasts from InitializeBindings until OnDestroy.
        /// </summary>
        public ObservableCollection<Guid> ExcludedList = new ObservableCollection<Guid>();

        public Action<Spark> OnSparkSelected;
        public Action OnSparkCleared;

        [SerializeField] protected AutoCompleteComboBox _comboBox;
        protected ObservableCollection<Spark> sparks = new ObservableCollection<Spark>();
        protected readonly List<Spark> sparksVisible = new List<Spark>();
        /// <summary>
        /// Keys are case-insensitive, so "Fire" and "fire" collide and the later one gets a
        /// numbered suffix.
        /// </summary>
        protected readonly Dictionary<string, Spark> sparksShownInDropdown = new Dictionary<string, Spark>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Maps a visible spark's GUID to its (possibly counted) dropdown name.</summary>
        private readonly Dictionary<Guid, string> _sparkGuidToDropdownName = new Dictionary<Guid, string>();
        private static readonly Predicate<Spark> INCLUDE_ALL_FILTER = _ => true;
        /// <summary>
        /// The default is SparkSelectionUtility.IsSelectable, but SetFilter(null) switches to
        /// INCLUDE_ALL_FILTER rather than back to this default.
        /// </summary>
        private Predicate<Spark> _filter = SparkSelectionUtility.IsSelectable;

        public Spark SelectedSpark { get; protected set; }
        protected PropertyBond<Assets.Types.Utilities.AssetCache, Chapter> sparksBond;

        public Guid SelectedSparkGuid => _selectedSparkGuid;
        public string SelectedDisplayName => GetDropdownName(SelectedSpark);

        private bool _isBound;
        /// <summary>
        /// Can name a spark that is hidden or absent; SelectedSpark is then null while this GUID is
        /// kept.
        /// </summary>
        private Guid _selectedSparkGuid;
        private bool _suppressSelectionEvents;
        public bool IsSelected => _comboBox.IsSelected;

        public void SetFilter(Predicate<Spark> filter)
        {
            var nextFilter = filter ?? INCLUDE_ALL_FILTER;
            // Delegate equality compares target and method, so passing an equal filter again skips
            // the rebuild.
            if (_filter == nextFilter)
                return;

            _filter = nextFilter;
            RefreshOptions();
        }

        public void RefreshOptions()
        {
            // Returns early when inactive, so changes made while disabled show only after a later
            // rebuild.
            if (!_comboBox || !isActiveAndEnabled)
                return;

            // Name-change handlers must be detached before sparksVisible is cleared. Otherwise the
            // previous pass's subscriptions would stay and could trigger duplicate rebuilds.
            UnsubscribeFromNameChanges();
            sparksVisible.Clear();
            sparksShownInDropdown.Clear();
            _sparkGuidToDropdownName.Clear();

            var names = new List<string>();
            // The order is case-insensitive name, then ordinal name, then GUID, which keeps suffix
            // numbering stable. For example, "Fire" sorts before "fire" ordinally, so "Fire" keeps
            // its name and "fire" becomes "fire (1)".
            foreach (var sp in sparks
                         .Where(IsVisible)
                         .OrderBy(s => s.NameInstance ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                         .ThenBy(s => s.NameInstance ?? string.Empty, StringComparer.Ordinal)
                         .ThenBy(s => s.GuidInstance))
            {
                string key = GetNextAvailableName(sp.NameInstance ?? string.Empty, sp);
                sparksVisible.Add(sp);
                sparksShownInDropdown[key] = sp;
                _sparkGuidToDropdownName[sp.GuidInstance] = key;
                names.Add(key);
                sp.PropertyChanged += OnNameInstanceChanged;
            }

            // Replacing the options can make the combo box report an empty selection. Suppressing
            // events keeps that from clearing SelectedSpark or raising OnSparkCleared.
            _suppressSelectionEvents = true;
            try
            {
                _comboBox.SetAvailableOptions(names);
                // Re-resolves the stored GUID against the new list, so the spark is shown again
                // once it becomes visible.
                RestoreSelectedSpark();
            }
            finally
            {
                _suppressSelectionEvents = false;
            }

            _comboBox.RebuildPanel(true);
        }

        public void RebuildPanel(bool force = false)
        {
            _comboBox.RebuildPanel(force);
        }

        protected virtual void Awake()
        {
            InitializeBindings();
        }

        /// <summary>
        /// Both Awake and OnEnable call this, but only the first call builds the bond and
        /// subscribes to ExcludedList.
        /// </summary>
        private void InitializeBindings()
        {
            if (sparksBond != null)
                return;

            sparks = new ObservableCollection<Spark>();
            sparksBond = new PropertyBond<Assets.Types.Utilities.AssetCache, Chapter>(
                "SelectedChapter",
                new IBond[]
                {
                    new PropertyBond<Chapter, ObservableCollection<Spark>>(
                        "Sparks",
                        new IBond[]
                        {
                            new CollectionBond<Spark>(sparks, OnSparksLoaded),
                        }),
                });

            ExcludedList.CollectionChanged += OnExcludedListChange;
        }

        private void OnExcludedListChange(object sender, NotifyCollectionChangedEventArgs e)
        {
            RefreshOptions();
        }

        private void OnSparksLoaded(object sender, NotifyCollectionChangedEventArgs e)
        {
            RefreshOptions();
        }

        private void HandleChapterLoaded(object sender, Chapter e)
        {
            RefreshOptions();
        }

        protected virtual void OnNameInstanceChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(Spark.NameInstance))
                return;

            RefreshOptions();
        }

        protected virtual void OnEnable()
        {
            InitializeBindings();
            // Set before Bind so that DisposeSparksBond in the catch block really disposes a
            // partly bound bond.
            _isBound = true;

            try
            {
                sparksBond.Bind(Singleton<Assets.Types.Utilities.AssetCache>.Instance);
            }
            catch
            {
                DisposeSparksBond();
                throw;
            }

            // Listeners are added only if the component is still bound and active once Bind
            // returns.
            if (!_isBound || !isActiveAndEnabled)
                return;

            _comboBox.OnItemSelected.AddListener(UpdateSparkSelected);
            _comboBox.OnSelectionChanged.AddListener(HandleSelectionChanged);

            Singleton<StateData>.Instance.OnAdvancedModeChanged += OnAdvancedModeChanged;
            Singleton<Assets.Types.Utilities.AssetCache>.Instance.OnSelectedChapterChangeDone += HandleChapterLoaded;
        }

        protected virtual void OnDisable()
        {
            // ExcludedList stays subscribed while disabled; RefreshOptions then returns early
            // because the component is inactive.
            _comboBox.OnItemSelected.RemoveListener(UpdateSparkSelected);
            _comboBox.OnSelectionChanged.RemoveListener(HandleSelectionChanged);

            Singleton<StateData>.Instance.OnAdvancedModeChanged -= OnAdvancedModeChanged;
            Singleton<Assets.Types.Utilities.AssetCache>.Instance.OnSelectedChapterChangeDone -= HandleChapterLoaded;

            DisposeSparksBond();
            UnsubscribeFromNameChanges();
        }

        /// <summary>
        /// Repeats the OnDisable cleanup. Removing absent handlers has no effect, and the _isBound
        /// guard prevents a second Dispose.
        /// </summary>
        protected virtual void OnDestroy()
        {
            _comboBox.OnItemSelected.RemoveListener(UpdateSparkSelected);
            _comboBox.OnSelectionChanged.RemoveListener(HandleSelectionChanged);

            Singleton<StateData>.Instance.OnAdvancedModeChanged -= OnAdvancedModeChanged;
            Singleton<Assets.Types.Utilities.AssetCache>.Instance.OnSelectedChapterChangeDone -= HandleChapterLoaded;
            ExcludedList.CollectionChanged -= OnExcludedListChange;

            DisposeSparksBond();
            UnsubscribeFromNameChanges();
        }

        /// <summary>
        /// Finds a key that is unused or already held by this same spark. For example, if "Fire"
        /// and "Fire (1)" belong to other sparks, it tries counter 1, then 2, and returns "Fire
        /// (2)".
        /// </summary>
        protected virtual string GetNextAvailableName(string key, Spark sp, int counter = 0)
        {
            var nextKey = counter > 0 ? $@"{key} ({counter})" : key;
            if (!sparksShownInDropdown.TryGetValue(nextKey, out var existing))
                return nextKey;

            if (sp.GuidInstance == existing.GuidInstance)
                return nextKey;

            return GetNextAvailableName(key, sp, ++counter);
        }

        /// <summary>
        /// A no-op hook; subclasses override it to react to collection changes.
        /// </summary>
        protected virtual void UpdateDropdownValue(object sender, NotifyCollectionChangedEventArgs e)
        {
            return;
        }

        /// <summary>
        /// This is the user-pick path. If the name is unknown or hidden, SelectedSpark becomes
        /// null, but the GUID, the combo text and the events are left unchanged. On success, the
        /// combo text is normalised to the dropdown key.
        /// </summary>
        public virtual void UpdateSparkSelected(string selected)
        {
            SelectedSpark = GetSparkByName(selected).spark;
            if (SelectedSpark == null)
                return;

            _selectedSparkGuid = SelectedSpark.GuidInstance;
            SetComboBoxSelection(GetDropdownName(SelectedSpark));
            OnSparkSelected?.Invoke(SelectedSpark);
        }
        /// <summary>
        /// This is the programmatic path, and it never raises OnSparkSelected. The GUID is stored
        /// even when its spark is hidden, so a later RefreshOptions can restore it.
        /// </summary>
        public virtual void SetSelectedSpark(Guid guid)
        {
            var sp = GetSparkByGuid(guid);
            var nextSelection = IsVisible(sp) ? sp : null;
            if (_selectedSparkGuid == guid && SelectedSpark == nextSelection)
                return;

            _selectedSparkGuid = guid;
            SelectedSpark = nextSelection;
            SetComboBoxSelection(GetDropdownName(SelectedSpark));
        }

        /// <summary>
        /// First tries the dropdown key, as in "Fire (1)", which is a hard select. It then falls
        /// back to the first spark whose raw name matches, ignoring case. A hidden match returns
        /// (null, false).
        /// </summary>
        protected virtual (Spark spark, bool hardSelect) GetSparkByName(string selected)
        {
            if (string.IsNullOrEmpty(selected))
                return (null, false);

            bool hardSelect = sparksShownInDropdown.TryGetValue(selected, out var sp);
            if (!hardSelect)
                sp = sparks.FirstOrDefault(spark => string.Equals(spark.NameInstance, selected, StringComparison.OrdinalIgnoreCase));

            return IsVisible(sp) ? (sp, hardSelect) : (null, false);
        }

        protected virtual Spark GetSparkByGuid(Guid guid)
        {
            return sparks.FirstOrDefault(spark => spark.GuidInstance == guid);
        }

        /// <summary>
        /// Counts as a clear only when the text is empty, a spark was selected and the change is
        /// not suppressed.
        /// </summary>
        private void HandleSelectionChanged(string selected, bool a)
        {
            if (_suppressSelectionEvents || !string.IsNullOrEmpty(selected) || SelectedSpark == null)
                return;

            SelectedSpark = null;
            _selectedSparkGuid = Guid.Empty;
            OnSparkCleared?.Invoke();
        }

        private bool IsVisible(Spark spark)
        {
            return spark != null && !ExcludedList.Contains(spark.GuidInstance) && (_filter == null || _filter(spark));
        }

        /// <summary>
        /// A spark that is absent from the map, such as a hidden one, falls back to its raw name; a
        /// null spark gives an empty string.
        /// </summary>
        private string GetDropdownName(Spark spark)
        {
            if (spark == null)
                return string.Empty;

            if (!_sparkGuidToDropdownName.TryGetValue(spark.GuidInstance, out var dropdownName))
                return spark.NameInstance ?? string.Empty;

            return dropdownName;
        }

        private void RestoreSelectedSpark()
        {
            var spark = GetSparkByGuid(_selectedSparkGuid);
            SelectedSpark = IsVisible(spark) ? spark : null;
            _comboBox.SetSelectedItem(GetDropdownName(SelectedSpark));
        }

        /// <summary>
        /// The finally block resets the flag even if SetSelectedItem throws, so later user clears
        /// are not ignored.
        /// </summary>
        private void SetComboBoxSelection(string dropdownName)
        {
            _suppressSelectionEvents = true;
            try
            {
                _comboBox.SetSelectedItem(dropdownName);
            }
            finally
            {
                _suppressSelectionEvents = false;
            }
        }

        private void DisposeSparksBond()
        {
            if (!_isBound)
                return;

            _isBound = false;
            sparksBond.Dispose();
        }

        /// <summary>
        /// Walks sparksVisible, the same list RefreshOptions subscribed, so every handler it added
        /// is removed.
        /// </summary>
        private void UnsubscribeFromNameChanges()
        {
            foreach (var spark in sparksVisible)
                spark.PropertyChanged -= OnNameInstanceChanged;
        }

        private void OnAdvancedModeChanged(object sender, bool advancedModeEnabled)
        {
            RefreshOptions();
        }
    }
}
