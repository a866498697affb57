/*
 * A horizontal panel for dialog buttons. Measuring sizes the right-side buttons first with the
 * full width, then fits the left-aligned buttons into whatever width remains. Arranging places
 * left buttons from the left edge and right buttons from the right edge in reverse order. It also
 * sets tab indexes counting up from 0 on the left and down from 1000 on the right, so tab order
 * follows child order. The OKCancel factories build an OK/Cancel pair whose OK click calls Accept
 * on the hosting DialogWindow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LINQPad.UI
{
    // Arranges its children horizontally. Any children with HorizontalAlignment=Left are placed on
    // the left; all others are placed on the right (shifted from the right edge leftwards)
    class ButtonPanel : Panel
    {
        /// <summary>
        /// Space between neighbouring visible buttons on one side; when both sides have buttons,
        /// twice this separates the two groups.
        /// </summary>
        public double Gap = WindowEx.StandardButtonGap;

        public static ButtonPanel OKCancel ()
        {
            Button _;
            
            // Discards the buttons and makes OK the default button.
            return OKCancel (out _, true);
        }
        
        public static ButtonPanel OKCancel (out Button btnOK, bool okIsDefault = false, string okText="OK", string defaultButton = null)
            => OKCancel (out btnOK, out var _, okIsDefault, okText, defaultButton);

        /// <summary>defaultButton names the default button by its text (the OK text or "Cancel"), as okIsDefault does for OK.</summary>
        public static ButtonPanel OKCancel (out Button btnOK, out Button btnCancel, bool okIsDefault = false, string okText="OK", string defaultButton = null)
        {
	        var result = new ButtonPanel ().AddChildren (
                btnOK     = new Button { Content = okText, IsDefault = okIsDefault || defaultButton == okText, VerticalAlignment = VerticalAlignment.Center },
                btnCancel = new Button { Content = "Cancel", IsCancel = true, IsDefault = defaultButton == "Cancel", VerticalAlignment = VerticalAlignment.Center });

            // An out parameter can't be used inside a lambda, so the button is copied to a local
            // first.
            var btn = btnOK;
            
			// The window is looked up when the click happens, so it is found wherever the panel
			// was placed; with no DialogWindow host the click does nothing here.
			btnOK.Click += (sender, args) => (Window.GetWindow (btn) as DialogWindow)?.Accept();

			return result;
        }

        public ButtonPanel()
        {
            this.WithMargin (top: 8);
        }

        protected override Size MeasureOverride (Size availableSize)
        {
            double height = 0, totalWidthLeft = 0, totalWidthRight = 0;
            bool anyLeftAligned = false, anyRightAligned = false;

            // Right-aligned (default) buttons get measured with the full available width
            foreach (UIElement child in Children)
                if (child.Visibility != Visibility.Collapsed && !IsLeftAligned (child))
                {
                    // A gap goes before every right-side button except the first one measured.
                    if (anyRightAligned) totalWidthRight += Gap;
                    anyRightAligned = true;

                    child.Measure (availableSize);
                    totalWidthRight += child.DesiredSize.Width;
                    height = Math.Max (height, child.DesiredSize.Height);
                }

            // Left-aligned buttons get measured with whatever room is left in the available space
            foreach (UIElement child in Children)
                if (child.Visibility != Visibility.Collapsed && IsLeftAligned (child))
                {
                    if (anyLeftAligned) totalWidthLeft += Gap;
                    anyLeftAligned = true;

                    // Width offered to a left button is what is left after the right buttons,
                    // earlier left buttons and the two separating gaps, clamped at 0; e.g. width
                    // 400, right 160, left so far 100, Gap 8 gives 400-160-100-16 = 124.
                    var size = new Size (Math.Max (0, availableSize.Width - totalWidthRight - totalWidthLeft - (anyRightAligned ? Gap * 2 : 0)), availableSize.Height);
                    child.Measure (size);
                    // A button that wants more than it was offered is counted only at the offered
                    // width.
                    totalWidthLeft += Math.Min (child.DesiredSize.Width, size.Width);
                    height = Math.Max (height, child.DesiredSize.Height);
                }

            // The doubled gap between the groups is counted only when both sides have visible
            // buttons.
            var totalWidth = totalWidthLeft + totalWidthRight + (anyLeftAligned & anyRightAligned ? Gap * 2 : 0);
            // Never asks for more than the available width, even if the buttons' total is larger.
            return new Size (Math.Min (totalWidth, availableSize.Width), height);
        }

        static bool IsLeftAligned (UIElement child) => child is FrameworkElement { HorizontalAlignment: HorizontalAlignment.Left };

        protected override Size ArrangeOverride (Size finalSize)
        {
            int currentTabIndex = 0;

			// Includes a trailing Gap per right button, e.g. two 75-wide buttons with Gap 8
			// reserve 166.
			double totalRightWidth = 0;

            foreach (UIElement child in Children)
            if (child.Visibility != Visibility.Collapsed)
                if (!IsLeftAligned (child))
                    totalRightWidth += child.DesiredSize.Width + Gap;

            // Left-aligned elements go on the left in sequence

            double currentX = 0;
            
            foreach (UIElement child in Children)
                if (IsLeftAligned (child))
                    if (child.Visibility != Visibility.Collapsed)
                    {
                        // Left buttons are clipped so they don't run into the width reserved for
                        // the right buttons.
                        var availableWidth = Math.Max (0, finalSize.Width - totalRightWidth - currentX);
						double childWidth = Math.Max (0, Math.Min (child.DesiredSize.Width, availableWidth));

						var rect = new Rect (currentX, 0, childWidth, finalSize.Height);

                        child.Arrange (rect);
                        currentX += Math.Min (finalSize.Width, rect.Width + Gap);
						if (child is Control c) c.TabIndex = currentTabIndex++;
                    }

            // Right-aligned elements get placed from the right in reverse order
            // (so that the last element, usually OK, gets placed at the very right)

            currentX = finalSize.Width;
            // Counting down from 1000 keeps right buttons after left ones in tab order, and
            // because they are placed in reverse, earlier children still get lower indexes.
            currentTabIndex = 1000;

            foreach (UIElement child in ReverseChildren())
                if (child.Visibility != Visibility.Collapsed)
					if (!IsLeftAligned (child))
					{
						// Only the distance to the left edge limits a right button, so it can be
						// squeezed to zero width or overlap left buttons.
						var availableWidth = currentX;
						double childWidth = Math.Max (0, Math.Min (child.DesiredSize.Width, availableWidth));

						var rect = new Rect (currentX - childWidth, 0, childWidth, finalSize.Height);

						child.Arrange (rect);
						currentX -= Math.Min (finalSize.Width, rect.Width + Gap);
						if (child is Control c) c.TabIndex = currentTabIndex--;
					}

            return finalSize;
        }

		/// <summary>
		/// Yields right-side children from last to first, so the first yielded lands at the right
		/// edge. On Mac, a last child that is a cancel-only button is held in okButton and yielded
		/// after the others. It is therefore placed leftmost in the right group.
		/// </summary>
		IEnumerable<UIElement> ReverseChildren ()
		{
			UIElement okButton = null;

			for (var i = Children.Count - 1; i >= 0; i--)
			{
				if (IsLeftAligned (Children[i])) continue;

				var element = Children[i];
				
				if (GlobalConstants.IsMac && i == Children.Count - 1 && element is Button { IsCancel: true, IsDefault: false })
					okButton = element;
				else
					yield return element;
			}
			
			if (okButton != null) 
				yield return okButton;
		}
	}
}
