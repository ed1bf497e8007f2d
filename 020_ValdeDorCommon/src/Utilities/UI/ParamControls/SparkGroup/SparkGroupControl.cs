/*
 * Edits a spark group: a key typed into a text input plus a list of string entries, each shown as
 * a cloned autocomplete dropdown. User actions (renaming, the add and remove buttons, selecting or
 * clearing a spark) change a local working group and mark it dirty. Poll calls UpdateUI, which
 * loads the bound group's key and list into the working group and grows or shrinks the dropdowns
 * to the list length. It then pushes each entry into its dropdown and, when dirty, raises
 * UIValueChanged with the working group. Dropdowns are only appended or removed at the end, so
 * list slot i pairs with dropdown i.
 */
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Entities;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities.UI.AssetControls;
using ValdeDor.Common.Utilities.UI.Binding;
using ValdeDor.Common.Utilities.UI.Layout;
using ValdeDor.Common.Utilities.UI.UGUIWrappers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI.ParamControls.SparkGroup
{
    /// <summary>
    /// Control bound to a SparkGroup param that also lays itself out and is refreshed by polling
    /// rather than only by param events.
    /// </summary>
    public class SparkGroupControl : ParamControl<Utilities.SparkGroup>, ILayout, IRectTransform, IPoll
    {
        [SerializeField] private TextInput _groupNameInput = default;
        [SerializeField] private RectTransform contentParent = default;
        [SerializeField] private RectTransform buttonsParent = default;
        [SerializeField] private Button addButton = default;
        [SerializeField] private Button removeButton = default;

        /// <summary>
        /// Template object that each dropdown is cloned from; clones go under the template's own
        /// parent, which DestroyDropdown uses to find a clone's root.
        /// </summary>
        [SerializeField] private GameObject _dropDownTemplate = default;

        public RectTransform RT
        {
            get
            {
                return transform as RectTransform;
            }
        }

        /// <summary>
        /// Set by every user edit and cleared only in InvokeValueChanged; UpdateUI raises
        /// UIValueChanged only while it is set.
        /// </summary>
        private bool _isDirty;

        private readonly UnityEvent<Utilities.SparkGroup> uiValueChanged = new UnityEvent<Utilities.SparkGroup>();
        /// <summary>
        /// Dropdowns in creation order; index i edits slot i of _sparkGroup.Value.
        /// </summary>
        private readonly List<SparkAutoComplete> _selectedSparkDropdowns = new List<SparkAutoComplete>();
        /// <summary>
        /// Working copy whose Value holds one string per dropdown: an empty string for no
        /// selection, otherwise a spark's GuidInstance text.
        /// </summary>
        private Utilities.SparkGroup _sparkGroup = new Utilities.SparkGroup();
        public override UnityEvent<Utilities.SparkGroup> UIValueChanged { get { return uiValueChanged; } }

        public event EventHandler LayoutPerformed;

        /// <summary>
        /// Null when no Target is bound, which makes UpdateUI do nothing.
        /// </summary>
        private Utilities.SparkGroup Value => Target?.GetValue<Utilities.SparkGroup>();

        protected override void Awake()
        {
            base.Awake();
            addButton.onClick.AddListener(AddDropdown);
            removeButton.onClick.AddListener(RemoveDropdown);
            _groupNameInput.PropertyChanged += OnGroupNameChanged;
        }

        private void SetDirty(bool isDirty)
        {
            _isDirty = isDirty;
        }

        private void OnGroupNameChanged(object sender, PropertyChangedEventArgs e)
        {
            // An unchanged name leaves the dirty flag as it is.
            if (_sparkGroup.Key != null && _sparkGroup.Key.Equals(_groupNameInput.Value))
            {
                return;
            }
            _sparkGroup.Key = _groupNameInput.Value;
            SetDirty(true);
        }

        /// <summary>
        /// Adds a dropdown and a matching empty entry together so the two lists keep the same
        /// length.
        /// </summary>
        protected void AddDropdown()
        {
            CreateDropdown();
            _sparkGroup.Value.Add(string.Empty);
            SetDirty(true);
        }

        protected void RemoveDropdown()
        {
            // Targets the last entry; with an empty list the index is -1 and the bounds check
            // turns the call into a no-op.
            int index = _sparkGroup.Value.Count - 1;
            RemoveDropdown(index);
        }

        protected void RemoveDropdown(int index)
        {
            if (index < 0 || index >= _sparkGroup.Value.Count)
            {
                return;
            }

            _sparkGroup.Value.RemoveAt(index);
            // DestroyDropdown removes the last dropdown whatever the index passed here.
            DestroyDropdown();
            SetDirty(true);
        }

        private SparkAutoComplete CreateDropdown()
        {
            var dropdown = Instantiate(_dropDownTemplate, _dropDownTemplate.transform.parent);
            dropdown.SetActive(true);
            var sparkAutoComplete = dropdown.GetComponentInChildren<SparkAutoComplete>();
            // Copies the group's excluded guids into the new autocomplete, skipping ones it
            // already lists.
            foreach (var excludedGuid in _sparkGroup.ExcludedGuids)
            {
                if (!sparkAutoComplete.ExcludedList.Contains(excludedGuid))
                {
                    sparkAutoComplete.ExcludedList.Add(excludedGuid);
                }
            }
            // The callbacks capture the slot this dropdown will occupy, e.g. the third dropdown
            // always writes slot 2.
            int dropdownIndex = _selectedSparkDropdowns.Count;
            sparkAutoComplete.OnSparkSelected += (spark) => UpdateSparkValue(spark, dropdownIndex);
            sparkAutoComplete.OnSparkCleared += () => UpdateSparkValue(null, dropdownIndex);

            sparkAutoComplete.RebuildPanel(true);
            _selectedSparkDropdowns.Add(sparkAutoComplete);
            return sparkAutoComplete;
        }

        private void DestroyDropdown()
        {
            int index = _selectedSparkDropdowns.Count - 1;
            var clone = _selectedSparkDropdowns[index].transform;
            // Walks up from the autocomplete to the child of the template's parent, so the whole
            // clone is destroyed, not just the inner component.
            while (clone.parent != _dropDownTemplate.transform.parent)
            {
                clone = clone.parent;
            }
            Destroy(clone.gameObject);
            _selectedSparkDropdowns.RemoveAt(index);
        }

        private void UpdateSparkValue(Assets.Types.Sparks.Spark spark, int index)
        {
            // A cleared dropdown stores an empty string, which UpdateSelectedOption later fails to
            // parse and shows as no selection.
            _sparkGroup.Value[index] = spark == null ? string.Empty : spark.GuidInstance.ToString();
            SetDirty(true);
        }

        private List<TMP_Dropdown.OptionData> GenerateSparkOptionsList()
        {
            // Only loaded sparks that are Entity instances become options, each keeping its spark.
            var sparks = AssetCache.Instance.LoadedSparks.Where((s) => s is Entity).ToArray();
            List<TMP_Dropdown.OptionData> options = new List<TMP_Dropdown.OptionData>();
            foreach (Assets.Types.Sparks.Spark spark in sparks)
            {
                options.Add(new SparkOptionData(spark));
            }
            return options;
        }

        protected override void UpdateUI(object sender, EventArgs args)
        {
            var sparkGroup = Value;
            if (sparkGroup == null)
            {
                return;
            }

            _groupNameInput.Value = sparkGroup.Key;
            // The working group takes the bound group's list, so later slot writes go to that
            // list.
            _sparkGroup.Value = sparkGroup.Value;
            int destinationCount = sparkGroup.Value.Count;
            for (int i = 0; i < destinationCount; i++)
            {
                // Creates missing dropdowns one per step, so dropdown i exists before it is
                // updated; e.g. 1 dropdown and 3 entries creates two, at i = 1 and i = 2.
                if (_selectedSparkDropdowns.Count == i)
                {
                    CreateDropdown();
                }

                UpdateSelectedOption(i, sparkGroup.Value[i]);
            }
            // Excess dropdowns are destroyed from the end; e.g. 4 dropdowns for 2 entries destroys
            // the last two.
            int remaining = _selectedSparkDropdowns.Count - sparkGroup.Value.Count;
            if (remaining > 0)
            {
                for (int i = 0; i < remaining; i++)
                {
                    DestroyDropdown();
                }
            }
            // Raised after syncing, so listeners receive the working group with the latest key and
            // entries.
            if (_isDirty)
            {
                InvokeValueChanged();
            }
        }

        private void UpdateSelectedOption(int index, string value)
        {
            var autoComplete = _selectedSparkDropdowns[index];
            // A dropdown the user currently holds a selection in keeps it, even if the bound value
            // differs.
            if (autoComplete.IsSelected)
            {
                // Do not override the user's selection!
                return;
            }
            // Empty or non-guid entries clear the dropdown, unless it already shows nothing.
            if (!Guid.TryParse(value, out Guid guid))
            {
                if (autoComplete.SelectedSparkGuid != Guid.Empty)
                {
                    autoComplete.SetSelectedSpark(Guid.Empty);
                }
                return;
            }
            if (autoComplete.SelectedSparkGuid == guid)
            {
                // No need to update if already selected
                return;
            }
            autoComplete.SetSelectedSpark(guid);
        }

        private void InvokeValueChanged()
        {
            if (_sparkGroup == null)
            {
                return;
            }
            SetDirty(false);
            uiValueChanged?.Invoke(_sparkGroup);
        }

        /// <summary>
        /// Each poll both refreshes the UI from the bound value and flushes pending user edits.
        /// </summary>
        public void Poll()
        {
            UpdateUI(null, EventArgs.Empty);
        }

        /// <summary>
        /// Keeps the name label first and the buttons last, rebuilds the content container before
        /// this control's own rect, then tells listeners layout is done.
        /// </summary>
        public void PerformLayout()
        {
            displayNameComponent.transform.SetAsFirstSibling();
            buttonsParent.SetAsLastSibling();
            LayoutRebuilder.ForceRebuildLayoutImmediate(contentParent);
            LayoutRebuilder.ForceRebuildLayoutImmediate(transform as RectTransform);
            LayoutPerformed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Dropdown option labelled with the spark's Name that keeps a reference to the spark itself.
    /// </summary>
    public class SparkOptionData : TMP_Dropdown.OptionData
    {
        public Assets.Types.Sparks.Spark Spark
        {
            get;
            private set;
        }

        public SparkOptionData(Assets.Types.Sparks.Spark spark) : base(spark.Name)
        {
            Spark = spark;
        }
    }
}
