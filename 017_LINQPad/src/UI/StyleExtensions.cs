/*
 * Helpers that build styles fluently and layer extra setters and triggers onto an element's style
 * for a resource key. The existing style is looked up in the element's resources, then the
 * application's, and the new style is stored back on the element.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace LINQPad.UI;

static class StyleExtensions
{
	public static T AddSetter<T>(this T style, DependencyProperty prop, object value) where T : Style
	{
		style.Setters.Add(new Setter(prop, value));
		return style;
	}

	/// <summary>
	/// Uses typeof(T) as the key, which is the key of the implicit style for that type.
	/// </summary>
	public static void AugmentStyle<T>(
		this FrameworkElement target,
		IEnumerable<Setter> setters = null,
		IEnumerable<Trigger> triggers = null) =>
		AugmentStyle<T>(target, typeof(T), setters, triggers);

	public static void AugmentStyle<T>(
		this FrameworkElement target,
		object key,
		IEnumerable<Setter> setters = null,
		IEnumerable<Trigger> triggers = null)
	{
		var style = (Style)target.Resources[key] ?? (Style)Application.Current.Resources[key];

		// A style made by an earlier call is unwrapped to its base, so a second call replaces the
		// first call's setters and triggers instead of stacking on them.
		if (style is CustomStyle cs)
			style = cs.BasedOn;

		var newStyle = new CustomStyle(typeof(T), style);

		if (setters != null)
			newStyle.Setters.AddRange(setters);

		if (triggers != null)
			newStyle.Triggers.AddRange(triggers);

		target.Resources[key] = newStyle;
	}
}

class CustomStyle : Style
{
	public CustomStyle(Type targetType, Style basedOn) : base(targetType, basedOn)
	{
	}
}
