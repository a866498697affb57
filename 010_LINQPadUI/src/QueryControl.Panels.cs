using LINQPad.SyntaxVisualizer;

namespace LINQPad.UI;

/// <summary>
/// The output toolbar's panels besides Results, the grids and the debugger: SQL (the SQL that the run's data context sent),
/// IL (the run's methods decompiled with their IL offsets, or their native code) and Syntax (the query's Roslyn syntax tree);
/// and its layout, export and Analyze SQL buttons. A button whose target no part holds stays disabled.
/// </summary>
partial class QueryControl
{
	readonly TextBox _sqlPanel = NewTextPanel(), _ilText = NewTextPanel();
	readonly ContentControl _syntaxPanel = new();
	BrowserPanel _ilBrowser;
	readonly ColumnDefinition _editorColumn = new(), _resultsColumn = new();

	static TextBox NewTextPanel() => new() { IsReadOnly = true, TextWrapping = TextWrapping.NoWrap, BorderThickness = new Thickness(), FontFamily = ThemerX.FixedFontFamily,
		HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

	void InitPanels()
	{
		var tb = _outputToolBar;
		tb.btnLambda.Command = AllCommands.SelectLambdaPanel;
		tb.btnSql.Command = AllCommands.SelectSqlPanel;
		tb.btnIL.Command = AllCommands.SelectILPanel;
		tb.btnSyntaxTree.Command = AllCommands.SelectSyntaxTreePanel;
		tb.btnAI.Command = AllCommands.SelectAIPanel;
		tb.btnSplitVertically.Command = tb.btnSplitHorizontally.Command = AllCommands.ToggleVerticalResultLayout;
		tb.btnSplitHorizontally.SetVisible (false);
		tb.btnHideEditor.Command = AllCommands.ToggleHideEditor;
		tb.btnHideResults.Command = AllCommands.ToggleHideResults;
		// Expand: the results take the whole window (no editor, no explorer trees), and back.
		tb.btnExpandResults.Click += (_, _) =>
		{
			HideEditor = !HideEditor;
			MainForm.Instance.IsExplorerVisible = !HideEditor;
		};
		tb.btnActivateAutocompletion.Click += (_, _) => MainForm.Instance.ActivateAutocompletion();
		tb.btnShowNativeDisassembly.Click += (_, _) => ShowIL (_runner.GetNativeDisassemblyHtml);
		// The IL panel's buttons, and Analyze SQL, show with their panel.
		void ShowWith (ToolButton panel, params UIElement[] buttons)
		{
			foreach (var b in buttons) b.SetVisible (false);
			panel.IsCheckedChanged += (_, _) => { foreach (var b in buttons) b.SetVisible (panel.IsChecked); };
		}
		ShowWith (tb.btnIL, tb.btnShowCSharp1, tb.btnShowNativeDisassembly);
		ShowWith (tb.btnSql, tb.btnAnalyze);
		tb.miResultFormattingPreferences.Click += (_, _) => new Dialogs.OptionsWindow (null, "Results").ShowDialog (true);
		// The results' HTML, as a file that the browser, the spreadsheet or the word processor opens (with the results' style, or plain).
		tb.miExportHtml.Click += (_, _) => ShowBrowserHtml();
		tb.miExportExcel.Click += (_, _) => MainForm.DisplayHtmlFile (Encoding.UTF8.GetBytes (OutputWebBrowser.StyledPage (_resultsHtml)), "Results.xls");
		tb.miExportExcelNoFormat.Click += (_, _) => MainForm.DisplayHtmlFile (Encoding.UTF8.GetBytes (_resultsHtml), "Results.xls");
		tb.miExportWordNoFormat.Click += (_, _) => MainForm.DisplayHtmlFile (Encoding.UTF8.GetBytes (OutputWebBrowser.StyledPage (_resultsHtml)), "Results.doc");
		tb.miExportWord.Click += (_, _) => MainForm.DisplayHtmlFile (Encoding.UTF8.GetBytes (_resultsHtml), "Results.doc");
		tb.miOpenSQLQueryNewTab.Click += (_, _) => MainForm.Instance.NewQuery (Query, _sqlPanel.Text).Query.QueryKind = ScriptLanguage.SQL;
		// No part holds these: the fluent-syntax translation (λ has its ForNone command), a search and zoom of the results,
		// the C# 1 view beside IL, the spreadsheet's own export and SQL Server Management Studio.
		foreach (var e in new UIElement[] { tb.btnFind, tb.btnZoomIn, tb.btnZoomOut, tb.btnShowCSharp1, tb.miExportExcelTables, tb.miExportMoreOptions, tb.miOpenInSSMS })
			e.IsEnabled = false;
		BindingOperations.SetBinding (_editorColumn, ColumnDefinition.WidthProperty, new Binding ("Height") { Source = _editorRow, Mode = BindingMode.TwoWay });
		BindingOperations.SetBinding (_resultsColumn, ColumnDefinition.WidthProperty, new Binding ("Height") { Source = _resultsRow, Mode = BindingMode.TwoWay });
	}

	public void SelectResultsPanel() => SelectOutput (_outputToolBar.btnResults);
	public void SelectSqlPanel() => SelectOutput (_outputToolBar.btnSql);
	public void SelectILPanel() => SelectOutput (_outputToolBar.btnIL);
	public void SelectSyntaxTreePanel() => SelectOutput (_outputToolBar.btnSyntaxTree);

	/// <summary>Scrolls the text results to their start (ScrollOutput scrolls them onwards, and to their end).</summary>
	public void ScrollResultsToStart() => _results.ScrollToHome();

	/// <summary>Selects the next (or previous) enabled panel of the output toolbar, wrapping around.</summary>
	public void SelectNextResultsPanel (bool forward)
	{
		var button = _outputToolBar.GetSelectedPanelButton() ?? _outputToolBar.btnResults;
		do button = forward ? _outputToolBar.GetNextOutputButton (button, true) : _outputToolBar.GetPreviousOutputButton (button, true);
		while (button is { IsEnabled: false });
		if (button?.Command is RoutedCommand command) command.Execute (null, button);
		else if (button != null) SelectOutput (button);
	}

	/// <summary>The panel of a selector button (filled as it opens), or null for the Results panel.</summary>
	UIElement OpenPanel (ToolButton button)
	{
		if (button == _outputToolBar.btnSql) return _sqlPanel;
		if (button == _outputToolBar.btnIL) ShowIL (_runner.GetILHtml);
		else if (button == _outputToolBar.btnSyntaxTree) ShowSyntaxTree();
		else return null;
		return button == _outputToolBar.btnIL ? (UIElement)_ilBrowser ?? _ilText : _syntaxPanel;
	}

	/// <summary>Shows the HTML (made on a worker thread) in the IL panel's browser, or as text when no browser starts.</summary>
	async void ShowIL (Func<string> getHtml)
	{
		string html;
		try { html = await Task.Run (getHtml); }
		catch (Exception ex) { html = "<p>" + System.Net.WebUtility.HtmlEncode (ex.Message) + "</p>"; }
		_ilText.Text = HtmlText (html);
		try
		{
			_ilBrowser ??= new BrowserPanel();
			if (_outputToolBar.btnIL.IsChecked) _output.Child = _ilBrowser;
			await _ilBrowser.Browser.InitBrowserBSync();
			await _ilBrowser.Browser.ClearContentBSync();
			_ilBrowser.Browser.AppendContent (html);
		}
		catch (Exception ex)
		{
			Log.Write (ex, "IL browser");
			_ilBrowser = null;
			if (_outputToolBar.btnIL.IsChecked) _output.Child = _ilText;
		}
	}

	/// <summary>Shows the query's syntax tree (of its text as it is now) in the Syntax panel.</summary>
	async void ShowSyntaxTree()
	{
		try
		{
			var root = await _runner.GetSyntaxRootAsync();
			(_syntaxPanel.Content as IDisposable)?.Dispose();
			_syntaxPanel.Content = root == null ? new TextBlock { Text = "The syntax tree is shown for C# and VB queries.", Margin = new Thickness (5) } : new SyntaxTreeControl (root);
		}
		catch (Exception ex)
		{
			_syntaxPanel.Content = new TextBlock { Text = ex.Message, Margin = new Thickness (5) };
		}
	}

	/// <summary>Arranges the results to the right of the editor (true) or below it.</summary>
	public bool VerticalResultLayout
	{
		get => _split.ColumnDefinitions.Count > 0;
		set
		{
			if (value == VerticalResultLayout) return;
			_split.RowDefinitions.Clear();
			_split.ColumnDefinitions.Clear();
			if (value) _split.AddColumnDefinitions (_editorColumn, new ColumnDefinition { Width = new GridLength (5) }, _resultsColumn);
			else _split.AddRowDefinitions (_editorRow, new RowDefinition { Height = new GridLength (5) }, _resultsRow);
			for (var i = 0; i < _split.Children.Count; i++) _split.Children[i].SetRowColumn (value ? 0 : i, value ? i : 0);
			_outputToolBar.btnSplitVertically.SetVisible (!value);
			_outputToolBar.btnSplitHorizontally.SetVisible (value);
		}
	}
}
