/*
 * A WPF scroll viewer that stacks children in one direction and scrolls only along that direction.
 * Ctrl+mouse-wheel zooms the font. The zoomed size is stored in a static field, so containers
 * created later start at the last zoom level.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LINQPad.UI {
	class ScrollableStackContainer : ScrollViewer {
		static double _fontSize = double.NaN;
		
		readonly StackPanel _content = new StackPanel { Margin = new Thickness (3) };
		
		public readonly Orientation Orientation;
		
		public ScrollableStackContainer (Orientation orientation = Orientation.Vertical)
		{
			if (!double.IsNaN (_fontSize))
				FontSize = _fontSize;
				
			_content.Orientation = Orientation = orientation;
			
			Content = _content;
			
			// Item-based scrolling is enabled only for the vertical stack.
			CanContentScroll = orientation == Orientation.Vertical;

			if (orientation == Orientation.Vertical)
			{
				VerticalScrollBarVisibility   = ScrollBarVisibility.Auto;
				HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
			}
			else
			{
				VerticalScrollBarVisibility   = ScrollBarVisibility.Disabled;
				HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
			}

			Background = Brushes.White;
			UseLayoutRounding = true;
		}

		public void AddChild (UIElement e) => _content.Children.Add (e);
		
		protected override void OnMouseWheel (MouseWheelEventArgs e)
		{
			if (Keyboard.IsKeyDown (Key.LeftCtrl) || Keyboard.IsKeyDown (Key.RightCtrl))
			{
				// With a Delta of 120, the step is 1.2. At size 20 it doubles to 2.4, giving 22.4.
				// Results are clamped to 5–100.
				var diff = e.Delta / 100.0;
				if (FontSize > 25) diff *= 3; else if (FontSize > 16) diff *= 2;
				FontSize = _fontSize = System.Math.Max (5d, System.Math.Min (100d, FontSize + diff));
			}

			base.OnMouseWheel (e);
		}
	}
}
