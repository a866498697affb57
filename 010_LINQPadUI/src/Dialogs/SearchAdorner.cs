/*
 * Draws a semi-transparent yellow outline, two pixels wide, around an adorned element as four
 * separate lines. The outline's top edge is moved down by the element's top margin and top
 * padding.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace LINQPad.UI.Dialogs;

public class SearchAdorner : Adorner
{
	public SearchAdorner( UIElement adornedElement) : base( adornedElement)
	{
	}
	
	protected override void OnRender( DrawingContext drawingContext)
	{
		var margin  = (AdornedElement as FrameworkElement)?.Margin  ?? default;
		var padding = (AdornedElement as Control         )?.Padding ?? default;
		
		var adornedElementRect = new Rect( AdornedElement.DesiredSize);
		
		IsHitTestVisible = true;
		var redPen = new Pen(Colors.Yellow.WithTransparency( 180).ToBrush(), 2);
		// For example, with a desired size of 100x20, margin top and bottom 2, and padding top and
		// bottom 1, the rectangle is X -2, Y 0+2+1-2=1, width 104, height 20-2-2-1+4=19.
		var rect   = new Rect( adornedElementRect.X - 2, adornedElementRect.Location.Y + margin.Top + padding.Top - 2, adornedElementRect.Width + 4, adornedElementRect.Height - margin.Top - margin.Bottom - padding.Bottom + 4);
		
		// Four lines trace the rectangle's edges, so the outline is drawn without a fill.
		drawingContext.DrawLine( redPen, rect.TopLeft, rect.TopRight);
		drawingContext.DrawLine( redPen, rect.TopRight, rect.BottomRight);
		drawingContext.DrawLine( redPen, rect.BottomRight, rect.BottomLeft);
		drawingContext.DrawLine( redPen, rect.BottomLeft, rect.TopLeft);
	}
}
