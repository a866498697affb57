/*
 * A dialog that pairs a pressed key combination with a command chosen from a searchable list and
 * turns the pair into a text binding line passed to MainForm.Instance.AddCustomKeyBindings. The
 * constructor builds a cached command list and chord-start table, then a lookup from key and
 * modifier pairs to the commands bound to them, and wires the controls. Pressing a key in the
 * capture box runs UpdateExistingBinding, which reports what that gesture is already bound to.
 * Typing in the search box re-filters the list's default view and selects a match. Assign and the
 * remove button both emit lines of the form "gesture: command name".
 */
using static System.Windows.Input.Key;
using static LINQPad.UI.DispatcherExtensions;
using static LINQPad.UtilCore;

namespace LINQPad.UI.Dialogs;

class AddKeyBindingWindow : WindowEx
{
	private KeyCapture txtKeyCapture;
	private TextBox txtExistingBinding;
	private SearchTextBox txtSearch;
	private WpfListViewEx lvCommands;
	private GridView gvCommands;
	private GridViewColumn colName;
	private GridViewColumn colLocation;
	private GridViewColumn colShortcuts;
	private Button btnAssign;
	private Button btnRemove;
	/// <summary>
	/// Maps each single-key gesture (key plus modifiers) to every command carrying it, so one key
	/// shared by several commands returns several items; it is rebuilt on each construction.
	/// </summary>
	private ILookup<(Key key, ModifierKeys mods), CommandItem> _bindingsByKey;
	/// <summary>
	/// Static and filled only on first construction through ??=, so later windows reuse the same
	/// list.
	/// </summary>
	private static ICommandItem[] _commands;
	/// <summary>
	/// Holds the first gesture of every chord gesture on custom commands, deduplicated; binding one
	/// of these as a single key would shadow those two-key shortcuts.
	/// </summary>
	private static (Key key, ModifierKeys mods)[] _chordStarts;

	public static AddKeyBindingWindow Instance { get; private set; }

	public AddKeyBindingWindow() : base(false)
	{
		Instance = this;

		Title = "Add Key Binding";
		HideMaximizeButton = HideMinimizeButton = true;

		// The empty item goes first so the list always offers a "#none" row, which makes Assign
		// write "key: #none" and unbind the key. Commands with no text or flagged
		// ExcludeFromSearch are left out.
		_commands ??=
			AllCommands.All
				.Where(c => !string.IsNullOrEmpty(c.Text) && c is not CustomUICommand { ExcludeFromSearch: true })
				.Select(c => (ICommandItem)new CommandItem(c))
				.Prepend(new EmptyCommandItem())
				.ToArray();

		_chordStarts ??=
			AllCommands.All.OfType<CustomUICommand>()
				.SelectMany(cmd => cmd.InputGestures.OfType<ChordGesture>().Select(c => c.Gestures.First()))
				.Select(cmd => (cmd.Key, cmd.Modifiers))
				.Distinct()
				.ToArray();

		// OfType skips the empty item, and only KeyGesture entries count, so chord gestures never
		// appear in this lookup.
		_bindingsByKey =
			_commands.OfType<CommandItem>()
				.Where(cmd => cmd.Command != null)
				.SelectMany
				(
					cmd => cmd.Command.InputGestures.OfType<KeyGesture>()
						.Select(g => (g.Key, g.Modifiers, cmd))
				)
				.ToLookup(x => (x.Key, x.Modifiers), x => x.cmd);

		Width = 750 * ThemerX.CombinedZoom;
		Height = 480 * ThemerX.CombinedZoom;
		Content =
			new DockPanel
			{
				Margin = StandardWindowContentMargin,
				Children =
				{
					new Grid()
						.AddColumnDefinitions([GridLength.Auto, new GridLength(10), new GridLength(300, GridUnitType.Star)])
						.AddRowDefinitions(2, false)
						.SetDock(Dock.Top).AddChildren
					(
						new Label { Content = "(Press Key)", Padding = new () }.SetMargin(null, null, null, 2),
						txtKeyCapture = new KeyCapture { Width = 150 }.SetRowColumn(1, 0),
						new Label { Content = "Current bindings (will be overridden)", Padding = new () }.SetRowColumn(0, 2).SetMargin(null, null, null, 2),
						txtExistingBinding = new TextBox { IsEnabled = false }.SetRowColumn(1, 2)
					),
					new ButtonPanel().AddChildren
					(
						btnAssign = new  Button { Content = "Assign", HorizontalAlignment = HorizontalAlignment.Left, IsEnabled = false, IsDefault = true },
						btnRemove = new  Button { Content = "Remove Default Binding", HorizontalAlignment = HorizontalAlignment.Left, IsEnabled = false }
					).SetDock(Dock.Bottom),
					new Border
					{
						Child = new DockPanel().AddChildren
						(
							new Label { Content = "Command", Padding = new () }.SetMargin(null, 8, null, 2).SetDock(Dock.Top),
							txtSearch = new SearchTextBox().SetMargin(null, null, null, 7).SetDock(Dock.Top),
							lvCommands = new WpfListViewEx
							{
								Focusable = false,
								View = gvCommands = new GridView().AddColumns
								(
									colName = cig("Command ID", "Name"),
									colName = cig("Text", "Text"),
									colLocation = cig("Location", "Location"),
									colShortcuts = cig("Current Keys", "Shortcuts")
								)
							}.EnableVirtualization()
						)
					}
				}
			};

		lvCommands.ItemsSource = _commands;
		lvCommands.MouseDoubleClick += (_, _) =>
		{
			if (lvCommands.SelectedItem != null)
				Assign();
		};

		lvCommands.SelectionChanged += (_, _) => EnableControls();
		txtKeyCapture.TextChanged += (_, _) => UpdateExistingBinding();
		txtSearch.TextBox.TextChanged += (_,_) => Search();
		// Down arrow in the search box moves focus into the list at the selected row, so a command
		// can be picked without the mouse.
		txtSearch.PreviewKeyDown += (_, args) =>
		{
			if (args.RealKey() == Down && lvCommands.SelectedItem != null)
				lvCommands.FocusSelectedItem(true);
		};

		btnAssign.Click += (_, _) => Assign();
		btnRemove.Click += (_, _) =>
		{
			var gestures = GetDefaultGesturesForCurrentCommand();
			if (!gestures.Any()) return;

			// Each default key gesture becomes one "modifiers+key: #none" line, joined by
			// newlines, so a single call unbinds all of them.
			var customBinding = string.Join("\n", gestures.Select(g => g.Modifiers.GetModifierNamePrefix() + g.Key.GetKeyName() + ": #none"));
			MainForm.Instance.AddCustomKeyBindings(customBinding);
		};

		Loaded += async (_, _) =>
		{
			// if the window fits, position it at the right edge of the working area
			var workingArea = this.GetCurrentScreenWorkArea();
			if (workingArea.Height > Height && workingArea.Width > Width)
				Left = workingArea.Right - Width - 10;

			txtKeyCapture.Focus();

			await YieldBackground();

			lvCommands.EnableSmartColumnSizing(null, [double.NaN, 50, 50, double.NaN]);
		};

		// The initial call applies the filter at once, which hides ExecuteSelection before
		// anything is typed.
		Search();
	}


