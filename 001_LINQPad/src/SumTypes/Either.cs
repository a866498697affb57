namespace LINQPad.SumTypes;

/// <summary>A value that is one of two types (e.g. a reply or an error), made by implicit conversion from either.</summary>
public readonly struct Either<T1, T2>
{
	public object Value { get; }

	Either (object value) => Value = value;

	public static implicit operator Either<T1, T2> (T1 value) => new (value);
	public static implicit operator Either<T1, T2> (T2 value) => new (value);
}
