/*
 * Wraps one syntax node through dynamic binding, so the compiler library is only needed at run
 * time. Children are produced lazily from the node's child nodes and tokens, and each is tagged
 * with the public property that holds it.
 */
using System.Collections;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using LINQPad.UI;

namespace LINQPad.SyntaxVisualizer;

class SyntaxNodeWrapper : SyntaxWrapper
{
	static int _instanceCount;
	readonly dynamic _node;
	readonly int _instance;

	public SyntaxNodeWrapper(Assembly languageAssembly, dynamic node, string? typedPropName) : base(languageAssembly, (object)node, typedPropName)
	{
		// The shared counter goes up before it is assigned, so the first wrapper shows #1 and the
		// third #3.
		_instance = _instanceCount = _instanceCount + 1;
		_node = node;
	}

	public override object GetSyntaxObject() => _node;

	public override bool CanExpand() => _node.ChildNodesAndTokens().Count > 0;

	public override bool IsTriviaOrStructuredTrivia => _node.IsPartOfStructuredTrivia();

	public override IEnumerable GetChildren()
	{
		if (!CanExpand()) yield break;

		var props = ((Type)_node.GetType()).GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy);
		var propDict = props
			.Where(p => p.PropertyType.Is("Microsoft.CodeAnalysis.SyntaxNode", "Microsoft.CodeAnalysis.SyntaxToken"))
			.Select(p => new { p.Name, Value = p.GetValue(_node) })
			.Where(p => p.Value != null)
			.GroupBy(p => (object)p.Value)
			.ToDictionary(g => g.Key, g => g.First().Name);

		foreach (var child in _node.ChildNodesAndTokens())
		{
			// Unwraps the child to its node or token so it matches the dictionary keys; an
			// unmatched child gets a null name.
			yield return Get(_languageAssembly, child, propDict.GetValueOrDefault((object)(child.IsNode ? child.AsNode() : child.AsToken())));
		}
	}

	public override Color GetTextColor()
		=> ThemerX.BlueText;

	/// <summary>
	/// Structured trivia swaps the fill and outline colours.
	/// </summary>
	public override Color GraphNodeBackgroundColor => _node.IsPartOfStructuredTrivia() ? AmbientColor : GetTextColor();

	public override Color GraphNodeOutlineColor => _node.IsPartOfStructuredTrivia() ? GetTextColor() : AmbientColor;

	public override object GetSpan() => _node.Span;

	public override object GetFullSpan() => _node.FullSpan;

	public override bool GetIsMissing() => _node.IsMissing;

	public override string GetSourceText() => "";

	public override string ToString()
	{
		return $"{GetType().Name} #{_instance}";
	}
}
