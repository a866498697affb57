/*
 * Builds WPF menus fluently: each Add call appends a MenuItem, Separator or other element to
 * MenuItems and returns the builder for chaining. ToMenu or ToContextMenu places the list into a
 * menu. CreateDeferred instead runs the build callback each time a context menu opens and clears
 * the items when it closes, so the menu reflects conditions at that moment. Context menus bind
 * their layout transform to the GlobalZoomTransform theme resource.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LINQPad.UI;

class WpfMenuBuilder {
	public static ContextMenu CreateDeferred( Action<WpfMenuBuilder> build, Action<ContextMenu> onOpened = null, Action<ContextMenu> onClosed = null) {
		var cm = new ContextMenu();
		cm.BindToTheme(FrameworkElement.LayoutTransformProperty, "GlobalZoomTransform");
		// Items are cleared and rebuilt on every open, so the callback sees current state, and
		// onOpened runs after the items are in place.
		cm.Opened += (sender, args) => {
			cm.Items.Clear();
			var mb = new WpfMenuBuilder();
			build(mb);
			foreach (var item in mb.MenuItems)
				cm.Items.Add(item);
			onOpened?.Invoke(cm);
		};
		cm.Closed += (sender, args) => {
			onClosed?.Invoke(cm);
			cm.Items.Clear();
		};
		return cm;
	}
	
	public static ContextMenu CreateDeferred<TTarget>( Action<WpfMenuBuilder<TTarget>> build, Action<ContextMenu, TTarget> onOpened = null, Action<ContextMenu, TTarget> onClosed = null) 
		where TTarget : UIElement
	{
		var cm = new ContextMenu();
		cm.BindToTheme(FrameworkElement.LayoutTransformProperty, "GlobalZoomTransform");
		cm.Opened += (sender, args) => {
			cm.Items.Clear();
			var mb = new WpfMenuBuilder<TTarget>();
			build(mb);
			foreach (var item in mb.MenuItems)
				cm.Items.Add(item);
			// PlacementTarget is read on each open and close, so one deferred menu can serve
			// several elements.
			TTarget target = (TTarget)((ContextMenu)sender).PlacementTarget;
			onOpened?.Invoke(cm, target);
		};
		cm.Closed += (sender, args) => {
			TTarget target = (TTarget)((ContextMenu)sender).PlacementTarget;
			onClosed?.Invoke(cm, target);
			cm.Items.Clear();
		};
		return cm;
	}
	
	public Menu ToMenu() {
		var m = new Menu();
		// A WPF element can have only one logical parent, so a builder's items belong in one menu.
		foreach (var item in MenuItems)
			m.Items.Add(item);
		return m;
	}

	public ContextMenu ToContextMenu() {
		var cm = new ContextMenu();
		cm.BindToTheme(FrameworkElement.LayoutTransformProperty, "GlobalZoomTransform");
		foreach (var item in MenuItems)
			cm.Items.Add(item);
		return cm;
	}

	protected static void FiddleItem(object item)
    {
		// Applies the theme padding to menu items only, while separators and other elements keep
		// their own.
		if (item is MenuItem mi) mi.Padding = ThemerX.MenuItemPadding;
    }

	public readonly List<object> MenuItems = new();

	public WpfMenuBuilder AddLabel(string text) {
		// A disabled item with no click handler, shown as a label.
		this.Add(out var mi, text, null, null, false);
		mi.IsEnabled = false;
		return this;
	}

	public WpfMenuBuilder Add(string text, Action onClick) 
		=> Add(text, null, onClick);

	public WpfMenuBuilder Add(string text, UIElement icon, Action onClick) 
		=> Add(text, icon, null, false, onClick);

	public WpfMenuBuilder Add(string text, UIElement icon = null, string shortcut = null, bool disabled = false, Action onClick = null) 
		=> this.Add(out var _, text, icon, shortcut, disabled, onClick);

	public WpfMenuBuilder Add(string text, SumTypes.Either<IEnumerable<object>, WpfMenuBuilder> subMenu) 
		=> this.Add(out var _, text, subMenu);

	public WpfMenuBuilder Add(RoutedUICommand cmd, string textOverride = null) 
		=> this.Add(out var _, cmd, textOverride);

    public WpfMenuBuilder Add(out MenuItem mi, string text, Action onClick)
        => Add(out mi, text, null, onClick);

    public WpfMenuBuilder Add(out MenuItem mi, string text, UIElement icon, Action onClick)
        => Add(out mi, text, icon, null, false, onClick);

	public WpfMenuBuilder Add(out MenuItem mi, string text, UIElement icon = null, string shortcut = null, bool disabled = false, Action onClick = null) 
	{
		mi = null;
		
		MenuItems.Add(mi = new MenuItem {
			Header = text,
			InputGestureText = shortcut,
			Icon = icon,
			IsEnabled = !disabled,
			Margin = default,
			Padding = default
		}.AddClickHandler(_ => onClick?.Invoke()));

		FiddleItem(mi);
		
		return this;
	}

	public WpfMenuBuilder Add(out MenuItem mi, RoutedUICommand cmd, string textOverride = null) 
	{
		// A null command adds nothing and leaves mi null, so callers that use mi must check it.
		if (cmd == null) {
			mi = null;
			return this;
		}
		if (cmd is CustomUICommand cucmd) {
			MenuItems.Add(mi = cucmd.CreateWpfMenuItem());
		} else {
			// Because the item is bound to the command, WPF takes its header from the command text
			// and enables it through the command's CanExecute. A textOverride, applied below,
			// replaces the header.
			AllCommands.SpecialImageLookup.TryGetValue(cmd, out var image);
			MenuItems.Add(mi = new MenuItem {
				Command = cmd,
				InputGestureText = cmd.GetGestureString(),
				Icon = image.ToImage(),
			});
		}
		
		FiddleItem(mi);
		if (textOverride != null)
			mi.Header = textOverride;

		return this;
	}

	public WpfMenuBuilder Add(out MenuItem mi, string text, SumTypes.Either<IEnumerable<object>, WpfMenuBuilder> subMenu) 
	{
		var result = Add(out mi, text);
		var subItems = subMenu.Match(builder => builder.MenuItems);
		if (subMenu != null) {
			// The sub-items become children of the new item, which makes it a submenu header.
			foreach (var item in subItems)
				mi.Items.Add(item);
		}

		return result;
	}

	public WpfMenuBuilder AddRange(params RoutedUICommand[] commands) {
		foreach (var cmd in commands)
			if (cmd != null)
				this.Add(cmd);

		return this;
	}

	public WpfMenuBuilder AddRange<TItem>(IEnumerable<TItem> items) where TItem : FrameworkElement
	{
		// Elements are added as given, without the theme padding that Add applies.
		MenuItems.AddRange(items);
		return this;
	}

	public WpfMenuBuilder AddRange<TItem>(params TItem[] items) where TItem : FrameworkElement
		=> AddRange(items.AsEnumerable());

	public WpfMenuBuilder AddSeparator() {
		if (MenuItems.Count == 0 || MenuItems.Last() is Separator) return this;
		
		MenuItems.Add(CreateSeparator());
		return this;
	}
	
	public WpfMenuBuilder AddSeparator(out Separator separator) {
		// Unlike AddSeparator(), this always adds a separator, even as the first item or after
		// another separator, and hands it back.
		MenuItems.Add(separator = CreateSeparator());
		return this;
	}

	public static Separator CreateSeparator() 
		=> new Separator().BindToTheme(Control.BackgroundProperty, "MenuSeparatorBrush");
}
