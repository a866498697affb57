/*
 * Helpers that bind a text box's text with optional trimming, select all on keyboard focus, attach
 * text-changed handlers and set multiline options, each returning the box for chaining.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace LINQPad.UI;

static class TextBoxExtensions
{
	public static T AddTextBinding<T>(this T element, string path, bool trimText, object source = null, Action<Binding> binder = null) where T : TextBox
	{
		var binding = new Binding(path);

		// The result is assigned back, so the trimmed binding replaces the plain one.
		if (trimText)
			binding = binding.WithTrimConverter();

		if (source != null)
			binding.Source = source;

		// The caller's callback runs last, so it can override the source and the trim converter.
		binder?.Invoke(binding);

		return element.AddBinding(TextBox.TextProperty, binding);
	}

	public static T AddTextBinding<T>(this T element, string path, bool trimText, Action<Binding> binder) where T : TextBox =>
		element.AddTextBinding(path, trimText, null, binder);

	public static void SelectAllOnTabFocus(this TextBox textBox) =>
		 textBox.GotKeyboardFocus += (s, e) =>
		 {
			 // Focus arriving while no button is pressed comes from the keyboard, such as Tab; a
			 // mouse click keeps its own caret placement.
			 if (Mouse.LeftButton == MouseButtonState.Released && Mouse.RightButton == MouseButtonState.Released)
				 textBox.SelectAll();
		 };

	public static T HandleTextChanged<T>(this T item, Action<TextChangedEventArgs> handler) where T : TextBox
	{
		item.TextChanged += (sender, args) => handler(args);
		return item;
	}

	public static T HandleTextChanged<T>(this T item, Action handler) where T : TextBox
	{
		item.TextChanged += (sender, args) => handler();
		return item;
	}

	public static T WithMultilineProps<T>(this T textBox, bool wrap = true, bool acceptsReturn = true, double maxHeight = 200) where T : TextBox
	{
		// Wrapping is only ever turned on here; false leaves the current wrapping unchanged.
		if (wrap) textBox.TextWrapping = TextWrapping.Wrap;
		textBox.AcceptsReturn = acceptsReturn;
		textBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
		// Past this height the box stops growing and the vertical scrollbar appears.
		textBox.MaxHeight = maxHeight;

		return textBox;
	}
}
