/*
 * Edits an ObservableCollection of StringTuple key/value pairs as a list of KeyValueInput rows
 * under contentParent, with add and remove buttons and drag reordering through a ReorderableList.
 * Row i always stands for collection item i. UpdateUI grows, refreshes or shrinks the rows to
 * match the bound collection. Row edits flow back through UpdateTarget, which writes into the
 * tuples and raises UIValueChanged. A drop moves both the collection item and its row, so the
 * index pairing holds.
 */
namespace ValdeDor.Common.Utilities.UI.ParamControls {
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using Assets.Utilities;
	using TMPro;
	using UGUIWrappers;
	using UnityEngine;
	using UnityEngine.Events;
	using UnityEngine.UI;
	using UnityEngine.UI.Extensions;
	using Binding;
	using Layout;

	public class KeyValueListControl : ParamControl<ObservableCollection<StringTuple>>, ILayout, IRectTransform, IPoll {
		[SerializeField]
		private KeyValueInput keyValueInputPrefab = default;

		[SerializeField]
		private RectTransform contentParent = default;

		[SerializeField]
		private RectTransform buttonsParent = default;

		[SerializeField]
		private Button addButton = default;

		[SerializeField]
		private Button removeButton = default;

		[SerializeField]
		private ReorderableList reorderableList = default;

		/// <summary>
		/// Raised with the same bound collection after row edits. The base Bind hooks it to write
		/// the value back to the target and to raise OnUIValueChanged.
		/// </summary>
		private readonly UnityEvent<ObservableCollection<StringTuple>> uiValueChanged = new UnityEvent<ObservableCollection<StringTuple>>();

		/// <summary>
		/// Rows in the same order as Values, so index i here is paired with item i in the
		/// collection.
		/// </summary>
		private readonly List<KeyValueInput> kvInput = new List<KeyValueInput>();

		private ObservableCollection<StringTuple> Values => this.Target?.GetValue<ObservableCollection<StringTuple>>();

		public event EventHandler LayoutPerformed;

		public RectTransform RT => this.transform as RectTransform;

		public override UnityEvent<ObservableCollection<StringTuple>> UIValueChanged {
			get { return this.uiValueChanged; }
		}

		protected override void Awake() {
			base.Awake();
			this.addButton.onClick.AddListener(this.AddElement);
			this.removeButton.onClick.AddListener(this.RemoveElement);
			this.reorderableList.OnElementGrabbed.AddListener(this.OnElementGrabbed);
			this.reorderableList.OnElementDropped.AddListener(this.OnElementDropped);
			// A drop back onto its own slot (same list and same index) still has to put the row
			// back into layout, because grabbing took it out.
			this.reorderableList.OnElementAdded.AddListener(
				ev => {
					if (ev.FromList == ev.ToList && ev.FromIndex == ev.ToIndex) {
						this.SetDraggableIgnoreLayout(ev.DroppedObject, false);
					}
				}
			);
		}

		/// <summary>
		/// Taking the grabbed row out of layout stops the layout group from keeping space for it
		/// while it follows the pointer.
		/// </summary>
		private void OnElementGrabbed(ReorderableList.ReorderableListEventStruct ev) {
			this.SetDraggableIgnoreLayout(ev.DroppedObject, true);
		}

		private void OnElementDropped(ReorderableList.ReorderableListEventStruct ev) {
			this.SetDraggableIgnoreLayout(ev.DroppedObject, false);

			// Try to relocate the element with respect to the KV given our limited data.
			this.Values.Move(ev.FromIndex, ev.ToIndex);

			// Do the same on the keyValueInputPrefabs.
			KeyValueInput temp = this.kvInput[ev.FromIndex];
			// Remove, then insert at ToIndex: with rows A,B,C, FromIndex 0 and ToIndex 2 give
			// B,C,A, which matches what Move did to the collection.
			this.kvInput.RemoveAt(ev.FromIndex);
			this.kvInput.Insert(ev.ToIndex, temp);
		}

		private void SetDraggableIgnoreLayout(GameObject obj, bool ignore) {
			obj.GetOrAddComponent<LayoutElement>().ignoreLayout = ignore;
		}

