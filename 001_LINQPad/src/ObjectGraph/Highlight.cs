namespace LINQPad.ObjectGraph
{
	/// <summary>
	/// A value shown highlighted (Util.Highlight): in HTML output through its CSS class and style, in a
	/// grid as the background colour of its row or cell ("highlight" class: yellow; or the style's
	/// background colour).
	/// </summary>
	public class Highlight : ISingleMetaGraphNodeGen
	{
		readonly object _content;

		/// <summary>The CSS class; "highlight" unless a style is given.</summary>
		public string Class { get; }

		/// <summary>CSS style, e.g. "background:lightgreen"; null for the class's look.</summary>
		public string Style { get; }

		public Highlight (object content, string style = null)
		{
			_content = content;
			Style = style;
			Class = string.IsNullOrEmpty (style) ? "highlight" : null;
		}

		public object GetContent () => _content;

		public override string ToString () => _content?.ToString () ?? "";
	}
}
