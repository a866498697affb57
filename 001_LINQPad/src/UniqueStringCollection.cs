using System.Collections;

namespace LINQPad;

/// <summary>A list of strings without duplicates, in the order first added.</summary>
public class UniqueStringCollection : IEnumerable<string>
{
	readonly List<string> _items = new ();
	readonly HashSet<string> _set = new ();

	public UniqueStringCollection () { }
	public UniqueStringCollection (IEnumerable<string> items) => AddRange (items);

	public bool Add (string item)
	{
		if (item == null || !_set.Add (item)) return false;
		_items.Add (item);
		return true;
	}

	public void AddRange (IEnumerable<string> items)
	{
		foreach (var item in items ?? []) Add (item);
	}

	public bool Remove (string item) => item != null && _set.Remove (item) && _items.Remove (item);

	public void RemoveRange (IEnumerable<string> items)
	{
		foreach (var item in items ?? []) Remove (item);
	}

	public bool Contains (string item) => item != null && _set.Contains (item);
	public int Count => _items.Count;

	public IEnumerator<string> GetEnumerator () => _items.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator () => GetEnumerator();
}
