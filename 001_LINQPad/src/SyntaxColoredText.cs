namespace LINQPad;

/// <summary>The languages in which text can be shown syntax-coloured. (Smallest form for the explorer grid.)</summary>
public enum SyntaxLanguageStyle
{
	None, Xml, Json
}

/// <summary>Text that dumps syntax-coloured in a language. (Smallest form for the explorer grid.)</summary>
public class SyntaxColoredText
{
	public string Text { get; }
	public SyntaxLanguageStyle Language { get; }

	public SyntaxColoredText (string text, SyntaxLanguageStyle language)
	{
		Text = text;
		Language = language;
	}

	public override string ToString () => Text;
}