	/// <summary>The working area (without the task bar) of the screen that holds the window, in WPF units.</summary>
	Rect GetCurrentScreenWorkArea() =>
		GetScreen()?.GetWpfWorkingArea() ?? SystemParameters.WorkArea;

	/// <summary>
	/// Returns empty when nothing is selected, when the "#none" row is selected (its Command is
	/// null), or when the command has no default-gesture entry.
	/// </summary>
	KeyGesture[] GetDefaultGesturesForCurrentCommand()
	{
		var cmd = (lvCommands.SelectedItem as CommandItem)?.Command;
		if (cmd == null || !AllCommands.DefaultCommandGestures.TryGetValue(cmd, out var gestures))
			return [];

		return [..gestures.OfType<KeyGesture>()];
	}

	public void SetSearchText(string text)
	{
		txtSearch.TextBox.Text = text;
	}

	protected override void OnPreviewKeyDown(KeyEventArgs e)
	{
		// Preview events tunnel from the window down, so a plain Escape closes the dialog before
		// KeyCapture sees it; Escape with a modifier passes on and can be captured.
		if (e.RealKey() == Escape && KeyboardManager.Modifiers == ModifierKeys.None)
		{
			e.Handled = true;
			Close();
		}

		base.OnPreviewKeyDown(e);
	}

	async void Search()
	{
		// Search is async void and fired from text-change events, so it can run after the window
		// has closed.
		if (IsClosed)
			return;

		var searchString = txtSearch.TextBox.Text.Trim();
		var words = searchString.Split([' '], StringSplitOptions.RemoveEmptyEntries);

		// A quoted string of more than two characters becomes one whole-word regex on the inner
		// text; otherwise each word is its own escaped, case-insensitive regex. For example, "new
		// query" needs both "new" and "query" somewhere in the combined text.
		var searchExprs = 
			searchString.Length == 0 ? [] : 
			searchString.Length > 2 && searchString.StartsWith('"') && searchString.EndsWith('"') ? new Regex(@"\b" + Regex.Escape(searchString[1..^1]) + @"\b", RegexOptions.IgnoreCase).Coalesce() :
			words.Select(s => new Regex(Regex.Escape(s), RegexOptions.IgnoreCase)).ToArray();

		var view = CollectionViewSource.GetDefaultView(lvCommands.ItemsSource);

		view.Filter = obj =>
		{
			var cmd = (ICommandItem)obj;
			// ExecuteSelection stays hidden unless DisableExecuteSelection is set.
			if (cmd.Command == AllCommands.ExecuteSelection && !UserOptions.Instance.DisableExecuteSelection)
				return false;

			if (searchExprs.Length == 0) return true;

			return searchExprs.All(se => se.IsMatch(cmd.Name + " " + cmd.Text + " " + cmd.SearchTag));
		};

		await Task.Delay(50);

		// Prefers the first visible item whose Name starts with the first word, and falls back to
		// the first visible item.
		if (!view.IsEmpty && words.Any())
		{
			var cmds = view.OfType<ICommandItem>();
			var item =
				cmds.FirstOrDefault(c => c.Name.StartsWithOrdinal(words[0], ignoreCase: true)) ??
				cmds.FirstOrDefault();

			if (item != null)
			{
				lvCommands.SelectedItem = item;
				lvCommands.ScrollIntoView(item);
			}
		}
	}

