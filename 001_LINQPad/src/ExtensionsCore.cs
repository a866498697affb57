using System.Diagnostics.CodeAnalysis;

namespace LINQPad;

internal static class ExtensionsCore
{
	/// <summary>
	/// Accepts null on either side; two nulls compare equal.
	/// </summary>
	public static bool EqualsNoCaseOrdinal(this string s1, string s2)
	{
		return string.Equals(s1, s2, StringComparison.OrdinalIgnoreCase);
	}

	//////

	// Strings
	public static bool StartsWithOrdinal(this string s, string value, bool ignoreCase = false)
	{
		// Throws on a null receiver, unlike EqualsNoCaseOrdinal.
		return s.StartsWith(value, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
	}

	public static bool EndsWithOrdinal(this string s, string value, bool ignoreCase = false)
	{
		return s.EndsWith(value, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
	}

	//////

	public static Func<object> ToFunc(this Action a)
	{
		// Lets Action-based callers reuse the Func-based retry code; the wrapped result is always
		// null.
		return () => 
		{
			a();
			return null;
		};
	}

	//////

	// https://devblogs.microsoft.com/dotnet/configureawait-faq/
	public static System.Runtime.CompilerServices.ConfiguredTaskAwaitable CAF(this Task task) => task.ConfigureAwait(false);
	/// <summary>
	/// Every CAF overload resumes after await without returning to the captured context.
	/// </summary>
	public static System.Runtime.CompilerServices.ConfiguredTaskAwaitable<T> CAF<T>(this Task<T> task) =>	task.ConfigureAwait(false);

	public static System.Runtime.CompilerServices.ConfiguredValueTaskAwaitable CAF(this ValueTask task) => task.ConfigureAwait(false);
	public static System.Runtime.CompilerServices.ConfiguredValueTaskAwaitable<T> CAF<T>(this ValueTask<T> task) =>	task.ConfigureAwait(false);

	public static System.Runtime.CompilerServices.ConfiguredCancelableAsyncEnumerable<T> CAF<T>(this IAsyncEnumerable<T> source) => source.ConfigureAwait(false);

	/// <summary>Waits for the task, throwing its own exception rather than an AggregateException.</summary>
	public static void WaitEx(this Task task) => task.GetAwaiter().GetResult();

	/// <summary>Sortable date and time, e.g. 2024-03-05 14:07:09 (no time zone).</summary>
	public static string ToStringYmdHms(this DateTime dt) => dt.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
	/// <summary>Sortable date and time with the offset, e.g. 2024-03-05 14:07:09 +01:00.</summary>
	public static string ToStringYmdHms(this DateTimeOffset dto) => dto.ToString("yyyy-MM-dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture);

	public static int IndexOfOrdinal(this string s, string value, bool ignoreCase = false, int startIndex = 0)
	{
		return s.IndexOf(value, startIndex, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
	}

	//////

	// Sequences and values

	/// <summary>Each item with its position.</summary>
	public static IEnumerable<(T Item, int Index)> Indexify<T>(this IEnumerable<T> items) => items.Select((item, index) => (item, index));

	/// <summary>The function applied to the value (so that a value can flow on in an expression, e.g. after ?.).</summary>
	public static TResult Pipe<T, TResult>(this T value, Func<T, TResult> func) => func(value);

	public static T[] ArrayOfOne<T>(this T item) => [item];

	/// <summary>An array of the item; a null item gives an empty array unless includeNull.</summary>
	public static T[] Array<T>(this T item, bool includeNull) => item is null && !includeNull ? [] : [item];

	/// <summary>The value kept within min and max.</summary>
	public static double Constrain(this double value, double min, double max) => Math.Max(min, Math.Min(max, value));

	/// <summary>The version as major.minor, e.g. 10.0.</summary>
	public static string MajorMinorString(this Version version) => version.Major + "." + version.Minor;
}
