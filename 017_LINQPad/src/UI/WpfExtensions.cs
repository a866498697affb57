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
		/// Adds the children in order (to a panel, an items control's items, a text block's or paragraph's inlines, a
		/// document's blocks); null entries are skipped. A string becomes a TextBlock in a panel and text in a run of
		/// inlines.
		/// </summary>
		public static T AddChildren<T> (this T parent, params object[] children) where T : System.Windows.Markup.IAddChild
		{
			foreach (var child in children)
				if (child is null) continue;
				else if (parent is Panel panel) panel.Children.Add (child as UIElement ?? child.ToString ().ToTextBlock ());
				else if (child is string text && parent is not ItemsControl) parent.AddText (text);
				else parent.AddChild (child);
			return parent;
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

		public static T WithMaxWidth<T> (this T element, double maxWidth) where T : FrameworkElement
		{
			element.MaxWidth = maxWidth;
			return element;
		}

		/// <summary>Sets the sides given; the others keep their current margin (so SetMargin (5) sets the left margin).</summary>
		public static T SetMargin<T> (this T element, double? left = null, double? top = null, double? right = null, double? bottom = null) where T : FrameworkElement =>
			element.WithMargin (left, top, right, bottom);

		public static T SetMargin<T> (this T element, Thickness margin) where T : FrameworkElement
		{
			element.Margin = margin;
			return element;
		}

		/// <summary>Sets the sides of a control's, text block's or border's padding that are given; the others keep theirs.</summary>
		public static T SetPadding<T> (this T element, double? left = null, double? top = null, double? right = null, double? bottom = null) where T : FrameworkElement
		{
			var property = element switch
			{
				Control => Control.PaddingProperty,
				TextBlock => TextBlock.PaddingProperty,
				Border => Border.PaddingProperty,
				_ => throw new ArgumentException ("A " + element.GetType ().Name + " has no padding.", nameof (element))
			};
			var p = (Thickness) element.GetValue (property);
			element.SetValue (property, new Thickness (left ?? p.Left, top ?? p.Top, right ?? p.Right, bottom ?? p.Bottom));
			return element;
		}

		public static T SetToolTip<T> (this T element, object toolTip) where T : FrameworkElement
		{
			element.ToolTip = toolTip;
			return element;
		}

		public static T HorizontallyCentered<T> (this T element) where T : FrameworkElement
		{
			element.HorizontalAlignment = HorizontalAlignment.Center;
			return element;
		}

		public static T RightAligned<T> (this T element) where T : FrameworkElement
		{
			element.HorizontalAlignment = HorizontalAlignment.Right;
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

		/// <summary>Runs the action on the element (to set it up within an expression) and gives the element back.</summary>
		public static T Set<T> (this T element, Action<T> set) where T : DependencyObject
		{
			set (element);
			return element;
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
		/// <summary>Hidden (rather than Collapsed) keeps the element's layout space.</summary>
		public static Visibility VisibleOrHidden (this bool visible) => visible ? Visibility.Visible : Visibility.Hidden;

		/// <summary>The list shows only the items in view (the rest are made as it scrolls), for long lists.</summary>
		public static T EnableVirtualization<T> (this T itemsControl) where T : ItemsControl
		{
			itemsControl.ItemsPanel = new ItemsPanelTemplate (new FrameworkElementFactory (typeof (VirtualizingStackPanel)));
			VirtualizingPanel.SetIsVirtualizing (itemsControl, true);
			VirtualizingPanel.SetVirtualizationMode (itemsControl, VirtualizationMode.Recycling);
			return itemsControl;
		}

		public static ItemCollection AddItems (this ItemCollection items, params object[] newItems)
		{
			foreach (var item in newItems) items.Add (item);
			return items;
		}

		/// <summary>
		/// Scrolls the tree item into view even where BringIntoView alone doesn't (inside collapsed parents, or before
		/// layout): its parents are expanded and the layout brought up to date first. Without force, an item that is
		/// already in view stays where it is. WPF's tree scrolls without animation, so animate makes no difference.
		/// </summary>
		public static void BringIntoViewForReal (this TreeViewItem item, bool force = false, bool animate = true)
		{
			for (var parent = ItemsControl.ItemsControlFromItemContainer (item) as TreeViewItem; parent != null; parent = ItemsControl.ItemsControlFromItemContainer (parent) as TreeViewItem)
				parent.IsExpanded = true;
			item.UpdateLayout ();
			if (force || item.FindParent<ScrollViewer> () is not { } viewer || !item.IsInViewport (viewer))
				item.BringIntoView ();
		}

		public static double DistanceTo (this Point point, Point other) => (point - other).Length;

		/// <summary>The action runs (given the element) when the element is clicked.</summary>
		public static T AddClickHandler<T> (this T button, Action<T> onClick) where T : System.Windows.Controls.Primitives.ButtonBase
		{
			button.Click += (_, _) => onClick (button);
			return button;
		}

		public static MenuItem AddClickHandler (this MenuItem item, Action<MenuItem> onClick)
		{
			item.Click += (_, _) => onClick (item);
			return item;
		}

		public static Hyperlink AddClickHandler (this Hyperlink link, Action<Hyperlink> onClick)
		{
			link.Click += (_, _) => onClick (link);
			return link;
		}

		#endregion

		#region Text

		static readonly Regex _uriPattern = new (@"https?://[^\s""'<>]+[^\s""'<>.,;:!?)]", RegexOptions.IgnoreCase);

		/// <summary>
		/// A TextBlock for the text. lineBreaks (or wrap) lets it wrap onto several lines, unless allowWrapping is false;
		/// spaceLines spaces the lines out, lineSpacing (or lineSpacingFactor, or lineHeight) setting the line height as a
		/// multiple of the font size (1.3 when spaceLines gives none); bold (or isHeading) sets a bold weight; fontSize sets
		/// the size (null keeps the inherited one). Unless orPlainText is set, web addresses in the text become links that
		/// open the browser. The block has no margin, so noTrailingMargin changes nothing, and a TextBlock can't select
		/// text, so allowTextSelection doesn't either.
		/// </summary>
		public static TextBlock ToTextBlock (this string text, bool lineBreaks = false, bool spaceLines = false, double? lineSpacing = null, bool bold = false,
			bool orPlainText = false, double? fontSize = null, bool wrap = false, double? lineHeight = null, double? lineSpacingFactor = null,
			bool isHeading = false, bool noTrailingMargin = false, bool allowTextSelection = false, bool allowWrapping = true)
		{
			var tb = new TextBlock ();
			if (fontSize != null) tb.FontSize = fontSize.Value;
			if ((lineBreaks || wrap) && allowWrapping) tb.TextWrapping = TextWrapping.Wrap;
			if (bold || isHeading) tb.FontWeight = FontWeights.Bold;
			lineSpacing ??= lineSpacingFactor ?? lineHeight ?? (spaceLines ? 1.3 : null);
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

		/// <summary>The text follows the theme's text colour.</summary>
		public static T WithThemeForeground<T> (this T textBlock) where T : TextBlock => textBlock.BindToTheme (TextBlock.ForegroundProperty, nameof (ThemerX.WindowTextBrush));

		public static T AddBinding<T> (this T element, DependencyProperty prop, string path, Action<Binding> binder) where T : FrameworkElement =>
			element.AddBinding (prop, path, null, binder);

		/// <summary>Binds the property to path on source (the data context when null); the binder can set the binding up further.</summary>
		public static T AddBinding<T> (this T element, DependencyProperty prop, string path, object source = null, Action<Binding> binder = null) where T : FrameworkElement
		{
			var binding = new Binding (path);
			if (source != null) binding.Source = source;
			binder?.Invoke (binding);
			return element.AddBinding (prop, binding);
		}

		/// <summary>Binds the property to a static property (one that raises StaticPropertyChanged, to be followed).</summary>
		public static T AddBinding<T> (this T element, DependencyProperty prop, System.Reflection.PropertyInfo staticProperty) where T : FrameworkElement =>
			element.AddBinding (prop, new Binding { Path = new PropertyPath (staticProperty) });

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
