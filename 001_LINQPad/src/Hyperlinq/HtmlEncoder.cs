using System.Net;

namespace Hyperlinq;

public static class HtmlEncoder
{
	public static string Encode(string s) => WebUtility.HtmlEncode(s ?? "");

	/// <summary>
	/// Encodes the text and keeps its white space: line breaks become &lt;br&gt;, and runs of spaces and tabs stay.
	/// </summary>
	public static string EncodeWithWhitespace(string s) =>
		Encode(s).Replace("\r\n", "\n").Replace("\n", "<br>").Replace("\t", "&nbsp;&nbsp;&nbsp;&nbsp;").Replace("  ", "&nbsp; ");
}
