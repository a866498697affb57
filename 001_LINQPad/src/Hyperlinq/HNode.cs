namespace Hyperlinq;

/// <summary>
/// A node of an HTML tree.
/// </summary>
public abstract class HNode
{
	public virtual IEnumerable<HNode> Children => null;

	/// <summary>The HTML of a node (elements with their attributes, encoded text), or of any other object as text.</summary>
	public static string ToHtml(object o) => o switch
	{
		HRaw raw => raw.Html,
		HText text => HtmlEncoder.EncodeWithWhitespace(text.Text),
		HElement e => "<" + e.Name + string.Concat(e.Attributes.Values.Select(a => " " + a.Key + "=\"" + HtmlEncoder.Encode(a.Value) + "\""))
			+ ">" + string.Concat(e.Children.Select(ToHtml)) + "</" + e.Name + ">",
		null => "null",
		_ => HtmlEncoder.EncodeWithWhitespace(o.ToString())
	};
}