		protected override void UpdateUI(object sender, EventArgs args) {
			ObservableCollection<StringTuple> values = this.Values;
			int valuesCount = values?.Count ?? 0;

			if (this.reorderableList) {
				// maxItems is pinned to the current count, so the list holds exactly the bound
				// items.
				this.reorderableList.maxItems = valuesCount;
			}

			// Set all the shared part
			for (int i = 0; i < valuesCount && i < this.kvInput.Count; ++i) {
				this.kvInput[i].KeyInput.Value = values[i].Key;
				this.kvInput[i].ValueInput.Value = values[i].Value;
			}

			// Creates rows for items past the current row count, each subscribed to UpdateTarget.
			// With 2 rows and 5 items, the loop above refreshes rows 0-1 and this loop makes three
			// new rows.
			for (int i = this.kvInput.Count; i < valuesCount; ++i) {
				KeyValueInput newInput = Instantiate(this.keyValueInputPrefab, this.contentParent);
				newInput.gameObject.SetActive(true);

				this.kvInput.Add(newInput);
				newInput.KeyInput.Value = values[i].Key;
				newInput.ValueInput.Value = values[i].Value;
				newInput.PropertyChanged += this.UpdateTarget;
			}

			// Removes extra rows from the end, unsubscribing each first. With 5 rows and 3 items,
			// rows 4 then 3 are destroyed. A null or empty collection removes every row.
			for (int i = this.kvInput.Count - 1; i >= valuesCount; --i) {
				this.kvInput[i].PropertyChanged -= this.UpdateTarget;
				Destroy(this.kvInput[i].gameObject);
				this.kvInput.RemoveAt(i);
			}
			this.PerformLayout();
		}

		/// <summary>
		/// This is a separate overload from the base UpdateTarget(T). Sender is not used, so it
		/// copies every row's key, or every row's value, depending on the property name, into its
		/// tuple rather than only the row that changed.
		/// </summary>
		private void UpdateTarget(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (!(e.PropertyName == "KeyInput" || e.PropertyName == "ValueInput")) {
				return;
			}

			var values = this.Values;
			int valuesCount = values?.Count ?? 0;

			// Update values
			for (int i = 0; i < this.kvInput.Count && i < valuesCount; ++i) {
				if (e.PropertyName == "KeyInput") {
					values[i].Key = this.kvInput[i].KeyInput.Value;
				}
				if (e.PropertyName == "ValueInput") {
					values[i].Value = this.kvInput[i].ValueInput.Value;
				}
			}

			this.uiValueChanged.Invoke(values);
		}

		private void AddElement() {
			// With no target bound, Values is null and nothing is added, but the UI is still
			// rebuilt.
			this.Values?.Add(new StringTuple());
			this.reorderableList.maxItems = this.Values?.Count ?? 0;
			this.UpdateUI(null, EventArgs.Empty);
		}

		private void RemoveElement() {
			var values = this.Values;
			if (values == null || values.Count == 0) {
				return;
			}

			// Always removes the last pair. UpdateUI then trims the matching row.
			this.Values?.RemoveAt(values.Count - 1);
			this.reorderableList.maxItems = values.Count;
			this.UpdateUI(null, EventArgs.Empty);
		}

		/// <summary>
		/// A full resync from the bound collection, which picks up changes made elsewhere.
		/// </summary>
		public void Poll() {
			this.UpdateUI(null, EventArgs.Empty);
		}

		/// <summary>
		/// Adds every key to the base keywords, so keyword matching also covers key text.
		/// </summary>
		public override IEnumerable<string> GetKeywords() {
			foreach (string keyword in base.GetKeywords()) yield return keyword;

			if (this.Values != null) {
				foreach (StringTuple tuple in this.Values) yield return tuple.Key;
			}
		}

		public void PerformLayout() {
			// Keeps the display name above the rows and the buttons below them. The content is
			// rebuilt before the whole control, so the outer size uses the updated row sizes.
			this.displayNameComponent.transform.SetAsFirstSibling();
			this.buttonsParent.SetAsLastSibling();
			LayoutRebuilder.ForceRebuildLayoutImmediate(this.contentParent);
			LayoutRebuilder.ForceRebuildLayoutImmediate(this.transform as RectTransform);
			this.LayoutPerformed?.Invoke(this, EventArgs.Empty);
		}
	}
}
