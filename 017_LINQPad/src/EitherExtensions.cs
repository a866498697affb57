using LINQPad.SumTypes;

namespace LINQPad.UI;

/// <summary>
/// If for an Either of a value and an error, which gives the error first (if (response.If (out var error, out var
/// reply)) return error;), wherever it stands among the two types. In namespace LINQPad.UI, so that the UI's files find
/// it before the general form (LINQPad.EitherExtensions, which gives the last type first).
/// </summary>
static class EitherExtensions
{
	/// <summary>True when the value is the error (in error); else value holds the T.</summary>
	public static bool If<T> (this Either<T, ResponseError> either, out ResponseError error, out T value)
	{
		either.If (out value);
		return either.If2 (out error);
	}

	public static bool If<T> (this Either<ResponseError, T> either, out ResponseError error, out T value)
	{
		either.If2 (out value);
		return either.If (out error);
	}
}
