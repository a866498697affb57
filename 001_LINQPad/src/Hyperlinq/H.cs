namespace Hyperlinq;

/// <summary>
/// Factory methods for HTML elements.
/// </summary>
public static class H
{
	public static HElement span(Func<HAttributes, HAttributes> attributes, params object[] content) => new HElement("span", attributes, content);
}
