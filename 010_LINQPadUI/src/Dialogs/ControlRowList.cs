/*
 * An editable list of rows sits under a button bar. Each row shows a T next to a delete button.
 * Add appends a row holding a new T and focuses it. Rows is a typed view over the row panel's
 * children, so it reflects rows added or removed by either button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LINQPad.UI.Dialogs;

class ControlRowList<T> : UserControl where T : new()
{
	StackPanel panButtons, panRows;
	readonly Button btnAdd;

	public readonly IList<IRow> Rows;

	/// <summary>
	/// Builds a row tied to the row panel without adding it; the row only shows once it is added
	/// through Rows.
	/// </summary>
	public IRow CreateRow (T content) => new Row (panRows) { Content = content };

	public ControlRowList() {
		Content = new StackPanel()
			.AddChildren (
				panButtons = new StackPanel {
					Orientation = Orientation.Horizontal
				}.SetMargin (bottom: 5).AddChildren ([
					btnAdd = new Button { Content = "Add entry" }
				]),
				panRows = new StackPanel()
			);

		btnAdd.Click +=
			async delegate {
				var row = new Row (panRows) { Content = new T() };
				panRows.Children.Add (row);

				// Yielding lets the new row load and lay out before focus moves to its first
				// focusable element.
				await DispatcherExtensions.YieldBackground();
				row.MoveFocus (new TraversalRequest (FocusNavigationDirection.First));
			};
		
		Rows = new TypedCollectionProxy<IRow> (panRows.Children);
	}


	public ControlRowList<T> AddMoreButtons (params object[] content) {
		panButtons.AddChildren (content);
		return this;
	}
	
	public interface IRow
	{
		T Content { get; set; }
	}

	class Row : DockPanel, IRow
	{
		readonly ToolButton btnDelete;
		readonly ContentPresenter contentPresenter;

		public Row (Panel parent) {
			Focusable = false;
			Margin = new Thickness (0, 3, 0, 3);

			this.AddChildren ([
				btnDelete = new ToolButton (WpfImages.ToImage (WpfImages.Delete, 16)).SetDock (Dock.Right),
				contentPresenter = new()
			]);

			btnDelete.Click += delegate { parent.Children.Remove (this); };
		}

		public T Content {
			get => (T) contentPresenter.Content!;
			set => contentPresenter.Content = value;
		}
	}
}
