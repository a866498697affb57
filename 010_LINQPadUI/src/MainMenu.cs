using Image = System.Windows.Controls.Image;

namespace LINQPad.UI;

/// <summary>
/// The main menu, built from the command groups in AllCommands.Menus: a top-level item for each
/// group, holding the group's commands (and submenus for its child groups).
/// </summary>
internal static class MainMenu
{
	/// <summary>On macOS the menu goes in the system's menu bar (through Avalonia); elsewhere it is a WPF menu in the window.</summary>
	public static bool ShouldUseNativeMenus => GlobalConstants.IsMac;

	public static readonly IMenuItemAdapterFactory MenuItemAdapterFactory = new WpfMenuItemAdapterFactory();

	static readonly CommandGroup[] _topLevel =
	[
		AllCommands.Menus.File, AllCommands.Menus.Edit, AllCommands.Menus.Navigate, AllCommands.Menus.View, AllCommands.Menus.Script,
		AllCommands.Menus.Debug, AllCommands.Menus.Tools, AllCommands.Menus.AI, AllCommands.Menus.Help
	];

	/// <summary>The access keys of the top-level items, in menu order (F for File, E for Edit …).</summary>
	public static readonly List<Key> TopLevelAccelerators = _topLevel.Select (g => Enum.Parse<Key> (g.Name.Substring (0, 1))).ToList();

	static Menu _wpfMainMenu;

	public static Menu GetWpfMainMenu()
	{
		if (_wpfMainMenu != null) return _wpfMainMenu;

		// Touching AllCommands.All runs InitCore, which completes the groups (the recently-used files go into File).
		_ = AllCommands.All;
		_wpfMainMenu = new Menu();
		foreach (var group in _topLevel)
		{
			var item = ((WpfMenuItemAdapter)MenuItemAdapterFactory.Create ("_" + group.Name, CreateItems (group))).MenuItem;
			// Each command's state (text, checked, visible) is brought up to date as its menu opens.
			item.SubmenuOpened += (_, e) =>
			{
				if (e.OriginalSource == item)
					foreach (var cmd in group.Concat (group.OfType<SubmenuCommand>().SelectMany (s => s.CommandGroup)).OfType<CustomUICommand>())
						cmd.UpdateMainMenuItem();
			};
			_wpfMainMenu.Items.Add (item);
		}
		return _wpfMainMenu;
	}

	static IEnumerable<MenuItemAdapter> CreateItems (CommandGroup group)
	{
		foreach (var cmd in group)
		{
			if (cmd is CustomUICommand { NeedsMenuSeparator: true } or SubmenuCommand { NeedsMenuSeparator: true } || cmd is RoutedUICommand r && AllCommands.SpecialSeparatorLookup.Contains (r))
				yield return MenuItemAdapterFactory.CreateSeparator();

			if (cmd is SubmenuCommand sub)
				yield return MenuItemAdapterFactory.Create (sub.Text, CreateItems (sub.CommandGroup).ToArray());
			else if (cmd is CustomUICommand custom)
			{
				if (custom.MainMenuItem != null) yield return custom.MainMenuItem;
			}
			else if (cmd is RoutedUICommand routed)
				yield return MenuItemAdapterFactory.Create (routed, AllCommands.SpecialImageLookup.GetValueOrDefault (routed)?.ToImage());
		}
	}
}

/// <summary>A menu entry of the main menu, brought up to date from its command as the menu opens.</summary>
internal abstract class MenuItemAdapter
{
	public abstract void Update (CustomUICommand cmd);
}

/// <summary>A main-menu entry as a WPF MenuItem (or a separator).</summary>
internal class WpfMenuItemAdapter : MenuItemAdapter
{
	public readonly MenuItem MenuItem;
	public readonly Separator Separator;

	public WpfMenuItemAdapter (RoutedUICommand cmd, Image image)
	{
		MenuItem = new MenuItem { Command = cmd, Icon = image, InputGestureText = cmd.GetGestureString() };
		MenuItem.Padding = ThemerX.MenuItemPadding;
	}

	public WpfMenuItemAdapter (string text, IEnumerable<MenuItemAdapter> subItems)
	{
		MenuItem = new MenuItem { Header = text };
		foreach (var sub in subItems.OfType<WpfMenuItemAdapter>())
			MenuItem.Items.Add ((object)sub.MenuItem ?? sub.Separator);
	}

	public WpfMenuItemAdapter (Separator separator) => Separator = separator;

	public override void Update (CustomUICommand cmd)
	{
		if (MenuItem == null) return;
		MenuItem.Header = cmd.Text;
		MenuItem.IsChecked = cmd.IsChecked;
		MenuItem.Visibility = cmd.IsVisible.VisibleOrCollapsed();
		MenuItem.InputGestureText = cmd.InputGestureTextOverride ?? cmd.GetGestureString();
		if (cmd.Icon != null) MenuItem.Icon = cmd.Icon.ToImage();
	}
}

internal class WpfMenuItemAdapterFactory : IMenuItemAdapterFactory
{
	public MenuItemAdapter CreateSeparator() => new WpfMenuItemAdapter (WpfMenuBuilder.CreateSeparator());
	public MenuItemAdapter Create (RoutedUICommand cmd, Image img) => new WpfMenuItemAdapter (cmd, img);
	public MenuItemAdapter Create (string text, IEnumerable<MenuItemAdapter> subItems) => new WpfMenuItemAdapter (text, subItems);
}
