namespace Hyperlinq;

/// <summary>
/// An HTML element with attributes and content. Content objects that are not nodes become text.
/// </summary>
public class HElement : HNode
{
	public readonly string Name;
	public readonly HAttributes Attributes = new HAttributes();
	readonly List<HNode> _children = new List<HNode>();

	public override IEnumerable<HNode> Children => _children;

	public HElement(string name, Func<HAttributes, HAttributes> attributes = null, params object[] content)
	{
		Name = name;
		attributes?.Invoke(Attributes);
		foreach (var item in content ?? Array.Empty<object>())
			_children.Add(item as HNode ?? new HText(item?.ToString()));
	}
}

public class HText : HNode
{
	public readonly string Text;
	public HText(string text) => Text = text;
}

/// <summary>HTML markup kept as it is.</summary>
public class HRaw : HNode
{
	public readonly string Html;
	public HRaw(string html) => Html = html;
}

public class HAttributes
{
	public readonly Dictionary<string, string> Values = new Dictionary<string, string>();

	public HAttributes style(string value)
	{
		Values["style"] = value;
		return this;
	}
}
