/*
 * Keeps the token as a dynamic value, so its members bind at run time against whatever language
 * assembly supplied it. Children are produced lazily, leading trivia before trailing, each wrapped
 * through SyntaxWrapper.Get.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Windows.Media;
using LINQPad.UI;

namespace LINQPad.SyntaxVisualizer;

internal class SyntaxTokenWrapper : SyntaxWrapper
{
	/// <summary>
	/// Dynamic so that property and method calls resolve at run time.
	/// </summary>
	private readonly dynamic _token;

	public SyntaxTokenWrapper(Assembly languageAssembly, object token, string typedPropName) : base(languageAssembly, token, typedPropName)
	{
		_token = token;
	}

	public override object GetSyntaxObject() => _token;

	public override bool IsTriviaOrStructuredTrivia => _token.IsPartOfStructuredTrivia();

	public override bool CanExpand() => _token.HasLeadingTrivia || _token.HasTrailingTrivia;

	public override IEnumerable GetChildren()
	{
		// Without trivia the sequence is empty, so the children always agree with CanExpand.
		if (!CanExpand()) yield break;

		foreach (dynamic tr in _token.LeadingTrivia)
			yield return SyntaxWrapper.Get(_languageAssembly, tr);

		foreach (dynamic tr in _token.TrailingTrivia)
			yield return SyntaxWrapper.Get(_languageAssembly, tr);
	}

	public override Color GetTextColor() => ThemerX.RedText;

	/// <summary>
	/// Structured-trivia tokens swap fill and outline, drawn outlined in red rather than filled.
	/// </summary>
	public override Color GraphNodeBackgroundColor => _token.IsPartOfStructuredTrivia() ? AmbientColor : GetTextColor();
	public override Color GraphNodeOutlineColor => _token.IsPartOfStructuredTrivia() ? GetTextColor() : AmbientColor;
	/// <summary>
	/// A token with null or empty text shows its kind in parentheses instead; the cast turns the
	/// dynamic result into a string.
	/// </summary>
	public override string GetGraphText() => (string) (String.IsNullOrEmpty(_token.Text) ? "(" + GetKind() + ")" : TrimLength(_token.Text));

	public override dynamic GetSpan() => _token.Span;
	public override dynamic GetFullSpan() => _token.FullSpan;
	public override string GetSourceText() => Escape(_token.Text);
	public override bool GetIsMissing() => _token.IsMissing;
}
