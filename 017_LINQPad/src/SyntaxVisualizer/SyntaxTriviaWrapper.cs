/*
 * Keeps one trivia (whitespace, comments, directives …) as a dynamic value, so its members bind at
 * run time against whatever language assembly supplied it. Structured trivia (a documentation
 * comment, a directive) has one child, the node of its structure; other trivia has none.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Windows.Media;
using LINQPad.UI;

namespace LINQPad.SyntaxVisualizer;

internal class SyntaxTriviaWrapper : SyntaxWrapper
{
	private readonly dynamic _trivia;

	public SyntaxTriviaWrapper(Assembly languageAssembly, object trivia, string typedPropName) : base(languageAssembly, trivia, typedPropName)
	{
		_trivia = trivia;
	}

	public override object GetSyntaxObject() => _trivia;

	public override bool IsTriviaOrStructuredTrivia => true;

	public override bool CanExpand() => _trivia.HasStructure;

	public override IEnumerable GetChildren()
	{
		if (!CanExpand()) yield break;

		yield return SyntaxWrapper.Get(_languageAssembly, _trivia.GetStructure());
	}

	public override Color GetTextColor() => ThemerX.GrayText;

	public override Color GraphNodeBackgroundColor => GetTextColor();
	public override Color GraphNodeOutlineColor => AmbientColor;

	public override dynamic GetSpan() => _trivia.Span;
	public override dynamic GetFullSpan() => _trivia.FullSpan;
	/// <summary>The trivia's text (ToString of a trivia gives its source text), with line breaks and tabs shown as symbols.</summary>
	public override string GetSourceText() => Escape((string) _trivia.ToString());
	/// <summary>Trivia is never missing: only nodes and tokens can be.</summary>
	public override bool GetIsMissing() => false;
}
