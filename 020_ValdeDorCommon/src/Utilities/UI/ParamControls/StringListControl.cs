/*
 * Edits a list of strings held by the bound target as an ObservableCollection, with one
 * instantiated row per element, add and remove buttons, and drag reordering. UpdateUI reconciles
 * the _rows list with Values. It rewrites existing rows without notification, creates rows for
 * extra values, destroys surplus rows from the end, then rebuilds layout. Edits flow back through
 * UpdateTarget, which copies changed row text into Values and raises UIValueChanged. When the
 * ParamSync's target reports display-only mode, rows become read-only and show formatted values,
 * and add, remove and dragging are turned off.
 */
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities.UI.Binding;
using ValdeDor.Common.Utilities.UI.Layout;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.UGUIWrappers;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace ValdeDor.Common.Utilities.UI.ParamControls
{
    public class StringListControl : ParamControl<ObservableCollection<string>>, ILayout, IRectTransform, IPoll
    {
        /// <summary>
        /// Raised after row edits are written into Values, passing that same collection instance.
        /// </summary>
        private readonly UnityEvent<ObservableCollection<string>> uiValueChanged = new UnityEvent<ObservableCollection<string>>();

        [SerializeField]
        private StringListRow _rowPrefab;
        
        [SerializeField]
        private RectTransform contentParent;

        [SerializeField]
        private RectTransform buttonsParent;

        [SerializeField]
        private Button addButton;

        [SerializeField]
        private Button removeButton;

        [SerializeField]
        private ReorderableList reorderableList;
        
        /// <summary>
        /// Kept in the same order as Values, so _rows[i] shows Values[i]; the drag handlers and
        /// UpdateTarget depend on this index match.
        /// </summary>
        private readonly List<StringListRow> _rows = new List<StringListRow>();

        public event EventHandler LayoutPerformed;

        /// <summary>
        /// Read through Target on every access, so it always reflects the current value; null when
        /// Target does not implement IValueWrapperRO.
        /// </summary>
        private ObservableCollection<string> Values => (Target as IValueWrapperRO)?.GetValue<ObservableCollection<string>>();

        /// <summary>
        /// The ParamSync's own target viewed as a TraitList; null when either cast fails, and then
        /// removals are not recorded for undo.
        /// </summary>
        private TraitList<string> SourceList => (Target as ParamSync<ObservableCollection<string>>)?.Target as TraitList<string>;
        private IListDisplayFormatter<string> DisplayFormatter => (Target as ParamSync<ObservableCollection<string>>)?.Target as IListDisplayFormatter<string>;
        /// <summary>
        /// True only when a formatter exists and says so; with no formatter the list stays
        /// editable.
        /// </summary>
        private bool IsDisplayOnly => DisplayFormatter?.IsDisplayOnly == true;

        public RectTransform RT => transform as RectTransform;
        public override UnityEvent<ObservableCollection<string>> UIValueChanged => uiValueChanged;

        protected override void Awake()
        {
            base.Awake();

            addButton.onClick.AddListener(AddElement);
            removeButton.onClick.AddListener(RemoveElement);

            // Grabbing takes the row out of the layout group so it can follow the pointer, and
            // dropping puts it back.
            reorderableList.OnElementGrabbed.AddListener(OnElementGrabbed);
            reorderableList.OnElementDropped.AddListener(OnElementDropped);
            reorderableList.OnElementAdded.AddListener(ev =>
            {
                // Same list and same index means the row was dropped where it was picked up, so
                // only layout is restored and nothing moves.
                if (ev.FromList == ev.ToList && ev.FromIndex == ev.ToIndex)
                {
                    SetDraggableIgnoreLayout(ev.DroppedObject, false);
                }
            });
        }

        private void OnElementGrabbed(ReorderableList.ReorderableListEventStruct ev)
        {
            SetDraggableIgnoreLayout(ev.DroppedObject, true);
        }

        private void OnElementDropped(ReorderableList.ReorderableListEventStruct ev)
        {
            SetDraggableIgnoreLayout(ev.DroppedObject, false);

            // Values moves first, then _rows mirrors the move. For rows [A,B,C] moved from 0 to 2:
            // removing A gives [B,C], and inserting at 2 gives [B,C,A], matching
            // ObservableCollection.Move.
            Values.Move(ev.FromIndex, ev.ToIndex);

            var item = _rows[ev.FromIndex];
            _rows.RemoveAt(ev.FromIndex);
            _rows.Insert(ev.ToIndex, item);
        }

        private void SetDraggableIgnoreLayout(GameObject obj, bool ignore)
        {
            // A LayoutElement is added if missing; setting ignoreLayout makes the parent layout
            // group skip this row.
            var layoutElement = obj.GetOrAddComponent<LayoutElement>();
            layoutElement.ignoreLayout = ignore;
        }

        /// <summary>
        /// Sync UI elements with traits in Values.
        /// </summary>
        protected override void UpdateUI(object sender, EventArgs args)
        {
            var values = Values;
            // A null Values counts as empty, so every existing row is destroyed.
            int valuesCount = values?.Count ?? 0;
            bool isDisplayOnly = IsDisplayOnly;
            var displayFormatter = DisplayFormatter;

            SetListControlsEnabled(!isDisplayOnly, valuesCount);

            // update existing row values
            for (int i = 0; i < valuesCount && i < _rows.Count; i++)
            {
                // SetValueWithoutNotify keeps a refresh from firing PropertyChanged and writing
                // the same text back through UpdateTarget.
                SetTextInputValue(_rows[i].TextInput, values[i], displayFormatter, isDisplayOnly);
                _rows[i].RemoveButton.interactable = !isDisplayOnly;
            }

            // instantiate missing UI
            for (int i = _rows.Count; i < valuesCount; i++)
            {
                var row = Instantiate(_rowPrefab, contentParent);
                row.gameObject.SetActive(true);
                _rows.Add(row);

                var textInput = row.TextInput;
                SetTextInputValue(textInput, values[i], displayFormatter, isDisplayOnly);
                // Unsubscribed again before the row is destroyed in the removal loop below.
                textInput.PropertyChanged += UpdateTarget;
                row.RemoveButton.interactable = !isDisplayOnly;
                // The lambda captures the row, not its index, so after reordering RemoveElement
                // looks up the row's current position.
                row.RemoveButton.onClick.AddListener(() => RemoveElement(row));
            }

            // remove unused UI
            for (int i = _rows.Count - 1; i >= valuesCount; i--)
            {
                _rows[i].TextInput.PropertyChanged -= UpdateTarget;
                Destroy(_rows[i].gameObject);
                _rows.RemoveAt(i);
            }

            PerformLayout();
        }

        /// <summary>
        /// Sync traits in Values with UI elements
        /// </summary>
        private void UpdateTarget(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (IsDisplayOnly)
            {
                return;
            }

            // Other property changes on the input are ignored.
            if (e.PropertyName != nameof(TextInput.Value))
                return;

            var values = Values;
            int valuesCount = values?.Count ?? 0;
            // Every row is compared, not just the sender. Only entries that differ are assigned,
            // so the collection raises replace notifications only for actual changes.
            for (int i = 0; i < _rows.Count && i < valuesCount; i++)
            {
                var textInput = _rows[i].TextInput;
                if (values[i] == textInput.Value)
                    continue;
                values[i] = textInput.Value;
            }
            uiValueChanged.Invoke(values);
        }

        private void AddElement()
        {
            if (IsDisplayOnly)
            {
                return;
            }

            // New elements start as an empty string at the end; UpdateUI then creates their row.
            Values?.Add("");
            reorderableList.maxItems = Values?.Count ?? 0;
            UpdateUI(null, EventArgs.Empty);
        }

        private void RemoveElement()
        {
            var values = Values;
            // The list-level remove button drops the last element; on an empty list the index is
            // -1, which RemoveElementAt rejects.
            RemoveElementAt((values?.Count ?? 0) - 1);
        }

        private void RemoveElement(StringListRow row)
        {
            if (row == null)
            {
                return;
            }

            // IndexOf returns -1 for a row no longer in _rows, which RemoveElementAt rejects.
            RemoveElementAt(_rows.IndexOf(row));
        }

        private void RemoveElementAt(int index)
        {
            if (IsDisplayOnly)
            {
                return;
            }

            var values = Values;
            if (values == null || index < 0 || index >= values.Count)
            {
                return;
            }

            var value = values[index];
            var sourceList = SourceList;
            // Undo state is captured before removal, and only when all three callbacks exist;
            // otherwise the element is removed with no undo record.
            object itemUndoState = sourceList?.CaptureItemUndoState != null
                && sourceList.RestoreItemUndoState != null
                && sourceList.ResolveItemUndoIndex != null
                ? sourceList.CaptureItemUndoState(index)
                : null;

            values.RemoveAt(index);
            reorderableList.maxItems = values.Count;
            UpdateUI(null, EventArgs.Empty);

            if (itemUndoState == null)
            {
                return;
            }

            // The command keeps the removed string, its original index and the captured state so
            // Undo can put the element back.
            UndoManager.RecordChange(
                "Remove " + Target.Label,
                new RemoveElementCommand(values, index, value, sourceList, itemUndoState, this)
            );
        }

        /// <summary>
        /// Polling does a full resync, so changes made to Values elsewhere show up in the rows.
        /// </summary>
        public void Poll()
        {
            UpdateUI(null, EventArgs.Empty);
        }

        /// <summary>
        /// Yields the base keywords, then every element and, with a formatter, its display value,
        /// so search can match raw and displayed text.
        /// </summary>
        public override IEnumerable<string> GetKeywords()
        {
            foreach (var keyword in base.GetKeywords())
            {
                yield return keyword;
            }

            if (Values != null)
            {
                var displayFormatter = DisplayFormatter;
                foreach (var element in Values)
                {
                    yield return element;

                    if (displayFormatter != null)
                    {
                        yield return displayFormatter.GetDisplayValue(element);
                    }
                }
            }
        }

        /// <summary>
        /// The Unity object checks skip any reference that is unassigned. Dragging is allowed only
        /// when editing is, and maxItems tracks the element count.
        /// </summary>
        private void SetListControlsEnabled(bool allowAddRemove, int valuesCount)
        {
            if (addButton)
            {
                addButton.interactable = allowAddRemove;
            }

            if (removeButton)
            {
                removeButton.interactable = allowAddRemove;
            }

            if (reorderableList)
            {
                reorderableList.maxItems = valuesCount;
                reorderableList.enabled = true;
                reorderableList.IsDraggable = allowAddRemove;
            }
        }

        /// <summary>
        /// In display-only mode the formatter's text is shown, falling back to the raw value when
        /// there is no formatter or it returns null.
        /// </summary>
        private static void SetTextInputValue(TextInput textInput, string value, IListDisplayFormatter<string> displayFormatter, bool isDisplayOnly)
        {
            textInput.IsInteractable = true;
            textInput.IsReadOnly = isDisplayOnly;
            if (isDisplayOnly)
            {
                var displayValue = displayFormatter?.GetDisplayValue(value) ?? value;
                textInput.SetValueWithoutNotify(displayValue);
            }
            else
            {
                textInput.SetValueWithoutNotify(value);
            }
        }

        /// <summary>
        /// Keeps the name label first and the buttons last among siblings. It rebuilds the content
        /// before the control itself so the outer size includes updated rows, then raises
        /// LayoutPerformed.
        /// </summary>
        public void PerformLayout()
        {
            displayNameComponent.transform.SetAsFirstSibling();
            buttonsParent.SetAsLastSibling();
            LayoutRebuilder.ForceRebuildLayoutImmediate(contentParent);
            LayoutRebuilder.ForceRebuildLayoutImmediate(transform as RectTransform);

            LayoutPerformed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// An undoable removal. Do finds the element's index through ResolveItemUndoIndex instead
        /// of the stored index, and skips out-of-range results.
        /// </summary>
        private sealed class RemoveElementCommand : ICommand
        {
            private readonly ObservableCollection<string> _values;
            private readonly int _index;
            private readonly string _value;
            private readonly TraitList<string> _sourceList;
            private readonly object _itemUndoState;
            private readonly StringListControl _control;

            public RemoveElementCommand(
                ObservableCollection<string> values,
                int index,
                string value,
                TraitList<string> sourceList,
                object itemUndoState,
                StringListControl control)
            {
                _values = values;
                _index = index;
                _value = value;
                _sourceList = sourceList;
                _itemUndoState = itemUndoState;
                _control = control;
            }

            public void Do()
            {
                var index = _sourceList.ResolveItemUndoIndex(_itemUndoState);
                if (index < 0 || index >= _values.Count)
                {
                    return;
                }

                _values.RemoveAt(index);
                RefreshControl();
            }

            public void Undo()
            {
                // Clamped to the current count; a stored index of 4 with 2 items left inserts at
                // 2.
                var index = Math.Min(_index, _values.Count);
                _values.Insert(index, _value);
                _sourceList.RestoreItemUndoState(index, _itemUndoState);
                RefreshControl();
            }

            private void RefreshControl()
            {
                // If the control has been destroyed, the values still change but no UI refresh
                // happens.
                if (!_control)
                {
                    return;
                }

                _control.reorderableList.maxItems = _values.Count;
                _control.UpdateUI(null, EventArgs.Empty);
            }
        }
    }
}
