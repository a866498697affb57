/*
 * Hands out a list as read-only without copying it: callers see IReadOnlyList and cannot cast back
 * to add items.
 */
using System.Collections;

namespace SqlParser.Core;

internal sealed class ReadOnlyListWrapper<T>(List<T> list) : IReadOnlyList<T>
{
    private readonly List<T> _list = list ?? throw new ArgumentNullException(nameof(list));

    public T this[int index] => _list[index];

    public int Count => _list.Count;

    public IEnumerator<T> GetEnumerator() => _list.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
