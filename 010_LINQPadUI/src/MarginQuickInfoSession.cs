/*
 * Gives a quick-info popup a placement rectangle over the "Line Number" margin at one fixed line.
 * On each Reposition it moves the popup to that rectangle, or closes the popup once the line has
 * no usable view line.
 */
using System.Windows;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Margins;

namespace LINQPad.UI;

class MarginQuickInfoSession : QuickInfoSession
{
	int _lineNumber;

	public MarginQuickInfoSession(int lineNumber) => _lineNumber = lineNumber;

	public Rect? GetLineNumberMarginPlacementRectangle(IEditorView view)
	{
		if (view == null) return null;

		var margin = view.Margins["Line Number"];
		// The stored line number is used with column 0 to look up the view line.
		var viewLine = view.GetViewLine(new QuaneniaSoftware.Text.TextPosition(_lineNumber, 0));

		if (margin != null && viewLine != null && viewLine.Visibility != TextViewLineVisibility.Excluded)
		{
			// The line's bounds are converted out of text-area coordinates, then X and Width are
			// replaced so the rectangle keeps the line's vertical position but takes the margin's
			// width.
			var bounds = view.TransformFromTextArea(viewLine.Bounds);
			bounds.X = 0;
			bounds.Width = margin.VisualElement.ActualWidth;
			return bounds;
		}
		else
			return null;
	}

	public override void Reposition()
	{
		if (IsOpen)
		{
			var bounds = GetLineNumberMarginPlacementRectangle(View);

			if (bounds.HasValue)
			{
				PlacementRectangle = bounds.Value;
			}
			else
			{
				// With no rectangle the popup closes, and the early return skips base.Reposition.
				Close(true);
				return;
			}
		}

		base.Reposition();
	}
}
