namespace LINQPad.UI.Dialogs;

/// <summary>
/// The Settings dialog: a tab for each options page (OptionsPanel), opened at the page that the
/// caller names or at the first page whose text holds the search text. OK writes every page's
/// controls back to the options.
/// </summary>
internal partial class OptionsWindow : DialogWindow
{
	readonly TabControl _tabs = new() { TabStripPlacement = Dock.Left };

	public OptionsWindow (string searchText = null, string panelTitle = null, bool alternateOpen = false, bool reopened = false)
	{
		Title = "Settings";
		Width = 900;
		Height = 650;
		foreach (var panel in CreatePanels())
		{
			_tabs.Items.Add (new TabItem { Header = panel.Title, Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
			panel.ReadControls();
		}
		Content = new DockPanel { Margin = StandardWindowContentMargin }.AddChildren (ButtonPanel.OKCancel().SetDock (Dock.Bottom), _tabs);

		if (panelTitle != null)
			_tabs.SelectedItem = _tabs.Items.OfType<TabItem>().FirstOrDefault (t => string.Equals ((string)t.Header, panelTitle, StringComparison.OrdinalIgnoreCase));
		if (!string.IsNullOrEmpty (searchText)) SearchExpr (searchText);
	}

	/// <summary>The options pages (the dialogs part adds its pages here).</summary>
	partial void AddPanels (List<OptionsPanel> panels);

	List<OptionsPanel> CreatePanels()
	{
		var panels = new List<OptionsPanel>();
		AddPanels (panels);
		panels.Add (new AI.ProvidersUI.ProvidersPanel());
		return panels;
	}

	IEnumerable<OptionsPanel> Panels => _tabs.Items.OfType<TabItem>().Select (t => (OptionsPanel)((ScrollViewer)t.Content).Content);

	/// <summary>Selects the first page that holds the text (in a label, check box or other text).</summary>
	public void SearchExpr (string text)
	{
		var tab = _tabs.Items.OfType<TabItem>().FirstOrDefault (t => ((ScrollViewer)t.Content).Content is DependencyObject d && ContainsText (d, text));
		if (tab == null) return;
		_tabs.SelectedItem = tab;
		// The innermost element that holds the text is outlined once the page is laid out.
		var match = FindText ((DependencyObject)((ScrollViewer)tab.Content).Content, text);
		Dispatcher.BeginInvoke (() =>
		{
			if (match is FrameworkElement e && AdornerLayer.GetAdornerLayer (e) is { } layer)
			{
				if (_searchAdorner != null) AdornerLayer.GetAdornerLayer (_searchAdorner.AdornedElement)?.Remove (_searchAdorner);
				layer.Add (_searchAdorner = new SearchAdorner (e));
				e.BringIntoView();
			}
		}, DispatcherPriority.Loaded);
	}

	SearchAdorner _searchAdorner;

	static DependencyObject FindText (DependencyObject d, string text) =>
		LogicalTreeHelper.GetChildren (d).OfType<DependencyObject>().Where (c => ContainsText (c, text)).Select (c => FindText (c, text)).FirstOrDefault() ?? d;

	static bool ContainsText (DependencyObject d, string text) =>
		(d is TextBlock tb && tb.Text.Contains (text, StringComparison.OrdinalIgnoreCase)) ||
		(d is ContentControl { Content: string s } && s.Contains (text, StringComparison.OrdinalIgnoreCase)) ||
		LogicalTreeHelper.GetChildren (d).OfType<DependencyObject>().Any (c => ContainsText (c, text));

	/// <summary>Saves the stores that the pages write (the pages with stores of their own save them themselves).</summary>
	partial void SaveOptions();

	public override void Accept()
	{
		if (!Panels.All (p => p.WriteControls())) return;
		SaveOptions();
		base.Accept();
	}
}
