// Stands in for the suite's QuaneniaSoftware.Windows.Controls.SyntaxEditor.Primitives.EditorLineNumberMargin, the
// editor margin that shows line numbers. Here a control that draws the numbers 1..LineCount, one per LineHeight.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor.Primitives
{
	public class EditorLineNumberMargin : Control
	{
		public int LineCount { get; set; }
		public double LineHeight { get; set; } = 16;

		protected override void OnRender (DrawingContext drawingContext)
		{
			base.OnRender (drawingContext);
			var typeface = new Typeface (FontFamily, FontStyle, FontWeight, FontStretch);
			double dpi = VisualTreeHelper.GetDpi (this).PixelsPerDip;
			for (int line = 1; line <= LineCount; line++)
			{
				var text = new FormattedText (line.ToString (CultureInfo.CurrentCulture), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, FontSize, Foreground ?? Brushes.Gray, dpi);
				drawingContext.DrawText (text, new Point (ActualWidth - Padding.Right - text.Width, (line - 1) * LineHeight));
			}
		}
	}
}
