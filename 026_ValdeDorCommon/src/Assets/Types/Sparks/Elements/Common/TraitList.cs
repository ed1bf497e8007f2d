/*
 * Wraps an ObservableCollection<T> as a labelled trait value and exposes it as an IList<T> by
 * forwarding each list member to whichever collection is current. Change events from that
 * collection are relayed through CollectionChanged and OnCollectionChanged. Replacing the whole
 * collection through OnSet moves the subscription to the new one and raises ValueChanged. Items
 * are turned into text by GetDisplayValue, and the undo delegates are only stored for callers to
 * set and use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Text;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits
{
	public sealed class TraitList<T> : Trait<ObservableCollection<T>>, IList<T>, INotifyCollectionChanged, IListDisplayFormatter<T>, IHaveBackupGuid
	{
		/// <summary>
		/// Derived from the label, so two lists on one spark keep apart; saves from when every list
		/// shared one GUID still match through the backup GUID.
		/// </summary>
		public override Guid Guid => _guid == Guid.Empty ? _guid = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(Label))) : _guid;
		/// <summary>
		/// Empty means not yet computed; the first Guid read caches the MD5 of the UTF-8 label, so
		/// a label change after that read leaves the GUID unchanged.
		/// </summary>
		private Guid _guid;
		/// <summary>
		/// Returns the same fixed GUID for every list, whatever T is.
		/// </summary>
		public Guid? BackupGuid => new Guid("b67635c1-d356-4431-b17a-d4e649fbb1ec");

		public event NotifyCollectionChangedEventHandler? CollectionChanged;
		public event Action? OnCollectionChanged;
		public event Action<ObservableCollection<T>>? ValueChanged;

		public bool IsDisplayOnly { get; set; } = false;
		public Func<T, string>? DisplayFormatter { get; set; }

		// Undo/redo state capture/restore for item mutations
		public Func<int, object>? CaptureItemUndoState { get; set; }
		public Action<int, object>? RestoreItemUndoState { get; set; }
		public Func<object, int>? ResolveItemUndoIndex { get; set; }

		public TraitList(string label) : base(label, new ObservableCollection<T>())
		{
			// Subscribing at construction makes edits through this list raise its events before
			// any Set happens.
			_value.CollectionChanged += NotifyCollectionChanged;
		}

		public TraitList(string label, IEnumerable<T> initialElements) : base(label, new ObservableCollection<T>(initialElements))
		{
			_value.CollectionChanged += NotifyCollectionChanged;
		}

		public string GetDisplayValue(T value)
		{
			// A formatter that returns null falls through to ToString; with no formatter and a
			// null item the result is an empty string.
			return DisplayFormatter?.Invoke(value) ?? value?.ToString() ?? string.Empty;
		}

		private void NotifyCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// The sender passed on is the inner collection, not this trait.
			CollectionChanged?.Invoke(sender, e);
			OnCollectionChanged?.Invoke();
		}

		protected override ObservableCollection<T> OnGet()
		{
			return _value;
		}

		protected override void OnSet(ObservableCollection<T> value)
		{
			// Unhooking first stops the old collection's edits from still raising this list's
			// events after the swap.
			_value.CollectionChanged -= NotifyCollectionChanged;
			_value = value;
			_value.CollectionChanged += NotifyCollectionChanged;
			// A swap raises only ValueChanged, so listeners on CollectionChanged alone do not see
			// it.
			ValueChanged?.Invoke(_value);
		}

		/// <summary>
		/// Members read _value on each call, so after OnSet they act on the new collection.
		/// </summary>
		public int Count => ((IList<T>)_value).Count;
		public bool IsReadOnly => ((IList<T>)_value).IsReadOnly;

		public T this[int index]
		{
			get => ((IList<T>)_value)[index];
			set => ((IList<T>)_value)[index] = value;
		}

		public void Add(T item)
		{
			((IList<T>)_value).Add(item);
		}
		public void Clear()
		{
			((IList<T>)_value).Clear();
		}
		public bool Contains(T item)
		{
			return ((IList<T>)_value).Contains(item);
		}
		public void CopyTo(T[] array, int arrayIndex)
		{
			((IList<T>)_value).CopyTo(array, arrayIndex);
		}
		public bool Remove(T item)
		{
			return ((IList<T>)_value).Remove(item);
		}
		public int IndexOf(T item)
		{
			return ((IList<T>)_value).IndexOf(item);
		}
		public void Insert(int index, T item)
		{
			((IList<T>)_value).Insert(index, item);
		}
		public void RemoveAt(int index)
		{
			((IList<T>)_value).RemoveAt(index);
		}
		public IEnumerator<T> GetEnumerator()
		{
			return ((IList<T>)_value).GetEnumerator();
		}
		IEnumerator IEnumerable.GetEnumerator()
		{
			return ((IList<T>)_value).GetEnumerator();
		}
	}
}