	void UpdateExistingBinding()
	{
		EnableControls();

		var g = txtKeyCapture.CapturedGesture;
		if (g == null)
		{
			txtExistingBinding.Text = "";
		}
		else if (_chordStarts.Any(c => c.key == g.Key && c.mods == g.Modifiers))
		{
			txtExistingBinding.Text = "This will overwrite multiple inbuilt two-key shortcuts";
		}
		else
		{
			var bindings = _bindingsByKey[(g.Key, g.Modifiers)];

			if (!bindings.Any())
				txtExistingBinding.Text = "(none)";
			else
				txtExistingBinding.Text = string.Join(", ", bindings.Select(c => c.Text + " (" + c.Location + ")"));
		}
	}

	void EnableControls()
	{
		// Assign needs only a captured gesture here; it also returns early when no row is
		// selected.
		btnAssign.IsEnabled = txtKeyCapture.CapturedGesture != null;
		btnRemove.IsEnabled = GetDefaultGesturesForCurrentCommand().Any();
	}

	internal static SortableGridViewColumn cig(string heading, string propertyName) => new ()
		{ Header = heading, SortPropertyName = propertyName };

	void Assign()
	{
		if (txtKeyCapture.CapturedGesture == null || lvCommands.SelectedItem == null)
			return;

		// Selecting the "#none" row yields "gesture: #none".
		var customBinding = txtKeyCapture.GetGestureName() + ": " + ((ICommandItem)lvCommands.SelectedItem)?.Name;

		MainForm.Instance.AddCustomKeyBindings(customBinding);

		// When the filter has narrowed the list to one row, the search is cleared so the full list
		// is back for the next binding.
		if (lvCommands.Items.Count == 1)
			txtSearch.TextBox.Text = "";

		// The capture is reset and refocused so the next key press starts a new binding.
		txtKeyCapture.CapturedGesture = null;
		txtKeyCapture.Text = "";
		txtKeyCapture.Focus();
	}

	class CommandItem : ICommandItem
	{
		public RoutedUICommand Command { get; private set; }
		public CommandItem(RoutedUICommand cmd) { Command = cmd; }
		public string Name => Command?.GetName();
		/// <summary>
		/// Underscores are dropped because WPF uses them to mark access keys in display text.
		/// </summary>
		public string Text => Command.GetDisplayText().Replace("_", "");
		public string Location => Command.GetDisplayLocation()!;
		public string Shortcuts => Command.GetGestureString();
		public string SearchTag => (Command as CustomUICommand)?.SearchTag ?? "";
	}

	class EmptyCommandItem : ICommandItem
	{
		public RoutedUICommand Command => null;
		public string Name => "#none";
		public string Text => "(no command)";
		public string Location => "";
		public string Shortcuts => "";
		public string SearchTag => "";
	}

	interface ICommandItem
	{
		RoutedUICommand Command { get; }
		string Name { get; }
		string Text { get; }
		string Location { get; }
		string Shortcuts { get; }
		string SearchTag { get; }
	}

	class KeyCapture : TextBox
	{
		public KeyGesture CapturedGesture;

		public string GetGestureName() => 
			CapturedGesture == null ? "" :
			CapturedGesture.Modifiers.GetModifierNamePrefix() + CapturedGesture.Key.GetKeyName();

		public KeyCapture()
		{
			Focusable = true;
			// The theme's TextBox style is applied on Loaded.
			Loaded += (_, _) => { Style = (Style)FindResource(typeof(TextBox)); };
		}

		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			var mods = KeyboardManager.Modifiers;
			// Tab, Return, Escape and the arrow keys pass through for navigation when pressed
			// alone; with any modifier they are captured. A modifier key alone is never captured,
			// so holding Ctrl and then pressing K gives Ctrl+K.
			var isNavKey = e.RealKey() is Key.Tab or Key.Return or Key.Escape or Key.Left or Key.Up or Key.Right or Key.Down;
			if (!e.RealKey().IsModifier() && (!isNavKey || mods != 0))
			{
				// WPF's KeyGesture rejects some combinations, such as many unmodified keys; Try
				// then yields null, the text is left unchanged, and the key is still swallowed.
				CapturedGesture = Try(() => new KeyGesture(e.RealKey(), mods))!;
				if (CapturedGesture != null)
					Text = CapturedGesture.GetDisplayString();
				
				e.Handled = true;
			}

			base.OnPreviewKeyDown(e);
		}

		protected override void OnPreviewTextInput(TextCompositionEventArgs e)
		{
			e.Handled = true; // we deal with all individual characters elsewhere
			base.OnPreviewTextInput(e);
		}
	}
}
