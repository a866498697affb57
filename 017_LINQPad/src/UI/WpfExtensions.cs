/*
 * Fluent helpers for building WPF element trees in code: colours and brushes, layout (children,
 * margins, alignment, re-parenting), text blocks, theme bindings and images. Each layout helper
 * returns the element it was given, so a tree reads as one chained expression.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace LINQPad.UI
{
	static class WpfExtensions
	{
		#region Colours and brushes

		/// <summary>A solid brush of the colour, frozen unless frozen is false (to animate or change it later).</summary>
		public static SolidColorBrush ToBrush (this Color color, bool frozen = true) => frozen ? new SolidColorBrush (color).Frozen () : new SolidColorBrush (color);

		/// <summary>The colour with the given alpha (0 = fully transparent, 255 = opaque).</summary>
		public static Color WithTransparency (this Color color, byte alpha) => Color.FromArgb (alpha, color.R, color.G, color.B);

		/// <summary>Mixes in ratio of the second colour: 0 gives color, 1 gives blendWith, 0.5 the average.</summary>
		public static Color Blend (this Color color, Color blendWith, double ratio)
		{
			ratio = Math.Clamp (ratio, 0, 1);
			byte mix (byte a, byte b) => (byte) Math.Round (a + (b - a) * ratio);
			return Color.FromArgb (mix (color.A, blendWith.A), mix (color.R, blendWith.R), mix (color.G, blendWith.G), mix (color.B, blendWith.B));
		}

		public static System.Drawing.Color ToDrawingColor (this Color color) => System.Drawing.Color.FromArgb (color.A, color.R, color.G, color.B);

		/// <summary>Freezes the object (where it can be frozen) so it can be shared across threads, and returns it.</summary>
		public static T Frozen<T> (this T freezable) where T : Freezable
		{
			if (freezable.CanFreeze) freezable.Freeze ();
			return freezable;
		}

		public static T WithFreeze<T> (this T freezable) where T : Freezable => freezable.Frozen ();

		#endregion

		#region Layout

		/// <summary>
		/// Adds the children in order; null entries are skipped, and a string becomes a TextBlock.
		/// </summary>
		public static T AddChildren<T> (this T panel, params object[] children) where T : Panel
		{
			foreach (var child in children)
				if (child != null)
					panel.Children.Add (child as UIElement ?? child.ToString ().ToTextBlock ());
			return panel;
		}

		/// <summary>Makes the element the decorator's (e.g. a Border's) child.</summary>
		public static T AddChildren<T> (this T decorator, UIElement child) where T : Decorator
		{
			decorator.Child = child;
			return decorator;
		}

		/// <summary>The same padding on all four sides of a control (Label, Button …).</summary>
		public static T WithPadding<T> (this T control, double all) where T : Control
		{
			control.Padding = new Thickness (all);
			return control;
		}

		/// <summary>Inserts the children from the given index on, in order; null entries are skipped.</summary>
		public static T InsertChildren<T> (this T panel, int index, params UIElement[] children) where T : Panel
		{
			foreach (var child in children)
				if (child != null)
					panel.Children.Insert (index++, child);
			return panel;
		}

		/// <summary>Sets the sides given; the others keep their current margin.</summary>
		public static T WithMargin<T> (this T element, double? left = null, double? top = null, double? right = null, double? bottom = null) where T : FrameworkElement
		{
			var m = element.Margin;
			element.Margin = new Thickness (left ?? m.Left, top ?? m.Top, right ?? m.Right, bottom ?? m.Bottom);
			return element;
		}

		public static T LeftAligned<T> (this T element) where T : FrameworkElement
		{
			element.HorizontalAlignment = HorizontalAlignment.Left;
			return element;
		}

		public static T VerticallyCentered<T> (this T element) where T : FrameworkElement
		{
			element.VerticalAlignment = VerticalAlignment.Center;
			return element;
		}

		/// <summary>Runs the action on the object (e.g. to set a property inside a chain), and returns the object.</summary>
		public static T With<T> (this T obj, Action<T> action)
		{
			action (obj);
			return obj;
		}

		/// <summary>
		/// Moves the element under a new parent (a Decorator such as Border, a Panel, or a ContentControl),
		/// detaching it from its current one first. Nothing happens when it is already there.
		/// </summary>
		public static void SetParent (this FrameworkElement element, FrameworkElement newParent)
		{
			var oldParent = element.Parent;
			if (oldParent == newParent) return;

			switch (oldParent)
			{
				case Decorator d: d.Child = null; break;
				case Panel p: p.Children.Remove (element); break;
				case ContentControl c: c.Content = null; break;
				case null: break;
				default: throw new InvalidOperationException ("Cannot detach the element from a " + oldParent.GetType ().Name + ".");
			}

			switch (newParent)
			{
				case Decorator d: d.Child = element; break;
				case Panel p: p.Children.Add (element); break;
				case ContentControl c: c.Content = element; break;
				default: throw new ArgumentException ("Cannot place an element into a " + newParent?.GetType ().Name + ".", nameof (newParent));
			}
		}

		public static Visibility VisibleOrCollapsed (this bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

		#endregion

		#region Text

		static readonly Regex _uriPattern = new (@"https?://[^\s""'<>]+[^\s""'<>.,;:!?)]", RegexOptions.IgnoreCase);

		/// <summary>
		/// A TextBlock for the text. lineBreaks lets it wrap onto several lines; bold sets a bold weight;
		/// lineSpacing sets the line height as a multiple of the font size; fontSize sets the size (null keeps the
		/// inherited one). Unless orPlainText is set, web
		/// addresses in the text become links that open the browser.
		/// </summary>
		public static TextBlock ToTextBlock (this string text, bool lineBreaks = false, bool bold = false, double? lineSpacing = null, bool orPlainText = false, double? fontSize = null)
		{
			var tb = new TextBlock ();
			if (fontSize != null) tb.FontSize = fontSize.Value;
			if (lineBreaks) tb.TextWrapping = TextWrapping.Wrap;
			if (bold) tb.FontWeight = FontWeights.Bold;
			if (lineSpacing != null)
			{
				tb.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
				tb.LineHeight = tb.FontSize * lineSpacing.Value;
			}

			text ??= "";
			if (orPlainText)
			{
				tb.Text = text;
				return tb;
			}

			int pos = 0;
			foreach (Match m in _uriPattern.Matches (text))
			{
				if (m.Index > pos) tb.Inlines.Add (new Run (text.Substring (pos, m.Index - pos)));
				string uri = m.Value;
				var link = new Hyperlink (new Run (uri));
				link.Click += (_, _) => Web.WebHelper.LaunchBrowser (uri);
				tb.Inlines.Add (link);
				pos = m.Index + m.Length;
			}
			if (pos < text.Length) tb.Inlines.Add (new Run (text.Substring (pos)));
			return tb;
		}

		#endregion

		#region Bindings

		/// <summary>
		/// Binds the property to the ThemerX property of that name, so it follows theme changes
		/// (ThemerX raises StaticPropertyChanged); the converter, if any, converts the theme value.
		/// </summary>
		public static T BindToTheme<T> (this T element, DependencyProperty prop, string propertyName, IValueConverter converter = null) where T : FrameworkElement
		{
			var themeProperty = typeof (ThemerX).GetProperty (propertyName) ?? throw new ArgumentException ("ThemerX has no property " + propertyName + ".", nameof (propertyName));
			element.SetBinding (prop, new Binding { Path = new PropertyPath (themeProperty), Mode = BindingMode.OneWay, Converter = converter });
			return element;
		}

		/// <summary>Takes the property's value from the resource of that key (and follows changes of it).</summary>
		public static T BindToResource<T> (this T element, DependencyProperty prop, object resourceKey) where T : FrameworkElement
		{
			element.SetResourceReference (prop, resourceKey);
			return element;
		}

		/// <summary>A null binding is ignored.</summary>
		public static T AddBinding<T> (this T element, DependencyProperty prop, Binding binding) where T : FrameworkElement
		{
			if (binding != null)
				element.SetBinding (prop, binding);
			return element;
		}

		/// <summary>Sets how text is formatted (Ideal or Display); null goes back to the inherited setting.</summary>
		public static T WithTextFormattingMode<T> (this T element, TextFormattingMode? mode) where T : DependencyObject
		{
			if (mode == null)
				element.ClearValue (TextOptions.TextFormattingModeProperty);
			else
				TextOptions.SetTextFormattingMode (element, mode.Value);
			return element;
		}

		/// <summary>
		/// Display formatting (sharper glyphs, snapped to pixels) at 96 dpi, where Ideal text looks blurred;
		/// Ideal formatting at higher DPI.
		/// </summary>
		public static T WithTextFormattingMode<T> (this T element, DpiScale dpi) where T : DependencyObject =>
			element.WithTextFormattingMode (dpi.DpiScaleX <= 1 ? TextFormattingMode.Display : TextFormattingMode.Ideal);

		#endregion

		#region Misc

		/// <summary>
		/// The topmost element under the point (in the visual's coordinates) that is visible and can be hit;
		/// null when there is none.
		/// </summary>
		public static DependencyObject HitTestForReal (this Visual visual, Point point)
		{
			DependencyObject hit = null;
			VisualTreeHelper.HitTest (visual,
				d => d is UIElement { IsVisible: false } ? HitTestFilterBehavior.ContinueSkipSelfAndChildren : HitTestFilterBehavior.Continue,
				r =>
				{
					hit = r.VisualHit;
					return HitTestResultBehavior.Stop;
				},
				new PointHitTestParameters (point));
			return hit;
		}

		/// <summary>Ignores the value and returns result (to turn a call into an expression of another type).</summary>
		public static TResult AndReturn<T, TResult> (this T _, TResult result) => result;

		public static void AddRange<T> (this ICollection<T> collection, IEnumerable<T> items)
		{
			foreach (var item in items)
				collection.Add (item);
		}

		/// <summary>
		/// An Image control showing the source at its own size. snapToPixels aligns it to whole device
		/// pixels (sharper small icons); name is its automation name.
		/// </summary>
		public static Image ToImage (this ImageSource source, bool snapToPixels, string name)
		{
			var image = new Image { Source = source, Stretch = Stretch.None, SnapsToDevicePixels = snapToPixels, UseLayoutRounding = snapToPixels };
			if (name != null) AutomationProperties.SetName (image, name);
			return image;
		}

		/// <summary>An Image control showing the source, size × size when a size is given, else at its own size.</summary>
		public static Image ToImage (this ImageSource source, double? size = null)
			=> size is { } s ? new Image { Source = source, Width = s, Height = s, Stretch = Stretch.Uniform } : new Image { Source = source, Stretch = Stretch.None };

		/// <summary>
		/// Moves keyboard focus into the text box of an editable combo (its PART_EditableTextBox), so typing goes
		/// straight into it; selectAll selects its text, otherwise the caret goes to the end.
		/// </summary>
		public static void FocusEditableCombo (this ComboBox combo, bool selectAll)
		{
			combo.ApplyTemplate ();
			if (combo.Template?.FindName ("PART_EditableTextBox", combo) is not TextBox textBox)
			{
				combo.Focus ();
				return;
			}
			textBox.Focus ();
			if (selectAll) textBox.SelectAll (); else textBox.CaretIndex = textBox.Text.Length;
		}

		/// <summary>Selects the text of an editable combo.</summary>
		public static void SelectAll (this ComboBox combo)
			=> (combo.Template?.FindName ("PART_EditableTextBox", combo) as TextBox)?.SelectAll ();

		#endregion
	}
}
