using System.Collections;

namespace LINQPad.UI;

/// <summary>
/// A typed list over an untyped one (such as an ItemsControl's Items): reads cast the items, writes
/// go straight through.
/// </summary>
internal class TypedCollectionProxy<T> : IList<T>
{
	readonly IList _list;

	public TypedCollectionProxy (IList list) => _list = list;

	public T this[int index] { get => (T)_list[index]; set => _list[index] = value; }
	public int Count => _list.Count;
	public bool IsReadOnly => _list.IsReadOnly;
	public void Add (T item) => _list.Add (item);
	public void AddRange (IEnumerable<T> items) { foreach (var item in items) _list.Add (item); }
	public void Insert (int index, T item) => _list.Insert (index, item);
	public bool Remove (T item)
	{
		if (!_list.Contains (item)) return false;
		_list.Remove (item);
		return true;
	}
	public void RemoveAt (int index) => _list.RemoveAt (index);
	/// <summary>Removes the items that match; returns how many went.</summary>
	public int RemoveAll (Predicate<T> match)
	{
		var toRemove = this.Where (x => match (x)).ToArray();
		foreach (var item in toRemove) _list.Remove (item);
		return toRemove.Length;
	}
	public void Clear() => _list.Clear();
	public bool Contains (T item) => _list.Contains (item);
	public int IndexOf (T item) => _list.IndexOf (item);
	public void CopyTo (T[] array, int arrayIndex) => _list.CopyTo (array, arrayIndex);
	public IEnumerator<T> GetEnumerator() => _list.Cast<T>().GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
