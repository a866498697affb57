/*
 * Shows proposed inserted lines as a read-only, themed rich text box inside a border, and defines
 * two light-bulb indicators for the editor's indicator margin. The element copies the editor's
 * line height and fixed-width font so the inserted text lines up with the real lines. It shifts
 * its text against the editor's horizontal scroll through UpdateTextMargin, which the adornment
 * manager calls again on layout changes. One indicator opens the code-fix smart tag when clicked.
 * The other only draws a bulb for a note.
 */
using QuaneniaSoftware.Windows.Controls.SyntaxEditor;
using QuaneniaSoftware.Windows.Input;
using QuaneniaSoftware.Windows.Themes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace LINQPad.UI.EditorTagging;

class ProposedInsertionElement : Border
{
	public readonly IEditorView View;
	RichTextBox txtInserted;

	public ProposedInsertionElement(ITextViewLine viewLine, string text)
	{
		View = viewLine.View;

		// The fixed 10000 page width keeps long lines from wrapping, so each inserted line stays
		// one editor line high.
		Child = txtInserted = new RichTextBox
		{
			Document = new FlowDocument { LineHeight = View.DefaultLineHeight, PageWidth = 10000, PagePadding = new Thickness(0) },
			VerticalAlignment = VerticalAlignment.Top,
			IsReadOnly = true,
			BorderThickness = new Thickness(0),
			FontFamily = ThemerX.FixedFontFamily,
			Padding = new Thickness(0),
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto
		}
		.BindToTheme(Control.ForegroundProperty, "WindowTextBrush")
		.BindToTheme(Control.BackgroundProperty, "LinesInsertedBrush");

		// The range drops the last character of text, so text must hold at least one character.
		txtInserted.Document.AddChildren(
			new Paragraph(new Run(ChangesPanelBase.ConvertTabsToSpace(text[..^1]))) { Padding = new Thickness(), Margin = new Thickness() }
		);

		ThemeProperties.SetUseBackgroundStates(txtInserted, false);
		// Swallowing text input blocks typing on top of IsReadOnly, and the caret can still move.
		txtInserted.PreviewTextInput += (s, e) => e.Handled = true; // disable typing

		UpdateTextMargin();
	}

	/// <summary>
	/// A negative left margin scrolls the text with the editor; for example, a horizontal scroll of
	/// 40 gives a margin of -45.
	/// </summary>
	public void UpdateTextMargin() => txtInserted?.SetMargin(-View.ScrollState.HorizontalAmount - 5);
}

class CodeFixBulbLineIndicator : BulbLineIndicator
{
	public CodeFixBulbLineIndicator(LINQPad.LanguageServices.SuggestionKind kind) : base(AllCommands.ShowCodeFixes.GetGestureString() + " for refactorings and fixes", kind) {}

	public override bool OnClick(InputPointerButtonKind buttonKind)
	{
		// Queued at background priority on the dispatcher; only a left click shows the menu, and
		// other buttons just activate the tag.
		DispatcherExtensions.RunBackground(() => MainForm.Instance?.CurrentQueryControl.ActivateSmartTag(lightTagsOnly: true, showMenu: buttonKind == InputPointerButtonKind.Left));

		return true;
	}
}

internal class NoteBulbLineIndicator(string note, int line) : BulbLineIndicator(note, LINQPad.LanguageServices.SuggestionKind.LINQPadSpecific)
{
	public readonly int Line = line;

	/// <summary>
	/// Clicks on a note indicator do nothing.
	/// </summary>
	public override bool OnClick(InputPointerButtonKind buttonKind) => true;
	public override void DrawGlyph(QuaneniaSoftware.Windows.Controls.SyntaxEditor.Implementation.TextViewDrawContext context, ITextViewLine viewLine, QuaneniaSoftware.Text.Tagging.TagSnapshotRange<QuaneniaSoftware.Text.Tagging.IIndicatorTag> tagRange, Rect bounds)
	{
		var imageLocation = GetLocation(bounds);
		context.DrawImage(imageLocation, WpfImages.LightBulb);
	}
}
