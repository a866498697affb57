// Stands in for the suite's QuaneniaSoftware.Windows.Controls.PopupButton: a button that opens its PopupMenu
// below itself when clicked. In the default mode it shows a chevron after its content; CommandButton drops it.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace QuaneniaSoftware.Windows.Controls
{
	public enum PopupButtonDisplayMode { Merged, CommandButton }

	public class PopupButton : Button
	{
		PopupButtonDisplayMode _displayMode;
		object _userContent;
		bool _updating;

		public ContextMenu PopupMenu { get; set; }

		public PopupButtonDisplayMode DisplayMode
		{
			get => _displayMode;
			set { _displayMode = value; UpdateContent (); }
		}

		protected override void OnContentChanged (object oldContent, object newContent)
		{
			base.OnContentChanged (oldContent, newContent);
			if (_updating) return;
			_userContent = newContent;
			UpdateContent ();
		}

		void UpdateContent ()
		{
			_updating = true;
			try
			{
				// The content moves into a panel with the chevron: detach it from the button (or old panel) first.
				Content = null;
				if (_userContent is UIElement element && VisualTreeHelper.GetParent (element) is Panel oldPanel)
					oldPanel.Children.Remove (element);
				if (_displayMode == PopupButtonDisplayMode.CommandButton)
				{
					Content = _userContent;
					return;
				}
				var panel = new StackPanel { Orientation = Orientation.Horizontal };
				if (_userContent is UIElement child) panel.Children.Add (child);
				else if (_userContent != null) panel.Children.Add (new TextBlock { Text = _userContent.ToString () });
				panel.Children.Add (new TextBlock { Text = " \u25BE", VerticalAlignment = VerticalAlignment.Center });
				Content = panel;
			}
			finally
			{
				_updating = false;
			}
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
