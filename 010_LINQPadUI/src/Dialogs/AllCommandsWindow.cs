/*
 * Builds a centred window that lists every command from AllCommands.All in a four-column sortable
 * grid, with a search box docked above it. Each command is projected once into an anonymous object
 * whose property names match the columns' SortPropertyName values, so sorting reads those
 * properties directly. Typing in the search box calls UpdateSearch.
 */
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Implementation;
using System.Windows;
using System.Windows.Controls;
using System.Linq;

namespace LINQPad.UI.Dialogs;

class AllCommandsWindow : WindowEx
{
	SearchTextBox _searchBox;
	WpfListViewEx _listView;
	
	public AllCommandsWindow()
	{
		Width  = 900;
		Height = 800;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;
		
		// Category is "Editor" for editor actions, the command's group name for custom UI
		// commands, and "Edit" for anything else; underscores, which WPF treats as access-key
		// markers, are stripped from the text.
		var all = AllCommands.All.Select( c =>
		{
			// Named members, which the columns show and sort by.
			return new
			{
				Category = c is EditActionBase        ? "Editor" :
				           c is CustomUICommand custom? custom.Group.Name :
				           "Edit",
				
				Name = c.GetName(),
				Text = c.Text.Replace( "_", ""),
				Shortcuts = c.GetGestureString()
			};
		}).ToArray();
		
		var dock = new DockPanel
		{
			Children =
			{
				(_searchBox = new SearchTextBox().SetDock( Dock.Top)),
				(_listView = new()
				{
					View = new GridView().AddColumns(
						new SortableGridViewColumn{ Header = "Category",    SortPropertyName = "Category"},
						new SortableGridViewColumn{ Header = "Name",        SortPropertyName = nameof( CustomUICommand.Name)},
						new SortableGridViewColumn{ Header = "Description", SortPropertyName = nameof( CustomUICommand.Text)},
						new SortableGridViewColumn{ Header = "Shortcuts",   SortPropertyName = "Shortcuts"}
					)
				})
			}
		};
		
		Content     = dock;
		_listView.ItemsSource = all;
		
		_listView.EnableSmartColumnSizing( null, 30, 30, 60, double.NaN);
		
		_searchBox.TextBox.TextChanged += ( sender, args) => UpdateSearch();
	}
	
	void UpdateSearch()
	{
	}
}
