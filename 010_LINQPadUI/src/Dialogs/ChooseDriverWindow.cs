using System.Windows.Interop;
using LINQPad.Extensibility.DataContext;

namespace LINQPad.UI.Dialogs;

/// <summary>
/// Add Connection's first step: the user picks one of the drivers the program loads (LINQ to SQL, and EF Core's dynamic
/// and static drivers), then fills the connection in that driver's dialog; LINQ to SQL's is the program's own
/// (LinqToSqlCxWindow).
/// </summary>
class ChooseDriverWindow : DialogWindow
{
	readonly DCDriverListControl _list = new();

	public ChooseDriverWindow()
	{
		Title = "Choose Data Context";
		SizeToContent = SizeToContent.WidthAndHeight;
		Content = new StackPanel { Margin = StandardWindowContentMargin, MinWidth = 500 }.AddChildren (
			new Label { Content = "Build data context automatically, or use a typed data context from your own assembly:", Padding = new Thickness (0, 0, 0, 4) },
			_list,
			ButtonPanel.OKCancel());
		_list.Drivers = DCDriverLoader.InternalDriverLoaders.Select (loader => new DCDriverInfo (loader)).ToArray();
		_list.ItemActivated += (_, _) => Accept();
		Loaded += (_, _) => _list.FocusList();
	}

	/// <summary>Asks for a driver, then for the connection in its dialog: the new connection, or null when the user cancels.</summary>
	public static Repository NewConnection()
	{
		var window = new ChooseDriverWindow();
		if (window.ShowDialog (true) != true || window._list.SelectedDriver is not { } driver) return null;
		if (driver.Loader == DCDriverLoader.LinqToSqlDriverLoader)
		{
			var sqlCx = new Repository();
			return new LinqToSqlCxWindow (sqlCx, true).ShowDialog (true) == true ? sqlCx : null;
		}
		var cx = new Repository (driver.Loader.CachedDriver);
		var options = new ConnectionDialogOptions { IsNewConnection = true, Owner = new WindowInteropHelper (MainForm.Instance).Handle };
		return cx.Driver.ShowConnectionDialog (cx, options) ? cx : null;
	}
}
