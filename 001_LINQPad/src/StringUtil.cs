namespace LINQPad;

internal static class StringUtil
{
	public static string NullIfEmptyorWhitespace (string s) => string.IsNullOrWhiteSpace (s) ? null : s;

	/// <summary>The English plural of a (type) name: Customer → Customers, Category → Categories.</summary>
	public static string GetPluralName (string name) => string.IsNullOrEmpty (name) ? name : Humanizer.InflectorExtensions.Pluralize (name, false);

	/// <summary>The text cut to maxLength characters, with "..." added when it was cut.</summary>
	public static string LimitLength (string s, int maxLength) => s == null || s.Length <= maxLength ? s : s.Substring (0, maxLength) + "...";
}
