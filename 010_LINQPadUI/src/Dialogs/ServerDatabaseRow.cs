/*
 * Adds a Server label and text box in front of the database row. Two more columns are added, and
 * the database label and box shift to columns 2 and 3.
 */
using System.Windows;
using System.Windows.Controls;

namespace LINQPad.UI.Dialogs;

class ServerDatabaseRow : DatabaseRow
{
	TextBox txtServer;
	
	public string Server {
		get => txtServer.Text;
		set => txtServer.Text = value;
	}
	
	public ServerDatabaseRow() {
		this.AddColumnDefinitions (GridLength.Auto, new (100, GridUnitType.Star))
			.InsertChildren (index: 0,
				new Label { Content = "Server" }.SetPadding(0) as Control,
				txtServer = CreateTextBox().SetMargin (right: 8).SetRowColumn (0, 1)
			);

		lblDatabase.SetRowColumn (0, 2);
		txtDatabase.SetRowColumn (0, 3);
	}
}
