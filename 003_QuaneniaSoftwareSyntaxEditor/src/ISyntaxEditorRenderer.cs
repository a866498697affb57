using System;
using System.Drawing;
using System.Windows.Forms;
using QuaneniaSoftware.WinUICore;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// Draws the parts of a <see cref="SyntaxEditor"/>.
	/// </summary>
	public interface ISyntaxEditorRenderer : IUIRenderer {
		void DrawEditorViewBorder(PaintEventArgs e, Rectangle bounds, EditorView view);
		void DrawEditorViewButtonLinkBackground(PaintEventArgs e, Rectangle bounds, EditorViewButtonLink link);
		void DrawEditorViewSplitButton(PaintEventArgs e, Rectangle bounds, EditorView view, Orientation orientation);
		void DrawIndicatorMarginBackground(PaintEventArgs e, Rectangle bounds, EditorView view);
		void DrawIndicatorMarginDisplayLine(PaintEventArgs e, Rectangle bounds, EditorView view, DocumentLine documentLine, DisplayLine displayLine);
		void DrawLineNumberMarginBackground(PaintEventArgs e, Rectangle bounds, EditorView view);
		void DrawLineNumberMarginDisplayLine(PaintEventArgs e, Rectangle bounds, EditorView view, DocumentLine documentLine, DisplayLine displayLine);
		void DrawScrollBarBlockBackground(PaintEventArgs e, Rectangle bounds, EditorView view);
		void DrawSelectionMarginBackground(PaintEventArgs e, Rectangle bounds, EditorView view);
		void DrawSelectionMarginDisplayLine(PaintEventArgs e, Rectangle bounds, EditorView view, DocumentLine documentLine, DisplayLine displayLine);
		void DrawSplitter(PaintEventArgs e, Rectangle bounds, SyntaxEditor syntaxEditor, Orientation orientation);
		void DrawTextAreaBackground(PaintEventArgs e, Rectangle bounds, EditorView view);
		void DrawTextAreaDisplayLinePost(PaintEventArgs e, Rectangle bounds, EditorView view, DocumentLine documentLine, DisplayLine displayLine);
		void DrawTextAreaDisplayLinePre(PaintEventArgs e, Rectangle bounds, EditorView view, DocumentLine documentLine, DisplayLine displayLine);
		void DrawUserMarginBackground(PaintEventArgs e, Rectangle bounds, EditorView view);
		void DrawUserMarginDisplayLine(UserMarginPaintEventArgs e, Rectangle bounds, EditorView view, DocumentLine documentLine, DisplayLine displayLine);
		void DrawWordWrapMarginBackground(PaintEventArgs e, Rectangle bounds, EditorView view);
		int EditorViewBorderWidth { get; }
		int MeasureLineNumberMarginWidth(Graphics g, SyntaxEditor syntaxEditor);
		Color SelectionFocusedBorderColor { get; }
		Color SelectionUnfocusedBorderColor { get; }
		Color TextAreaBackColor { get; }
		Color WordWrapGlyphColor { get; }
	}

}
