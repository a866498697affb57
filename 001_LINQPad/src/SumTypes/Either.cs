namespace LINQPad.SumTypes;

/// <summary>
/// A value that is one of several types (e.g. a reply or an error), made by implicit conversion from any of them.
/// If(out x) tells whether the value is of x's type; the two-argument If(out a, out rest) splits off one type from the
/// rest: the last type (and of two types, the error, ResponseError, wherever it stands: see EitherExtensions); Match
/// folds one case into another, leaving an Either of one type fewer (or the plain value).
/// </summary>
public abstract class EitherBase
{
	/// <summary>Which of the types the value is (1 for T1 …).</summary>
	protected internal readonly int Case;
	public object Value { get; }

	protected EitherBase (int @case, object value) => (Case, Value) = (@case, value);

	/// <summary>True when the value is of case c, given in value (else value is default).</summary>
	protected bool Is<T> (int c, out T value)
	{
		value = Case == c ? (T) Value : default;
		return Case == c;
	}
}

public class Either<T1, T2> : EitherBase
{
	Either (int @case, object value) : base (@case, value) { }

	public static implicit operator Either<T1, T2> (T1 value) => new (1, value);
	public static implicit operator Either<T1, T2> (T2 value) => new (2, value);
	/// <summary>The same value, with the types the other way round.</summary>
	public static implicit operator Either<T1, T2> (Either<T2, T1> other) => other is null ? null : new (3 - other.Case, other.Value);

	public bool If (out T1 value) => Is (1, out value);
	internal bool If2 (out T2 value) => Is (2, out value);

	/// <summary>The T2, with a T1 turned into a T2 by f.</summary>
	public T2 Match (Func<T1, T2> f) => Is (1, out T1 v) ? f (v) : (T2) Value;
}

public class Either<T1, T2, T3> : EitherBase
{
	Either (int @case, object value) : base (@case, value) { }

	public static implicit operator Either<T1, T2, T3> (T1 value) => new (1, value);
	public static implicit operator Either<T1, T2, T3> (T2 value) => new (2, value);
	public static implicit operator Either<T1, T2, T3> (T3 value) => new (3, value);

	/// <summary>True when the value is a T3 (in last); else rest holds the T1 or T2.</summary>
	public bool If (out T3 last, out Either<T1, T2> rest)
	{
		rest = Case == 1 ? (T1) Value : Case == 2 ? (T2) Value : null;
		return Is (3, out last);
	}

	/// <summary>The same value, with a T2 turned into a T3 by f.</summary>
	public Either<T1, T3> Match (Func<T2, T3> f) => Case == 1 ? (T1) Value : Is (2, out T2 v) ? f (v) : (T3) Value;
}

public class Either<T1, T2, T3, T4> : EitherBase
{
	Either (int @case, object value) : base (@case, value) { }

	public static implicit operator Either<T1, T2, T3, T4> (T1 value) => new (1, value);
	public static implicit operator Either<T1, T2, T3, T4> (T2 value) => new (2, value);
	public static implicit operator Either<T1, T2, T3, T4> (T3 value) => new (3, value);
	public static implicit operator Either<T1, T2, T3, T4> (T4 value) => new (4, value);
	/// <summary>A value of one of the last three types.</summary>
	public static implicit operator Either<T1, T2, T3, T4> (Either<T2, T3, T4> rest) => rest is null ? null : new (rest.Case + 1, rest.Value);

	/// <summary>True when the value is a T4 (in last); else rest holds the T1, T2 or T3.</summary>
	public bool If (out T4 last, out Either<T1, T2, T3> rest)
	{
		rest = Case switch { 1 => (T1) Value, 2 => (T2) Value, 3 => (T3) Value, _ => null };
		return Is (4, out last);
	}

	/// <summary>The same value, with a T1 turned into a T2 by f.</summary>
	public Either<T2, T3, T4> Match (Func<T1, T2> f) => Case switch { 1 => f ((T1) Value), 2 => (T2) Value, 3 => (T3) Value, _ => (T4) Value };
}

public class Either<T1, T2, T3, T4, T5> : EitherBase
{
	Either (int @case, object value) : base (@case, value) { }

	public static implicit operator Either<T1, T2, T3, T4, T5> (T1 value) => new (1, value);
	public static implicit operator Either<T1, T2, T3, T4, T5> (T2 value) => new (2, value);
	public static implicit operator Either<T1, T2, T3, T4, T5> (T3 value) => new (3, value);
	public static implicit operator Either<T1, T2, T3, T4, T5> (T4 value) => new (4, value);
	public static implicit operator Either<T1, T2, T3, T4, T5> (T5 value) => new (5, value);

	/// <summary>The same value, with a T1 turned into a T2 by f.</summary>
	public Either<T2, T3, T4, T5> Match (Func<T1, T2> f) => Case switch { 1 => f ((T1) Value), 2 => (T2) Value, 3 => (T3) Value, 4 => (T4) Value, _ => (T5) Value };
}

/// <summary>The result of a method that has none to give, so that a call can stand in an expression.</summary>
public sealed class Nothing
{
	public static readonly Nothing Instance = new ();

	Nothing () { }

	/// <summary>Gives the value (after the call that returned Nothing has run).</summary>
	public T AndReturn<T> (T value) => value;
}
