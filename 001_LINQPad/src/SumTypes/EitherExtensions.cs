using LINQPad.SumTypes;

namespace LINQPad;

/// <summary>
/// The forms of Either's If and Match that go the other way (found when the instance forms don't fit). In namespace
/// LINQPad, so that every file of the program sees them without importing LINQPad.SumTypes.
/// </summary>
public static class EitherExtensions
{
	/// <summary>True when the value is a T2.</summary>
	public static bool If<T1, T2> (this Either<T1, T2> either, out T2 value) => either.If2 (out value);

	/// <summary>True when the value is a T1 (in first); else second holds the T2.</summary>
	public static bool If<T1, T2> (this Either<T1, T2> either, out T1 first, out T2 second) => !either.If (out second, out first);

	/// <summary>The T1, with a T2 turned into a T1 by f.</summary>
	public static T1 Match<T1, T2> (this Either<T1, T2> either, Func<T2, T1> f) => either.If2 (out T2 v) ? f (v) : (T1) either.Value;
}
