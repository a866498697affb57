/*
 * A menu builder whose click handlers receive the element the context menu was opened on, typed as
 * TTarget.
 */
namespace LINQPad.UI;

internal class WpfMenuBuilder<TTarget> : WpfMenuBuilder where TTarget : UIElement
{
	public WpfMenuBuilder<TTarget> Add(string text, Action<TTarget> onClick) => Add(text, null, onClick);
	public WpfMenuBuilder<TTarget> Add(string text, UIElement icon, Action<TTarget> onClick) => Add(text, icon, null, false, onClick);

	public WpfMenuBuilder<TTarget> Add(string text, UIElement icon = null, string shortcut = null, bool disabled = false, Action<TTarget> onClick = null)
	{
		return Add(out _, text, icon, shortcut, disabled, onClick);
	}

	public WpfMenuBuilder<TTarget> Add(out MenuItem mi, string text, UIElement icon = null, string shortcut = null, bool disabled = false, Action<TTarget> onClick = null)
	{
		mi = null;
		
		MenuItems.Add(mi = new MenuItem
		{
			Header = text,
			InputGestureText = shortcut,
			Icon = icon,
			IsEnabled = !disabled,
			Margin = new Thickness(),
			Padding = new Thickness(),
		});

		mi.Click += (sender, args) =>
		{
			var mi = (MenuItem)sender;
			// The item must sit directly in a ContextMenu whose PlacementTarget is a TTarget, or
			// these casts throw when the item is clicked.
			var menu = (ContextMenu)mi.Parent;
			var target = (TTarget)menu.PlacementTarget;
			
			onClick?.Invoke((TTarget)target);
		};

		// Applies the theme padding, replacing the zero padding set above.
		FiddleItem(mi);

		return this;
	}

	public WpfMenuBuilder<TTarget> AddSeparator()
	{
		// Never adds a leading separator or two separators in a row.
		if (MenuItems.Count == 0 || MenuItems.Last() is Separator)
			return this;

		MenuItems.Add(CreateSeparator());
		return this;
	}
}
