using System.Diagnostics;
using LINQPad.UI.Dialogs;

namespace LINQPad.UI;

/// <summary>
/// The program's main window: the menu, the explorer trees (connections above, My Queries and
/// Samples below) beside the query tabs, and the status bar. Each tab holds a QueryControl.
/// </summary>
internal class MainForm : GuiWindow
{
	public static MainForm Instance { get; private set; }

	/// <summary>
	/// Edition levels as numbers (the values of AppEdition), so callers can compare Edition with
	/// them or with a plain number.
	/// </summary>
	public static class EditionLevel
	{
		public const int Free = (int)AppEdition.Free;
		public const int Premium = (int)AppEdition.Premium;
	}

	/// <summary>Whether scripts compile with optimizations: at the start as Settings' Scripts page says; the status bar's Optimize switch sets it.</summary>
	public static bool OptimizeScripts { get; set; } = !UserOptions.Instance.DisableOptimizationByDefault;

	readonly MainSplitContainer _mainSplit = new();
	readonly SchemaQueriesSplitter _explorerSplit = new();
	readonly QueryTabs _tabs = new();
	readonly QueryStatusBar _statusBar = new();
	readonly ShowExplorerButton _showExplorerButton = new();
	readonly Border _infoPanelHost;
	QueryControl _currentQueryControl;

	public readonly SchemaTree SchemaTree = new();
	public readonly MyQueriesSamplesTabControl MyQueriesSamples = new();
	/// <summary>Banners above the query tabs, hidden until shown: a new version was downloaded; a .NET folder was updated.</summary>
	public readonly UpdatesAnnouncer UpdatesAnnouncer = new();
	public readonly FrameworkUpdateAnnouncer FrameworkUpdateAnnouncer = new();

	public MainForm (string queryToLoad, bool run, bool hideEditor, bool handover)
	{
		Log.TraceExecution();
		Instance = this;
		MainWindow = this;
		AppHost.Instance ??= new MainFormAppHost { PostToUIThread = a => Dispatcher.BeginInvoke (a), OnUIThread = Dispatcher.CheckAccess, ShowFault = ex => new ErrorWindow (ex.GetType().FullName, ex.Message, ex.ToString(), null).ShowDialog() };
		ThemerX.Init (false);

		Title = "LINQPad";
		Width = 1200;
		Height = 800;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;

		MyQueriesSamples.Items.Add (new TabItem { Header = "My Queries", Content = MyQueries.CreateTree (QueryFolder.DefaultQueryFolder) });
		MyQueriesSamples.Items.Add (new TabItem { Header = "Samples" });
		_explorerSplit.TopPanel = SchemaTree;
		_explorerSplit.BottomPanel = MyQueriesSamples;
		_explorerSplit.TopPanelHeight = new GridLength (3, GridUnitType.Star);
		_explorerSplit.BottomPanelHeight = new GridLength (2, GridUnitType.Star);

		_mainSplit.Panel1 = _explorerSplit;
		_mainSplit.Panel2 = new DockPanel().AddChildren (_showExplorerButton.SetDock (Dock.Left), UpdatesAnnouncer.SetDock (Dock.Top), FrameworkUpdateAnnouncer.SetDock (Dock.Top), new Grid().AddChildren (_tabs, _tabs.PlusButton));
		UpdatesAnnouncer.btnRestart.Click += (_, _) => Restart();
		UpdatesAnnouncer.btnDefer.Click += (_, _) => { UpdateManager.UpdatesDeferred = true; UpdatesAnnouncer.SetVisible (false); };
		_mainSplit.Panel1Length = new GridLength (260);
		_mainSplit.Panel2Length = new GridLength (1, GridUnitType.Star);
		_showExplorerButton.MouseLeftButtonUp += (_, _) => IsExplorerVisible = true;

		_infoPanelHost = new Border { Child = InfoPanel.Instance, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }.SetVisible (false);
		_infoPanelHost.BindToTheme (Border.BackgroundProperty, nameof (ThemerX.ContainerLowBrushNoMica));

		var dock = new DockPanel();
		if (!MainMenu.ShouldUseNativeMenus)
			dock.AddChildren (MainMenu.GetWpfMainMenu().SetDock (Dock.Top));
		dock.AddChildren (_statusBar.SetDock (Dock.Bottom), new Grid().AddChildren (_mainSplit, _infoPanelHost));
		Content = dock;

		// The commands' gestures work through these bindings wherever focus is in the window.
		CommandBindings.AddRange (AllCommands.GetAllGlobalBindings());
		PreviewKeyDown += (_, _) => IsInfoPanelVisible = false;
		PreviewMouseDown += (_, _) => { if (!InfoPanel.Instance.IsMouseOverCheckBox) IsInfoPanelVisible = false; };
		KeyboardManager.Init (this);

		_tabs.SelectionChanged += (_, e) =>
		{
			if (e.OriginalSource != _tabs) return;
			_currentQueryControl = (_tabs.SelectedItem as QueryTabPage)?.QueryControl;
			foreach (var page in _tabs.Pages) page.Header.IsSelected = page.IsSelected;
			UpdateQueryUI (_currentQueryControl);
		};

		var qc = queryToLoad != null && File.Exists (queryToLoad) ? OpenQuery (queryToLoad) : NewQuery();
		if (hideEditor) qc.HideEditor = true;
		if (run) AllCommands.Execute.Execute (null, this);
	}

