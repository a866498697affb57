/*
 * A SQL syntax editor with a single pane, no splitting or outlining margin, scroll bars only when
 * needed, a 4-unit top padding, and border and background brushes bound to theme keys.
 */
using QuaneniaSoftware.Windows.Controls.SyntaxEditor;
using LINQPad.LanguageServices;
using LINQPad.UI.Lexing;

namespace LINQPad.UI;

internal class SqlEditor : CustomSyntaxEditor
{
	public SqlEditor() : base(true)
	{
		CanSplitHorizontally = false;
		IsOutliningMarginVisible = false;
		HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
		VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
		Padding = new Thickness(0, 4, 0, 0);
		Background = SelectionMarginBackground = Background;
		Document = new CustomDocument();
		Document.Language = LanguageLoaderUI.GetLanguage("Sql");
		
		// One point smaller than the theme's fixed-width font size.
		FontSize = ThemerX.FixedFontSize - 1;
		
		this.BindToTheme(SyntaxEditor.BorderBrushProperty, nameof(ThemeDictionaryX.BorderBrushMainWindow));
		this.BindToTheme(BackgroundProperty, nameof(ThemeDictionaryX.SqlToLinqBackgroundBrush));
		this.BindToTheme(SelectionMarginBackgroundProperty, nameof(ThemeDictionaryX.SqlToLinqBackgroundBrush));
	}
}
