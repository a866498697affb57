// Stands in for the suite's QuaneniaSoftware.Windows.Controls.HintProperties: attached properties that show a hint
// (a grey prompt) over an empty text box. This replacement draws the hint with an adorner while the box is empty,
// and (with FadeOnFocus, the default) not while it has the keyboard focus.
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace QuaneniaSoftware.Windows.Controls
{
	public static class HintProperties
	{
		public static readonly DependencyProperty HintProperty = DependencyProperty.RegisterAttached (
			"Hint", typeof (object), typeof (HintProperties), new PropertyMetadata (null, OnHintChanged));

		public static readonly DependencyProperty FadeOnFocusProperty = DependencyProperty.RegisterAttached (
			"FadeOnFocus", typeof (bool), typeof (HintProperties), new PropertyMetadata (true, (d, _) => Update (d as TextBox)));

		public static object GetHint (DependencyObject obj) => obj.GetValue (HintProperty);
		public static void SetHint (DependencyObject obj, object value) => obj.SetValue (HintProperty, value);

		public static bool GetFadeOnFocus (DependencyObject obj) => (bool) obj.GetValue (FadeOnFocusProperty);
		public static void SetFadeOnFocus (DependencyObject obj, bool value) => obj.SetValue (FadeOnFocusProperty, value);

		static void OnHintChanged (DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is not TextBox box) return;
			if (e.OldValue == null)
			{
				box.TextChanged += (_, _) => Update (box);
				box.GotKeyboardFocus += (_, _) => Update (box);
				box.LostKeyboardFocus += (_, _) => Update (box);
				box.Loaded += (_, _) => Update (box);
			}
			Update (box);
		}

		static void Update (TextBox box)
		{
			if (box == null) return;
			var layer = AdornerLayer.GetAdornerLayer (box);
			if (layer == null) return;
			foreach (var old in layer.GetAdorners (box)?.OfType<HintAdorner> ().ToArray () ?? new HintAdorner[0])
				layer.Remove (old);

			object hint = GetHint (box);
			bool show = hint != null && box.Text.Length == 0 && !(GetFadeOnFocus (box) && box.IsKeyboardFocused);
			if (show) layer.Add (new HintAdorner (box, hint.ToString ()));
		}

		class HintAdorner : Adorner
		{
			readonly string _hint;

			public HintAdorner (TextBox box, string hint) : base (box)
			{
				_hint = hint;
				IsHitTestVisible = false;
			}

			protected override void OnRender (DrawingContext dc)
			{
				var box = (TextBox) AdornedElement;
				var text = new FormattedText (_hint, CultureInfo.CurrentCulture, box.FlowDirection,
					new Typeface (box.FontFamily, FontStyles.Italic, box.FontWeight, box.FontStretch), box.FontSize, Brushes.Gray,
					VisualTreeHelper.GetDpi (box).PixelsPerDip);
				text.MaxTextWidth = Math.Max (1, box.ActualWidth - box.Padding.Left - box.Padding.Right - 4);
				text.MaxLineCount = 1;
				text.Trimming = TextTrimming.CharacterEllipsis;
				dc.DrawText (text, new Point (box.Padding.Left + box.BorderThickness.Left + 2, box.Padding.Top + box.BorderThickness.Top + 1));
			}
		}
	}
}