	public QueryControl CurrentQueryControl => _currentQueryControl;

	/// <summary>The current tab's query; setting it selects the tab that holds it.</summary>
	public QueryCore CurrentQuery
	{
		get => _currentQueryControl?.Query;
		set
		{
			var page = _tabs.Pages.FirstOrDefault (p => p.Query == value);
			if (page != null) _tabs.SelectedItem = page;
		}
	}

	public QueryControl[] GetQueryControlsWithCache() => _tabs.Pages.Select (p => p.QueryControl).ToArray();

	/// <summary>The edition that the licence gives; there is no licence check here, so it stays Free.</summary>
	public int Edition => (int)((AppHost.Instance as GuiAppHost)?.Edition ?? AppEdition.Free);

	/// <summary>True when a licence names its licensee (any paid edition).</summary>
	public bool ShowLicensee => Edition > EditionLevel.Free;

	/// <summary>Autocompletion and the AI features need a paid licence: this says so.</summary>
	public void ActivateAutocompletion()
		=> MBox.ShowInfo ("Autocompletion and the AI features require a LINQPad Pro, Developer or Premium Edition license. No license is activated.");

	/// <summary>The AI providers changed (options, a provider window): the open queries' model selectors read them again.</summary>
	public void UpdateAIProviders()
	{
		foreach (var qc in GetQueryControlsWithCache()) qc.UpdateAIProviders();
	}

	/// <summary>An AI exchange was logged (a developer's log): the last exchange goes to the program's log.</summary>
	public void UpdateAILog (LINQPad.AI.AILog log)
	{
		if (log.Items.LastOrDefault() is { } item)
			Log.Write ($"AI {item.Heading} ({item.Model}):\n" + string.Join ("\n", item.Messages.Select (m => $"[{m.Role}] {m.Text}")));
	}

	public bool IsInfoPanelVisible
	{
		get => _infoPanelHost.IsVisible;
		set => _infoPanelHost.SetVisible (value);
	}

	public bool IsExplorerVisible
	{
		get => _mainSplit.Panel1 != null;
		set
		{
			_mainSplit.Panel1 = value ? _explorerSplit : null;
			_mainSplit.Panel1Length = value ? new GridLength (260) : new GridLength (0);
			_mainSplit.SplitterVisible = value;
			_showExplorerButton.SetVisible (!value);
		}
	}

