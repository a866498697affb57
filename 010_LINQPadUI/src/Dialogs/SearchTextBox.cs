/*
 * Builds a search field from a docked cancel button on the right and a grid holding a text box,
 * with a search icon laid over the text box's left edge. The icon shows only while the text is
 * empty, and the cancel button only while it is not. Clicking cancel clears the text, and the
 * resulting TextChanged swaps the two back.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace LINQPad.UI.Dialogs;

class SearchTextBox : DockPanel
{
	public readonly TextBox TextBox;
	Image _searchIcon, _cancelIcon;
	ToolButton _cancelButton;

	/// <summary>
	/// A caller may pass an existing TextBox to reuse; otherwise a new one is created.
	/// </summary>
	public SearchTextBox( TextBox? textBox = null)
	{
		_cancelIcon = WpfImages.ToImage( WpfImages.CrossLarge, "WpfImages.CrossLarge")
			.SetRowColumn( 0, 1);
		_cancelIcon.Width = _cancelIcon.Height = 11;
			
		_cancelIcon.Opacity = .5;
		Children.Add( _cancelButton = new ToolButton( _cancelIcon)
		{
			HorizontalAlignment = HorizontalAlignment.Right,
			Margin = new( 3, 3, 0, 3)
		}.SetDock( Dock.Right));
		
		_searchIcon = WpfImages.ToImage( WpfImages.Search, "WpfImages.Search");
		_searchIcon.Width = _searchIcon.Height = 14;
		_searchIcon.HorizontalAlignment = HorizontalAlignment.Left;
		_searchIcon.Opacity = .5;
		
		Children.Add( new Grid
		{
			Children =
			{
				(TextBox = textBox ?? new()),
				_searchIcon.SetMargin( left: 6)
			}
		});
		
		_cancelButton.Click      += ( sender, args) => TextBox.Text = "";
		TextBox.TextChanged      += ( sender, args) => Update();
		
		// Sets the initial visibility, because TextChanged has not fired yet.
		Update();
	}
	
	void Update()
	{
		_searchIcon.SetVisible( TextBox.Text.Length == 0);
		_cancelButton.SetVisible( TextBox.Text.Length > 0);
	}
}
