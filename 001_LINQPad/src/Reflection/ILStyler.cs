namespace LINQPad.Reflection;

/// <summary>
/// Writes IL and assembly text as HTML: text is encoded (in the styler's text style unless told to
/// ignore it), and can carry a tool tip.
/// </summary>
public class ILStyler
{
	/// <summary>The CSS class that text is written in, or null for none.</summary>
	public string TextStyle { get; set; }

	public virtual string EscapeText (string text, bool irgnoreTextStyle = false)
	{
		string encoded = System.Net.WebUtility.HtmlEncode (text ?? "");
		return irgnoreTextStyle || TextStyle == null ? encoded : $"<span class='{TextStyle}'>{encoded}</span>";
	}

	/// <summary>Wraps HTML in a span whose title is the tool tip (none if the tool tip is empty).</summary>
	public virtual string StyleWithToolTip (string html, string toolTip) =>
		string.IsNullOrEmpty (toolTip) ? html : $"<span title=\"{System.Net.WebUtility.HtmlEncode (toolTip)}\">{html}</span>";
}
