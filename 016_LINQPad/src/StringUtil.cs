namespace LINQPad;

internal static class StringUtil
{
	public static string NullIfEmptyorWhitespace (string s) => string.IsNullOrWhiteSpace (s) ? null : s;
}
