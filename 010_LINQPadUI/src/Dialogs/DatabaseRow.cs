/*
 * A one-row grid holds a "Database" label in an auto-width column and a text box that fills a star
 * column. Subclasses reuse the label, the box and the box factory.
 */
using System.Windows;
using System.Windows.Controls;

namespace LINQPad.UI.Dialogs;

class DatabaseRow : Grid
{
	protected Label lblDatabase;
	protected TextBox txtDatabase;
	
	public string Database {
		get => txtDatabase.Text;
		set => txtDatabase.Text = value;
	}
	
	public DatabaseRow() {
		this.AddRowDefinitions (1)
			.AddColumnDefinitions (GridLength.Auto, new (100, GridUnitType.Star))
			.AddChildren (
				lblDatabase = new Label { Content = "Database" }.SetPadding(0),
				txtDatabase = UIElementExtensions.SetRowColumn (CreateTextBox(), 0, 1)
			);
	}
	
	protected TextBox CreateTextBox() =>
		new TextBox().SetMargin (right: 3);
}
