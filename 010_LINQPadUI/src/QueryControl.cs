using System.Diagnostics;
using LINQPad.RemoteGrid;
using LINQPad.UI.RemoteGrid;

namespace LINQPad.UI;

/// <summary>
/// One query's tab: the query (QueryCore), its editor, and the results area below it. The editor
/// edits the query's text; saving writes the query's file.
/// </summary>
internal partial class QueryControl : DockPanel, IDisposable
{
	public readonly QueryCore Query;
	public readonly QueryEditor Editor;
	readonly Grid _split = new();
	readonly RowDefinition _editorRow = new() { Height = new GridLength (3, GridUnitType.Star) };
	readonly RowDefinition _resultsRow = new() { Height = new GridLength (2, GridUnitType.Star) };
	readonly TextBox _results = new() { IsReadOnly = true, TextWrapping = TextWrapping.NoWrap, BorderThickness = new Thickness(), HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
	string _resultsHtml = "";
	bool _hideEditor;
	// The results area: the toolbar that selects the text results or a grid, and the one selected.
	readonly OutputToolBar _outputToolBar = new();
	readonly Decorator _output = new();
	readonly QueryRunner _runner;

	/// <summary>Raised when the query's text or properties change, or it is saved.</summary>
	public event EventHandler Changed;

	public QueryControl (QueryCore query)
	{
		Query = query;
		Editor = new QueryEditor (this);
		Editor.Document.SetText (query.Source);
		// The undo history saved with the query (refused when the text was changed since).
		if (query.UndoData != null) UndoHistorySerializer.Deserialize (Editor.Document.UndoHistory, query.UndoData);
		Editor.Document.TextChanged += (_, _) => Query.SetSource (Editor.Document.CurrentSnapshot.Text);
		Query.Changed += (_, _) =>
		{
			IsModified = true;
			Changed?.Invoke (this, EventArgs.Empty);
			if (AutoSave && Query.FilePath != null) Save();
		};

		_results.FontFamily = ThemerX.FixedFontFamily;
		_split.AddRowDefinitions (_editorRow, new RowDefinition { Height = new GridLength (5) }, _resultsRow);
		_split.AddChildren (
			Editor.SetRowColumn (0, 0),
			new GridSplitter { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch }
				.BindToTheme (Control.BackgroundProperty, nameof (ThemerX.AmbientBackgroundBrush)).SetRowColumn (1, 0),
			new DockPanel().AddChildren (_outputToolBar.SetDock (Dock.Top), _output).SetRowColumn (2, 0));
		this.AddChildren (_split);

		_output.Child = _results;
		_outputToolBar.btnResults.Click += (_, _) => SelectOutput (_outputToolBar.btnResults);
		_runner = new QueryRunner (query);
		// These come on the query process's channel thread.
		_runner.OutputReceived += (text, html) => Dispatcher.BeginInvoke (() => AppendResults (text, html));
		_runner.GridServerCreated += (_, args) => Dispatcher.BeginInvoke (() => AddGrid (args));
		InitDebugger();
		InitBrowserPanel();
		InitPanels();
	}

	public bool IsModified { get; private set; }

	/// <summary>Saves the query's changes to its file as they are made.</summary>
	public bool AutoSave { get; set; }

	public string DisplayName => Query.FilePath != null ? Path.GetFileNameWithoutExtension (Query.FilePath) : "Query " + (Array.IndexOf (MainForm.Instance.GetQueryControlsWithCache(), this) + 1);

	/// <summary>Hides the editor, so that the results fill the tab.</summary>
	public bool HideEditor
	{
		get => _hideEditor;
		set
		{
			_hideEditor = value;
			_editorRow.Height = value ? new GridLength (0) : new GridLength (3, GridUnitType.Star);
		}
	}

	/// <summary>Hides the results, so that the editor fills the tab.</summary>
	public bool HideResults
	{
		get => _resultsRow.Height.Value == 0;
		set => _resultsRow.Height = value ? new GridLength (0) : new GridLength (2, GridUnitType.Star);
	}

	/// <summary>Renames the query's file (asking for the new name).</summary>
	public void Rename()
	{
		var window = new TextBoxWindow ("New name") { Title = "Rename Query", UserText = Path.GetFileNameWithoutExtension (Query.FilePath) };
		if (window.ShowDialog (true) != true || string.IsNullOrWhiteSpace (window.UserText)) return;
		var oldPath = Query.FilePath;
		var newPath = Path.Combine (Path.GetDirectoryName (oldPath), window.UserText.Trim() + Path.GetExtension (oldPath));
		if (File.Exists (newPath))
		{
			MBox.ShowError ("A file of that name already exists.");
			return;
		}
		SaveTo (newPath);
		File.Delete (oldPath);
		MRU.QueryNames.Unregister (oldPath);
	}

	/// <summary>Writes the query to its file, asking for a file name first if it has none; false when the user cancels.</summary>
	public bool Save() => Query.FilePath == null ? SaveAs() : SaveTo (Query.FilePath);

	public bool SaveAs()
	{
		var dlg = new Microsoft.Win32.SaveFileDialog
		{
			Filter = "LINQPad Queries|*.linq|All files|*.*",
			DefaultExt = ".linq",
			FileName = Query.FilePath != null ? Path.GetFileName (Query.FilePath) : DisplayName,
			InitialDirectory = Query.FilePath != null ? Path.GetDirectoryName (Query.FilePath) : QueryFolder.GetDefaultQueryFolder()
		};
		var path = dlg.ShowDialogEx (MainForm.Instance);
		return path != null && SaveTo (path);
	}

	/// <summary>Reads the query's file again, dropping the changes made since it was saved.</summary>
	public void Revert()
	{
		Query.Open (Query.FilePath, false, true, null, null);
		Editor.Document.SetText (Query.Source);
		IsModified = false;
		Changed?.Invoke (this, EventArgs.Empty);
	}

	bool SaveTo (string path)
	{
		Query.UndoData = UndoHistorySerializer.Serialize (Editor.Document.UndoHistory)?.ToArray();
		Query.SaveAs (path);
		MRU.QueryNames.RegisterUse (Query.FilePath);
		IsModified = false;
		Changed?.Invoke (this, EventArgs.Empty);
		return true;
	}

	/// <summary>Shows the query's output in the results area.</summary>
	public void ShowResults (string text, string html = null)
	{
		_results.Text = text;
		_resultsHtml = html ?? System.Net.WebUtility.HtmlEncode (text);
		_browserPanel?.Browser.ClearContentBSync();
		_browserPanel?.Browser.AppendContent (_resultsHtml);
	}

	void AppendResults (string text, string html)
	{
		html ??= "<pre>" + System.Net.WebUtility.HtmlEncode (text) + "</pre>";
		_results.AppendText (text);
		_resultsHtml += html;
		_browserPanel?.Browser.AppendContent (html);
	}

	public bool IsRunning => _runner.IsRunning;

	/// <summary>
	/// Runs the query in a query process (SQL: on its connection, here; with selectionOnly, just the editor's selected text, if there is one); its output
	/// goes to the results, and the tables it dumps (with results in grids) to grids that the output toolbar selects. The
	/// debugger attaches when the query has breakpoints, or with breakImmediately (it pauses at the start); not withoutDebugger.
	/// </summary>
	public async void Run (bool selectionOnly, bool withoutDebugger = false, bool breakImmediately = false) => await RunAsync (selectionOnly, withoutDebugger, breakImmediately);

	/// <summary>Runs the query as <see cref="Run"/> does, for a caller that waits until the run has ended.</summary>
	public async Task RunAsync (bool selectionOnly, bool withoutDebugger = false, bool breakImmediately = false)
	{
		if (IsRunning) return;
		var selection = Editor.ActiveView.Selection;
		var selectedText = selectionOnly && !selection.IsZeroLength ? Editor.ActiveView.SelectedText : null;
		var lineOffset = selectedText == null ? 0 : Editor.Document.CurrentSnapshot.OffsetToPosition (selection.FirstOffset).Line;
		ClearGrids();
		ShowResults ("");
		// Offers to download the packages that the query names and the package cache lacks.
		await NuGetUIServices.PromptForMissingNuGetsBSync (NuGetInterop.NuGetPromptInfo.ForQuery (Query));
		var breakpoints = BreakpointLines.Select (l => l - lineOffset).Where (l => l >= 0).ToArray();
		_runner.Optimize = MainForm.OptimizeScripts;
		var result = await _runner.RunAsync (selectedText, UserOptions.Instance.ResultsInGrids, !withoutDebugger && (breakImmediately || breakpoints.Length > 0), breakImmediately, breakpoints);
		ShowResults (result.Text, result.Html);
		_sqlPanel.Text = result.Sql ?? "";
		if (selectedText == null) Editor.SetDiagnostics (_runner.Diagnostics);
		if (result.Error != null)
		{
			AppendResults ((result.Text.Length > 0 ? "\n" : "") + result.Error + (result.ErrorLine is int line ? $" (line {line + lineOffset + 1})" : "") + "\n", null);
			if (result.ErrorLine is int errorLine)
				Editor.ActiveView.Selection.CaretOffset = Editor.Document.CurrentSnapshot.PositionToOffset (new QuaneniaSoftware.Text.TextPosition (errorLine + lineOffset, result.ErrorColumn ?? 0));
		}
		else if (result.Canceled)
			AppendResults ("\nQuery canceled.\n", null);
	}

	/// <summary>Cancels the running query.</summary>
	public void Cancel() => _runner.Cancel();

	/// <summary>Ends the query process at once (running or not), and with it the grids it serves.</summary>
	public void CancelAndKillProcess()
	{
		_runner.Kill();
		ClearGrids();
	}

	/// <summary>The grid that the output toolbar shows, or null.</summary>
	public GridClient SelectedGridClient => _outputToolBar.GetSelectedGridButton()?.GridClient;

	void AddGrid (GridServerEventArgs args)
	{
		var client = GridClient.Create (VirtualDataSource.Create (args), false, true);
		var button = new GridButton (client, args.Metadata.IsDetail ? args.Metadata.DetailTypeName : "Grid " + (_outputToolBar.AllGridButtons.Count() + 1));
		button.Click += (_, _) => SelectOutput (button);
		_outputToolBar.AddGridButton (button);
		if (_outputToolBar.AllGridButtons.Count() == 1) SelectOutput (button);
	}

	/// <summary>Shows the text results (the Results button), a grid or another panel of the output toolbar.</summary>
	void SelectOutput (ToolButton button)
	{
		foreach (var b in _outputToolBar.GetPanelSelectorButtons (true, false)) b.IsChecked = b == button;
		if (button is GridButton gb) gb.GridClient.IsVisible = true;
		_output.Child = button is GridButton g ? g.GridClient.UIElement : button == _outputToolBar.btnDebug ? _debugTabs : OpenPanel (button) ?? (UIElement)_browserPanel ?? _results;
	}

	void ClearGrids()
	{
		foreach (var b in _outputToolBar.AllGridButtons) b.GridClient.Dispose();
		_outputToolBar.ClearGridButtons();
		SelectOutput (_outputToolBar.btnResults);
	}

	/// <summary>Whether the AI features can be used: they need a paid edition, and AI switched on. Unless quiet, says why not.</summary>
	public static bool ValidateAI (bool quiet)
	{
		if (MainForm.Instance?.ShowLicensee == true && AIOptions.Instance.Enabled) return true;
		if (!quiet) MainForm.Instance?.ActivateAutocompletion();
		return false;
	}

	/// <summary>Shows the results' HTML source (a developer's view).</summary>
	public void ShowRawHtml() => MainForm.DisplayHtmlFile (Encoding.UTF8.GetBytes (_resultsHtml), "Results.txt");

	/// <summary>Shows the results' HTML in the browser (a developer's view).</summary>
	public void ShowBrowserHtml() => MainForm.DisplayHtmlFile (Encoding.UTF8.GetBytes (_resultsHtml), "Results.html");

	public bool IsEditorFocused() => Editor.IsKeyboardFocusWithin;

	public void FocusQuery (bool selectAll = false)
	{
		Editor.Focus();
		if (selectAll) EditorSelectAll();
	}

	public void EditorSelectAll() => Editor.ActiveView.Selection.SelectAll();

	/// <summary>The commands' gestures changed: the editor's key bindings follow them.</summary>
	public void NotifyKeyboardShortcutsChanged() => Editor.ResetInputBindings();

	public void CloseAllPopups()
	{
		if (Editor.ContextMenu != null) Editor.ContextMenu.IsOpen = false;
	}

	/// <summary>Opens the query's file in a new instance of the program and closes its tab here.</summary>
	public void MoveToNewInstance()
	{
		if ((Query.FilePath == null || IsModified) && !Save()) return;
		var args = Environment.GetCommandLineArgs().Take (1).Where (a => a.EndsWith (".dll")).Append (Query.FilePath);
		Process.Start (new ProcessStartInfo (Environment.ProcessPath, args));
		MainForm.Instance.CloseQuery (this);
	}

	public void Dispose()
	{
		ClearGrids();
		_runner.Dispose();
		_browserPanel?.Browser.Dispose();
		Editor.Dispose();
	}
}
