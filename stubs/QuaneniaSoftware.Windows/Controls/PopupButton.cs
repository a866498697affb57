// Stands in for the suite's QuaneniaSoftware.Windows.Controls.PopupButton: a button that opens its PopupMenu
// below itself when clicked. In the default mode it shows a chevron after its content; CommandButton drops it.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace QuaneniaSoftware.Windows.Controls
{
	public enum PopupButtonDisplayMode { Merged, CommandButton }

	public class PopupButton : Button
	{
		PopupButtonDisplayMode _displayMode;
		object _userContent;

		public ContextMenu PopupMenu { get; set; }

		public PopupButtonDisplayMode DisplayMode
		{
			get => _displayMode;
			set { _displayMode = value; UpdateContent (); }
		}

		protected override void OnContentChanged (object oldContent, object newContent)
		{
			base.OnContentChanged (oldContent, newContent);
			if (newContent is StackPanel { Tag: PopupButton }) return;
			_userContent = newContent;
			UpdateContent ();
		}

		void UpdateContent ()
		{
			if (_displayMode == PopupButtonDisplayMode.CommandButton)
			{
				if (Content != _userContent) Content = _userContent;
				return;
			}
			var panel = new StackPanel { Orientation = Orientation.Horizontal, Tag = this };
			// The content moves into the panel: detach it from the button first.
			Content = null;
			if (_userContent is UIElement element) panel.Children.Add (element);
			else if (_userContent != null) panel.Children.Add (new TextBlock { Text = _userContent.ToString () });
			panel.Children.Add (new TextBlock { Text = " \u25BE", VerticalAlignment = VerticalAlignment.Center });
			Content = panel;
		}

		protected override void OnClick ()
		{
			base.OnClick ();
			if (PopupMenu == null) return;
			PopupMenu.PlacementTarget = this;
			PopupMenu.Placement = PlacementMode.Bottom;
			PopupMenu.IsOpen = true;
		}
	}
}
