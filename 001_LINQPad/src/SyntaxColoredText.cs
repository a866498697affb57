namespace LINQPad;

/// <summary>The languages that syntax-coloured text can be shown in (None: plain text).</summary>
public enum SyntaxLanguageStyle
{
	None,
	CSharp,
	JavaScript,
	Sql,
	Xml,
	Xaml,
	Json,
	Css,
	Html
}

/// <summary>
/// Text with the language it is to be coloured in. Dumping one shows it in a read-only, syntax-coloured editor
/// (017 SimpleSyntaxEditor); elsewhere it stands for its text.
/// </summary>
public class SyntaxColoredText
{
	public string Text { get; }
	public SyntaxLanguageStyle Language { get; }

	public SyntaxColoredText (string text, SyntaxLanguageStyle language)
	{
		Text = text ?? "";
		Language = language;
	}

	public override string ToString () => Text;
}
