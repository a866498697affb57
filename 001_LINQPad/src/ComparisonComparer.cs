namespace LINQPad;

/// <summary>An IComparer that calls a Comparison delegate (for sorting methods that take an IComparer).</summary>
class ComparisonComparer<T> : IComparer<T>
{
	readonly Comparison<T> _comparison;

	public ComparisonComparer (Comparison<T> comparison) => _comparison = comparison ?? throw new ArgumentNullException (nameof (comparison));

	public int Compare (T x, T y) => _comparison (x, y);
}
