/*
 * Shows data-context drivers in a four-column grid (name, version, author, location) with a
 * "Delete Driver" link underneath, and reports user actions through events rather than acting on
 * them. The owner assigns Drivers, which fills the grid and selects the first row. Each selection
 * change re-runs EnableControls to enable or disable the link. Enter or a double-click raises
 * ItemActivated. Arrow keys pressed at either end of the list raise NextListRequested or
 * PreviousListRequested. A confirmed delete raises DriverDeleted with the selected driver.
 */
using LINQPad.Extensibility.DataContext;

namespace LINQPad.UI.Dialogs;

class DCDriverListControl : StackPanel
{
	ListView listView;
	WpfLinkLabel llDelete;
	GridViewColumn colDriver, colAuthor, colVersion, colLocation;

	DCDriverInfo[] _drivers;

	public event EventHandler ListViewClicked;
	public event EventHandler ItemActivated;
	public event EventHandler NextListRequested, PreviousListRequested;

	public event Action<DCDriverInfo> DriverDeleted;

	public Control TabbableControl => listView;

	public DCDriverListControl()
	{
		this.AddChildren(
			listView = new ListView
			{
				Height = 200,
				Focusable = false,
				View = new GridView().AddColumns(
					colDriver = new() { Header = "Driver Name", DisplayMemberBinding = new Binding(nameof(DCDriverInfo.Name)) },
					colVersion = new() { Header = "Version", DisplayMemberBinding = new Binding(nameof(DCDriverInfo.DisplayVersion)) },
					colAuthor = new() { Header = "Author", DisplayMemberBinding = new Binding(nameof(DCDriverInfo.Author)) },
					colLocation = new() { Header = "Location", DisplayMemberBinding = new Binding(nameof(DCDriverInfo.Location)) }
				)
			},
			llDelete = new WpfLinkLabel { Text = "Delete Driver", HorizontalAlignment = HorizontalAlignment.Right }
		);

		listView.PreviewMouseLeftButtonDown += (sender, args) => ListViewClicked?.Invoke(this, EventArgs.Empty);
		listView.MouseDoubleClick += (sender, args) => ActivateItem();
		listView.KeyDown += (sender, args) =>
		{
			// Modifier-free Down on the last row or Up on the first hands focus to an adjacent
			// list; this reads _drivers.Length, so Drivers must be assigned before key input
			// arrives.
			if (args.Key == Key.Return && KeyboardManager.Modifiers == ModifierKeys.None)
				ActivateItem();
			else if (args.Key == Key.Down && KeyboardManager.Modifiers == 0 && listView.SelectedIndex == _drivers.Length - 1)
				NextListRequested?.Invoke(this, EventArgs.Empty);
			else if (args.Key == Key.Up && KeyboardManager.Modifiers == 0 && listView.SelectedIndex == 0)
				PreviousListRequested?.Invoke(this, EventArgs.Empty);
		};

		listView.SelectionChanged += (sender, args) => EnableControls();

		llDelete.Click += (sender, args) =>
		{
			if (SelectedDriver is not { } drv) return;
			// Only a Yes answer raises DriverDeleted; the grid's items are not touched here, so
			// the subscriber must supply a new Drivers array.
			if (MBox.Show("Delete driver - are you sure?", buttons: MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
			DriverDeleted?.Invoke(drv);
		};

		// Runs once at construction, when nothing is selected yet, so the link starts disabled.
		EnableControls();

		// Column sizing waits for Loaded, after the grid has been laid out.
		Loaded += (s, e) => listView.EnableSmartColumnSizing(null, 50, 50, 50, 50);

	}

	void ActivateItem()
	{
		if (SelectedDriver != null) ItemActivated?.Invoke(this, EventArgs.Empty);
	}

	void EnableControls()
	{
		// Deletion is offered only for a selected driver whose Loader has no InternalID.
		llDelete.IsEnabled = SelectedDriver != null && SelectedDriver.Loader.InternalID == null;
	}

	public DCDriverInfo[] Drivers
	{
		get => _drivers;
		set
		{
			listView.ItemsSource = _drivers = value;
			// Selecting row 0 fires SelectionChanged and so EnableControls; an empty array leaves
			// no selection and the link disabled.
			if (_drivers.Length > 0) listView.SelectedIndex = 0;
		}
	}

	public DCDriverInfo SelectedDriver { get => (DCDriverInfo)listView.SelectedItem; set => listView.SelectedItem = value; }

	public void FocusList()
	{
		// Selects the first row if none is selected, so there is always a row to focus.
		if (listView.SelectedItem == null && listView.Items.Count > 0) listView.SelectedItem = listView.Items[0];
		listView.FocusSelectedItem();
	}
}
