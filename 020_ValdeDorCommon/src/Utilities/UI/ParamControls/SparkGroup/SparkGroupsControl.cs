/*
 * Edits an ObservableCollection of SparkGroup as a reorderable list of rows, one
 * SparkGroupKeyValueInput per group. Each row holds a key field and one dropdown per spark id in
 * the group's Value list. The kvInput list mirrors the collection index for index. UpdateUI
 * reconciles the two by refreshing matching rows, rebuilding from the first row whose dropdown
 * count differs, creating missing rows and destroying extra ones, then laying out. Row edits
 * return through UpdateTarget, which writes keys or spark GUID strings into the groups and raises
 * UIValueChanged. Dragging moves both a group and its row so the mirror stays aligned.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.Binding;
using ValdeDor.Common.Utilities.UI.Layout;
using ValdeDor.Common.Utilities.UI.UGUIWrappers;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using Object = UnityEngine.Object;

namespace ValdeDor.Common.Utilities.UI.ParamControls.SparkGroup
{
    public class SparkGroupsControl : ParamControl<ObservableCollection<global::ValdeDor.Common.Utilities.SparkGroup>>, ILayout, IRectTransform, IPoll
    {
        /// <summary>
        /// Null when no target is bound; callers guard with ?. or treat it as an empty collection.
        /// </summary>
        private ObservableCollection<ValdeDor.Common.Utilities.SparkGroup> Values => Target?.GetValue<ObservableCollection<ValdeDor.Common.Utilities.SparkGroup>>();
        [SerializeField] private SparkGroupKeyValueInput sparkGroupKeyValueInputPrefab;
        [SerializeField] private RectTransform contentParent;
        [SerializeField] private RectTransform buttonsParent;
        [SerializeField] private Button addButton;
        [SerializeField] private Button removeButton;
        [SerializeField] private ReorderableList reorderableList;

        public RectTransform RT => transform as RectTransform;

        private readonly UnityEvent<ObservableCollection<ValdeDor.Common.Utilities.SparkGroup>> uiValueChanged = new UnityEvent<ObservableCollection<ValdeDor.Common.Utilities.SparkGroup>>();
        public override UnityEvent<ObservableCollection<ValdeDor.Common.Utilities.SparkGroup>> UIValueChanged => uiValueChanged;

        /// <summary>
        /// Row i always describes Values[i]; drag, add, remove and UpdateUI all preserve this
        /// pairing.
        /// </summary>
        private readonly List<SparkGroupKeyValueInput> kvInput = new List<SparkGroupKeyValueInput>();

        public event EventHandler LayoutPerformed;

        protected override void Awake()
        {
            base.Awake();
            addButton.onClick.AddListener(AddElement);
            removeButton.onClick.AddListener(RemoveElement);
            reorderableList.OnElementGrabbed.AddListener(OnElementGrabbed);
            reorderableList.OnElementDropped.AddListener(OnElementDropped);
            // An element put back at its own position in the same list is returned to layout here.
            reorderableList.OnElementAdded.AddListener(ev =>
            {
                if (ev.FromList == ev.ToList && ev.FromIndex == ev.ToIndex)
                {
                    SetDraggableIgnoreLayout(ev.DroppedObject, false);
                }
            });
        }

        private void OnElementGrabbed(ReorderableList.ReorderableListEventStruct ev)
        {
            // Ignoring layout while dragging stops the layout group from repositioning the grabbed
            // row under the pointer.
            SetDraggableIgnoreLayout(ev.DroppedObject, true);
        }

        private void OnElementDropped(ReorderableList.ReorderableListEventStruct ev)
        {
            SetDraggableIgnoreLayout(ev.DroppedObject, false);

            // The group and its row move by the same indices. Example: FromIndex 0, ToIndex 2
            // moves the collection item to 2, and RemoveAt(0) followed by Insert(2) places the row
            // at 2 as well.
            Values.Move(ev.FromIndex, ev.ToIndex);
            var knInputValue = kvInput[ev.FromIndex];
            kvInput.RemoveAt(ev.FromIndex);
            kvInput.Insert(ev.ToIndex, knInputValue);
        }

        private void SetDraggableIgnoreLayout(GameObject obj, bool ignore)
        {
            obj.GetOrAddComponent<LayoutElement>().ignoreLayout = ignore;
        }

        protected override void UpdateUI(object sender, EventArgs args)
        {
            var values = Values;
            // A missing collection counts as zero groups, so every existing row is destroyed
            // below.
            var valuesCount = values?.Count ?? 0;
            if (reorderableList)
            {
                reorderableList.maxItems = valuesCount;
            }

            var sparks = Singleton<AssetCache>.Instance.LoadedSparks;
            // One option list is built per refresh in LoadedSparks order and handed to every
            // dropdown, so option positions match across rows.
            var optionData = GenerateOptionData(sparks.ToArray());

            // A row whose dropdown count no longer matches its group's id count is dropped with
            // every row after it, and the creation loop below rebuilds them in order.
            for (int i = 0; i < valuesCount && i < kvInput.Count; i++)
            {
                if (kvInput[i].ValueInputs.Count() != values[i].Value.Count)
                {
                    for (int k = kvInput.Count - 1; k >= i; k--)
                    {
                        kvInput[k].PropertyChanged -= UpdateTarget;
                        Object.Destroy(kvInput[k].gameObject);
                        kvInput.RemoveAt(k);
                    }
                    break;
                }

                kvInput[i].KeyInput.Value = values[i].Key;
                for (int j = 0; j < values[i].Value.Count; j++)
                {
                    var input = kvInput[i].ValueInputs[j];
                    input.ClearOptions();
                    input.AddOptions(optionData);
                    // A stored id that is not a valid GUID string makes Guid.Parse throw, which
                    // stops the refresh partway through.
                    var selectedSparkGuid = Guid.Parse(values[i].Value[j]);
                    var value = sparks.FirstOrDefault(s => s.GuidInstance == selectedSparkGuid);
                    // An id that matches no loaded spark selects option 0; otherwise the option
                    // carrying that GUID is selected.
                    input.SetValueWithoutNotify(value == null ? 0 : input.options.IndexOf(input.options.First(o => (o as SparkOptionData).Spark.GuidInstance == selectedSparkGuid)));
                }
            }

            // Starts at the current row count, so it also recreates rows that the mismatch check
            // above just destroyed.
            for (int i = kvInput.Count; i < valuesCount; i++)
            {
                var obj = Instantiate(sparkGroupKeyValueInputPrefab, contentParent);
                obj.gameObject.SetActive(true);
                kvInput.Add(obj);

                obj.KeyInput.Value = values[i].Key;

                for (int j = 0; j < values[i].Value.Count; j++)
                {
                    // Instantiate the dropdowns
                    obj.AddDropdown();
                    // Add option data
                    obj.ValueInputs[j].ClearOptions();
                    obj.ValueInputs[j].AddOptions(optionData);
                    // Find the selection value
                    var selectedValue = optionData
                                            .FirstOrDefault(o => (o as SparkOptionData).Spark.GuidInstance == Guid.Parse(values[i].Value[j]))
                                        as SparkOptionData;
                    // Here an id that matches no option passes -1 instead of 0.
                    obj.ValueInputs[j].SetValueWithoutNotify(selectedValue == null ? -1 : optionData.IndexOf(selectedValue));
                }

                // Subscribing only after the key and selections are set keeps that initial filling
                // from reaching UpdateTarget.
                obj.PropertyChanged += UpdateTarget;
            }

            // Walks backwards so RemoveAt does not shift rows that have not been visited yet;
            // handlers are detached before each row is destroyed.
            for (int i = kvInput.Count - 1; i >= valuesCount; i--)
            {
                kvInput[i].PropertyChanged -= UpdateTarget;
                Object.Destroy(kvInput[i].gameObject);
                kvInput.RemoveAt(i);
            }

            PerformLayout();
        }

        private List<TMP_Dropdown.OptionData> GenerateOptionData(Spark[] sparks)
        {
            var optionData = new List<TMP_Dropdown.OptionData>();
            foreach (var spark in sparks)
            {
                optionData.Add(new SparkOptionData(spark));
            }

            return optionData;
        }

        private void UpdateTarget(object sender, PropertyChangedEventArgs e)
        {
            // Only key or dropdown edits are copied back; other row notifications are ignored.
            if (e.PropertyName != nameof(SparkGroupKeyValueInput.KeyInput) && 
                e.PropertyName != nameof(SparkGroupKeyValueInput.ValueInputs))
            {
                return;
            }

            var values = Values;
            var valuesCount = values?.Count ?? 0;
            // Every row is copied back, not just the sender, which keeps all groups consistent
            // with their rows after any single edit.
            for (int i = 0; i < kvInput.Count && i < valuesCount; i++)
            {
                if (e.PropertyName == nameof(SparkGroupKeyValueInput.KeyInput))
                {
                    values[i].Key = kvInput[i].KeyInput.Value;
                }
                if (e.PropertyName == nameof(SparkGroupKeyValueInput.ValueInputs))
                {
                    var idValues = new List<string>();
                    
                    foreach (var input in kvInput[i].ValueInputs)
                    {
                        // Reads the selected spark's GUID before the options are rebuilt; a
                        // dropdown with no options gives Guid.Empty.
                        var guid = input.options?.Count > 0 ? (input.options[input.value] as SparkOptionData).Spark.GuidInstance : default;
                        var optionData = GenerateOptionData(Singleton<AssetCache>.Instance.LoadedSparks.ToArray());
                        input.options.Clear();
                        input.options.AddRange(optionData);

                        // After the rebuild the same spark is reselected by GUID, because its
                        // position may have changed if the loaded sparks changed.
                        if (guid != default)
                        {
                            var option = input.options.FirstOrDefault(o => (o as SparkOptionData).Spark.GuidInstance == guid) as SparkOptionData;
                            if (option != null)
                            {
                                input.SetValueWithoutNotify(input.options.IndexOf(option));
                            }
                        }

                        // An empty dropdown is stored as the string form of Guid.Empty.
                        idValues.Add(guid.ToString());
                    }
                    values[i].Value = idValues;
                }
            }
        
            // Raised once with the whole collection after all rows are copied.
            uiValueChanged.Invoke(values);
        }

        private void AddElement() 
        {
            // With no target nothing is added and maxItems drops to 0; the refresh then builds the
            // new group's row.
            Values?.Add(new ValdeDor.Common.Utilities.SparkGroup());
            reorderableList.maxItems = Values?.Count ?? 0;
            UpdateUI(null, EventArgs.Empty);
        }

        private void RemoveElement() 
        {
            var values = Values;
            if (values == null || values.Count == 0)
            {
                return;
            }

            // Only the last group is removed, and UpdateUI then destroys the row that no longer
            // has a group.
            values?.RemoveAt(values.Count - 1);
            reorderableList.maxItems = values.Count;
            UpdateUI(null, EventArgs.Empty);
        }

        public void Poll()
        {
            UpdateUI(null, EventArgs.Empty);
        }

        public override IEnumerable<string> GetKeywords()
        {
            foreach (string keyword in base.GetKeywords())
            {
                yield return keyword;
            }

            // Group keys are added to the base keywords so that a search can match the text
            // entered in any row's key field.
            if (Values != null)
            {
                foreach (var groupValue in Values)
                {
                    yield return groupValue.Key;
                }
            }

        }
        
        public void PerformLayout()
        {
            // The label is moved to first and the buttons to last among their siblings, so rows
            // appended by Instantiate fall between them when they share a parent.
            displayNameComponent.transform.SetAsFirstSibling();
            buttonsParent.SetAsLastSibling();
            // The content is rebuilt before this control's own rect, so the outer layout measures
            // the updated rows before LayoutPerformed fires.
            LayoutRebuilder.ForceRebuildLayoutImmediate(contentParent);
            LayoutRebuilder.ForceRebuildLayoutImmediate(transform as RectTransform);
            LayoutPerformed?.Invoke(this, EventArgs.Empty);
        }
    }
}
