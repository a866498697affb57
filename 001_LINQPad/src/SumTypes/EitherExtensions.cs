using LINQPad.SumTypes;

namespace LINQPad;

/// <summary>
/// The forms of Either's If and Match that the instance forms don't cover (found when those don't fit). In namespace
/// LINQPad, so that every file of the program sees them without importing LINQPad.SumTypes. The UI's files find the
/// error-first If of an Either with a ResponseError (LINQPad.UI.EitherExtensions) before these, being in a nearer
/// namespace.
/// </summary>
public static class EitherExtensions
{
	/// <summary>True when the value is a T2.</summary>
	public static bool If<T1, T2> (this Either<T1, T2> either, out T2 value) => either.If2 (out value);

	/// <summary>True when the value is a T2 (in last); else rest holds the T1.</summary>
	public static bool If<T1, T2> (this Either<T1, T2> either, out T2 last, out T1 rest)
	{
		either.If (out rest);
		return either.If2 (out last);
	}

	/// <summary>The same value, with a T1 turned into another T1 by f.</summary>
	public static Either<T1, T2, T3, T4> Match<T1, T2, T3, T4> (this Either<T1, T2, T3, T4> either, Func<T1, T1> f) =>
		either.Case == 1 ? f ((T1) either.Value) : either;

	/// <summary>The T1, with a T2 turned into a T1 by f.</summary>
	public static T1 Match<T1, T2> (this Either<T1, T2> either, Func<T2, T1> f) => either.If2 (out T2 v) ? f (v) : (T1) either.Value;
}
