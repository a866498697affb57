namespace LINQPad;

internal static class StringUtil
{
	public static string NullIfEmptyorWhitespace (string s) => string.IsNullOrWhiteSpace (s) ? null : s;
	public static string NullIfEmpty (this string s) => string.IsNullOrEmpty (s) ? null : s;

	/// <summary>The text with the prefix before it, or with the suffix after it; empty (or null) text stays as it is.</summary>
	public static string PrefixWithIfNotEmpty (this string s, string prefix) => string.IsNullOrEmpty (s) ? s : prefix + s;
	public static string SuffixWithIfNotEmpty (this string s, string suffix) => string.IsNullOrEmpty (s) ? s : s + suffix;

	public static string StringJoin (this IEnumerable<string> items, string separator) => string.Join (separator, items);

	/// <summary>The English plural of a (type) name: Customer → Customers, Category → Categories.</summary>
	public static string GetPluralName (string name) => string.IsNullOrEmpty (name) ? name : Humanizer.InflectorExtensions.Pluralize (name, false);

	/// <summary>The text cut to maxLength characters, with "..." added when it was cut.</summary>
	public static string LimitLength (string s, int maxLength) => s == null || s.Length <= maxLength ? s : s.Substring (0, maxLength) + "...";
	/// <summary>
	/// The text cut to at most maxLength characters; with addEllipsis, its last ellipsisLength characters become dots
	/// when it was cut (so the result still fits maxLength).
	/// </summary>
	public static string TrimTo (string s, int maxLength, bool addEllipsis, int ellipsisLength)
	{
		if (s == null || s.Length <= maxLength) return s;
		if (!addEllipsis || ellipsisLength <= 0) return s.Substring (0, maxLength);
		ellipsisLength = Math.Min (ellipsisLength, maxLength);
		return s.Substring (0, maxLength - ellipsisLength) + new string ('.', ellipsisLength);
	}
}
