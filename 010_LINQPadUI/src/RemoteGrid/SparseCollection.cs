using System.Collections;
using System.Collections.Specialized;

namespace LINQPad.UI.RemoteGrid;

/// <summary>
/// A list over an inner list (InnerProxy) whose empty slots are filled on first read by NewItemFactory, so a grid's
/// rows are made only as they are shown. Adding and removing raise CollectionChanged, and so does a new inner list
/// (as a Reset), except while a SuspendChangeEvents is in force.
/// </summary>
class SparseCollection<T> : IList<T>, IList, INotifyCollectionChanged where T : class
{
	IList _inner;
	int _suspended;

	public SparseCollection (IList inner) => _inner = inner;

	public IList InnerProxy
	{
		get => _inner;
		set
		{
			_inner = value;
			OnCollectionChanged (new (NotifyCollectionChangedAction.Reset));
		}
	}

	/// <summary>Makes the item of an empty slot from its index.</summary>
	public Func<int, T> NewItemFactory { get; set; }

	public event NotifyCollectionChangedEventHandler CollectionChanged;

	public IDisposable SuspendChangeEvents()
	{
		_suspended++;
		return Disposable.Create (() => _suspended--);
	}

	protected virtual void OnCollectionChanged (NotifyCollectionChangedEventArgs args)
	{
		if (_suspended == 0) CollectionChanged?.Invoke (this, args);
	}

	public int Count => _inner.Count;

	public T this [int index]
	{
		get
		{
			var item = (T)_inner[index];
			if (item == null && NewItemFactory != null) _inner[index] = item = NewItemFactory (index);
			return item;
		}
		set
		{
			var old = _inner[index];
			_inner[index] = value;
			OnCollectionChanged (new (NotifyCollectionChangedAction.Replace, value, old, index));
		}
	}

	public void Add (T item) => Insert (Count, item);

	public void Insert (int index, T item)
	{
		_inner.Insert (index, item);
		OnCollectionChanged (new (NotifyCollectionChangedAction.Add, item, index));
	}

	public bool Remove (T item)
	{
		var index = IndexOf (item);
		if (index < 0) return false;
		RemoveAt (index);
		return true;
	}

	public void RemoveAt (int index)
	{
		var item = this[index];
		_inner.RemoveAt (index);
		OnCollectionChanged (new (NotifyCollectionChangedAction.Remove, item, index));
	}

	public void Clear()
	{
		_inner.Clear();
		OnCollectionChanged (new (NotifyCollectionChangedAction.Reset));
	}

	public int IndexOf (T item) => _inner.IndexOf (item);
	public bool Contains (T item) => _inner.Contains (item);
	public void CopyTo (T[] array, int arrayIndex) { foreach (var item in this) array[arrayIndex++] = item; }
	public bool IsReadOnly => false;

	public IEnumerator<T> GetEnumerator()
	{
		for (int i = 0; i < Count; i++) yield return this[i];
	}

	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

	object IList.this [int index] { get => this[index]; set => this[index] = (T)value; }
	int IList.Add (object value) { Add ((T)value); return Count - 1; }
	void IList.Insert (int index, object value) => Insert (index, (T)value);
	void IList.Remove (object value) => Remove ((T)value);
	bool IList.Contains (object value) => _inner.Contains (value);
	int IList.IndexOf (object value) => _inner.IndexOf (value);
	bool IList.IsFixedSize => false;
	void ICollection.CopyTo (Array array, int index) { foreach (var item in this) array.SetValue (item, index++); }
	bool ICollection.IsSynchronized => false;
	object ICollection.SyncRoot => this;
}