	QueryControl AddQuery (QueryCore query)
	{
		var page = new QueryTabPage (_tabs, new QueryControl (query));
		_tabs.Items.Add (page);
		_tabs.SelectedItem = page;
		page.QueryControl.Changed += (_, _) => UpdateQueryUI (page.QueryControl);
		UpdateQueryUI (page.QueryControl);
		return page.QueryControl;
	}

	/// <summary>Opens a new query; with a template, of the same kind, namespaces, references, packages and connection (and with the given text).</summary>
	public QueryControl NewQuery (QueryCore template = null, string source = "")
	{
		var query = new QueryCore();
		if (template != null)
		{
			query.QueryKind = template.QueryKind;
			query.AdditionalNamespaces = template.AdditionalNamespaces;
			query.NamespacesToRemove = template.NamespacesToRemove;
			query.AdditionalReferences = template.AdditionalReferences;
			query.NuGetReferences = template.NuGetReferences;
			query.Repository = template.Repository;
		}
		query.SetSource (source, false);
		return AddQuery (query);
	}

	/// <summary>Selects the query's tab if it is open already, else reads the file into a new tab.</summary>
	public QueryControl OpenQuery (string path)
	{
		var fullPath = Path.GetFullPath (path);
		var open = _tabs.Pages.FirstOrDefault (p => string.Equals (p.Query.FilePath, fullPath, StringComparison.OrdinalIgnoreCase));
		if (open != null)
		{
			_tabs.SelectedItem = open;
			return open.QueryControl;
		}
		if (!File.Exists (fullPath)) return null;

		// An empty untitled query in the current tab makes way for the file.
		var current = _tabs.SelectedItem as QueryTabPage;
		var qc = AddQuery (UIProgram.LoadQuery (fullPath));
		// The file's connection names a driver the program doesn't have: the query is open, without it.
		if (qc.Query.ConnectionError != null) MBox.ShowError (qc.Query.ConnectionError);
		if (current != null && current.Query.FilePath == null && current.Query.Source.Length == 0 && !current.QueryControl.IsModified)
			_tabs.Items.Remove (current);
		return qc;
	}

	/// <summary>Refreshes the tab's title and modified mark, and the window title for the current query.</summary>
	public void UpdateQueryUI (QueryControl qc)
	{
		var page = _tabs.Pages.FirstOrDefault (p => p.QueryControl == qc);
		if (page == null) return;
		page.Header.Text = qc.DisplayName + (qc.Query.FilePath != null && new FileInfo (qc.Query.FilePath).IsReadOnly ? " (read-only)" : "");
		page.Header.IsDocumentModified = qc.IsModified;
		if (qc == _currentQueryControl)
			Title = qc.DisplayName + " - LINQPad";
	}

	/// <summary>Closes the query's tab, asking first to save a modified query; false when the user cancels.</summary>
	public bool CloseQuery (QueryControl qc)
	{
		if (qc.IsModified)
			switch (MBox.Show (this, $"Save changes to {qc.DisplayName}?", MessageIcon.Question, MessageBoxButton.YesNoCancel))
			{
				case MessageBoxResult.Cancel: return false;
				case MessageBoxResult.Yes: if (!qc.Save()) return false; break;
			}
		var page = _tabs.Pages.First (p => p.QueryControl == qc);
		_tabs.Items.Remove (page);
		qc.Dispose();
		if (_tabs.Items.Count == 0) NewQuery();
		return true;
	}

	/// <summary>Closes every tab except those holding the given queries.</summary>
	public void CloseAll (QueryCore[] except = null)
	{
		foreach (var page in _tabs.Pages.Where (p => except == null || !except.Contains (p.Query)).ToArray())
			if (!CloseQuery (page.QueryControl)) return;
	}

	/// <summary>Selects the next tab, or with back the previous one, wrapping round.</summary>
	public void CycleQueries (bool back)
	{
		int count = _tabs.Items.Count;
		if (count > 1) _tabs.SelectedIndex = (_tabs.SelectedIndex + (back ? count - 1 : 1)) % count;
	}

