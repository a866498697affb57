/*
 * Fluent helpers for text blocks: they underline an access-key character, bind the foreground to
 * theme brushes, tie line height to font size, and set padding and fonts.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace LINQPad.UI;

static class TextBlockExtensions
{
	public static TextBlock UnderlineAccelerator(this TextBlock tb)
	{
		if (GlobalConstants.IsMac)
		{
			// On Mac every underscore is removed and nothing is underlined.
			tb.Text = tb.Text.Replace("_", "");
			return tb;
		}

		var text = tb.Text;
		var pos = text.IndexOf('_');

		// Only the first underscore counts. Example: "Save _As" has pos 5, giving the runs "Save
		// ", an underlined "A" and "s"; a trailing underscore as in "Ok_" leaves the text
		// unchanged.
		if (pos == -1 || pos == text.Length - 1)
			return tb;

		tb.Inlines.Clear();
		if (pos > 0)
			tb.Inlines.Add(new Run(text.Substring(0, pos)));

		tb.Inlines.Add(new Run(text.Substring(pos + 1, 1)) { TextDecorations = TextDecorations.Underline });

		if (pos < text.Length - 2)
			tb.Inlines.Add(new Run(text.Substring(pos + 2)));

		return tb;
	}

	public static TextBlock WithDefaultForeground(this TextBlock tb) => tb.BindToTheme(TextBlock.ForegroundProperty, "WindowTextBrush");

	public static TextBlock WithControlForeground(this TextBlock tb) => tb.BindToTheme(TextBlock.ForegroundProperty, "ControlTextBrush");

	public static TextBlock WithForegroundFromTheme(this TextBlock tb, string themeProperty) => tb.BindToTheme(TextBlock.ForegroundProperty, themeProperty);

	/// <summary>
	/// The brush key is chosen once, by the high-contrast setting at call time.
	/// </summary>
	public static TextBlock WithListItemForeground(this TextBlock tb) => tb.BindToTheme(TextBlock.ForegroundProperty, ThemerX.HighContrast ? "ListItemForegroundBrush" : "WindowTextBrush");

	public static TextBlock WithWrapping(this TextBlock tb)
	{
		tb.TextWrapping = TextWrapping.Wrap;
		return tb;
	}

	public static TextBlock WithLineHeightMultiple(this TextBlock tb, double multiple)
	{
		// Binding to the block's own FontSize keeps the line height in proportion when the font
		// size changes; a 12 point font with multiple 1.5 gives 18.
		tb.SetBinding(
			TextBlock.LineHeightProperty,
			new Binding
			{
				Source = tb,
				Path = new PropertyPath(TextBlock.FontSizeProperty),
				Converter = new MultiplierConverter(multiple)
			}
		);
		return tb;
	}

	class MultiplierConverter : IValueConverter
	{
		private readonly double _multiplier;

		public MultiplierConverter(double multiplier) => _multiplier = multiplier;

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => (double)value * _multiplier;

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
	}

	public static T AdjustPadding<T>(this T element) where T : TextBlock
	{
		// With an adjustment of 2, padding (0,1,0,0) becomes (0,0,0,4) and (0,5,0,0) becomes
		// (0,3,0,2), so top never goes negative and the top-plus-bottom total grows by at least
		// the adjustment.
		if (element.Padding.Top < ThemerX.TextBottomMarginAdjustment)
			element.Padding = new Thickness(element.Padding.Left, 0, element.Padding.Right, element.Padding.Bottom + ThemerX.TextBottomMarginAdjustment * 2);
		else
			element.Padding = new Thickness(element.Padding.Left, element.Padding.Top - ThemerX.TextBottomMarginAdjustment, element.Padding.Right, element.Padding.Bottom + ThemerX.TextBottomMarginAdjustment);

		return element;
	}

	public static T WithPadding<T>(this T element, double all) where T : TextBlock => element.WithPadding(all, all, all, all);
	public static T WithPadding<T>(this T element, double horizontal, double vertical) where T : TextBlock => element.WithPadding(horizontal, vertical, horizontal, vertical);

	/// <summary>
	/// A null side keeps the current padding for that side, so one side can change while the others
	/// stay.
	/// </summary>
	public static T WithPadding<T>(this T element,
		  double? left = null,
		  double? top = null,
		  double? right = null,
		  double? bottom = null) where T : TextBlock
	{

		if (element == null) throw new ArgumentNullException(nameof(element));
		element.Padding = new Thickness(
			left ?? element.Padding.Left,
			top ?? element.Padding.Top,
			right ?? element.Padding.Right,
			bottom ?? element.Padding.Bottom);
		return element;
	}

	public static T WithFont<T>(this T element, FontFamily fontFamily, double? fontSize = null) where T : TextBlock
	{
		if (element == null) throw new ArgumentNullException(nameof(element));
		element.FontFamily = fontFamily
			 ?? throw new ArgumentNullException(nameof(fontFamily));

		// Without a size, the current font size is kept.
		if (fontSize.HasValue) element.FontSize = fontSize.Value;
		return element;
	}
}