	/// <summary>
	/// The user's key bindings: with editFile, their file opens in a tab; else the Add Key Binding window shows the
	/// commands that the filter names.
	/// </summary>
	public void OpenCustomKeyBindings (bool editFile, string filter)
	{
		if (!editFile)
		{
			var window = AddKeyBindingWindow.Instance is { IsClosed: false } open ? open : new AddKeyBindingWindow { Owner = this };
			window.Show();
			window.Activate();
			if (filter != null) window.SetSearchText (filter);
			return;
		}
		if (!File.Exists (KeyboardManager.CustomKeyBindingsFilePath)) File.WriteAllText (KeyboardManager.CustomKeyBindingsFilePath, "");
		OpenQuery (KeyboardManager.CustomKeyBindingsFilePath);
	}

	/// <summary>Appends lines to the custom key bindings file and applies it.</summary>
	public void AddCustomKeyBindings (string bindings)
	{
		File.AppendAllText (KeyboardManager.CustomKeyBindingsFilePath, bindings.TrimEnd() + Environment.NewLine);
		AllCommands.ResetAllGestures();
	}

	public bool WordWrap { get; private set; }

	public void SetWrap (bool wrap)
	{
		WordWrap = wrap;
		foreach (var qc in GetQueryControlsWithCache()) qc.Editor.WordWrap = wrap;
	}

	public void SetAutoSaveFiles (bool autoSave)
	{
		foreach (var qc in GetQueryControlsWithCache()) qc.AutoSave = autoSave;
	}

	/// <summary>Switches the theme after the delay (so the switch that asked can finish its animation).</summary>
	public async void SetDarkTheme (bool dark, int delayMs)
	{
		if (LocalUserOptions.Instance.UseDarkTheme == dark && !LocalUserOptions.Instance.UseSystemTheme) return;
		LocalUserOptions.Instance.UseDarkTheme = dark;
		LocalUserOptions.Instance.UseSystemTheme = false;
		await Task.Delay (delayMs);
		ThemerX.ProcessThemeChange();
		ApplyTheme (false);
		_statusBar.ApplyTheme (false);
		_mainSplit.ApplyTheme (false);
		AllCommands.OnThemeChanged();
	}

	/// <summary>Closes this instance and, once it has closed (OnClosing may keep it open), starts a new one, which takes over from it.</summary>
	public void Restart()
	{
		var args = GetQueryControlsWithCache().Select (qc => qc.Query.FilePath).Where (p => p != null).Take (1).Append ("-handover");
		Close();
		if (IsClosed)
			Process.Start (new ProcessStartInfo (Environment.ProcessPath, Environment.GetCommandLineArgs().Take (1).Where (a => a.EndsWith (".dll")).Concat (args)));
	}

	/// <summary>Writes the HTML to a temporary file and shows it in the default browser.</summary>
	public static void DisplayHtmlFile (byte[] html, string fileName)
	{
		var path = Path.Combine (Path.GetTempPath(), "LINQPad", fileName);
		Directory.CreateDirectory (Path.GetDirectoryName (path));
		File.WriteAllBytes (path, html);
		Process.Start (new ProcessStartInfo (path) { UseShellExecute = true });
	}

	/// <summary>On exit, one question for all the modified queries (SaveChanges): save them, drop their changes, or stay.</summary>
	protected override void OnClosing (System.ComponentModel.CancelEventArgs e)
	{
		var modified = GetQueryControlsWithCache().Where (qc => qc.IsModified).ToArray();
		if (modified.Length > 0)
			switch (new SaveChanges (modified.Select (qc => qc.DisplayName), true).ShowDialog (this))
			{
				case SaveChangesResult.Yes: e.Cancel = !modified.All (qc => qc.Save()); break;
				case SaveChangesResult.No: break;
				// Shelving (keeping the changes for the next start) is not built: the program stays open, losing nothing.
				default: e.Cancel = true; break;
			}
		base.OnClosing (e);
	}
}
