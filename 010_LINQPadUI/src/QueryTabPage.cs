namespace LINQPad.UI;

/// <summary>The query tabs of the main window: one QueryTabPage for each open query.</summary>
internal class QueryTabs : TabControl
{
	public IEnumerable<QueryTabPage> Pages => Items.OfType<QueryTabPage>();

	/// <summary>The plus button, at the right end of the tab headers: it opens a new query.</summary>
	public readonly PlusButton PlusButton = new() { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };

	public QueryTabs()
	{
		PlusButton.MouseLeftButtonUp += (_, _) => MainForm.Instance.NewQuery();
		// No tabs are restored at start, so the button shows its plus at once.
		PlusButton.SignalAsComplete();
	}

	/// <summary>The tab's close button (or a middle click on its header) closes its query.</summary>
	public void OnCloseTabButtonClicked (QueryTabPage page) => MainForm.Instance.CloseQuery (page.QueryControl);

	protected override void OnKeyDown (KeyEventArgs e)
	{
		// Ctrl+Tab and Ctrl+Shift+Tab are the main window's (CycleQueries), not the tab control's.
		if (e.Key == Key.Tab && KeyboardManager.Modifiers is ModifierKeys.Control or (ModifierKeys.Control | ModifierKeys.Shift))
			return;
		base.OnKeyDown (e);
	}
}

/// <summary>A query's tab: its header (title, modified and running marks, close button) and its QueryControl.</summary>
internal class QueryTabPage : TabItem
{
	public readonly QueryTabs Owner;
	public readonly QueryControl QueryControl;
	public new readonly QueryTabHeader Header;

	public QueryCore Query => QueryControl.Query;

	/// <summary>Every tab can be closed (closing the last one opens a new query).</summary>
	public bool AllowCloseButton => true;

	public QueryTabPage (QueryTabs owner, QueryControl queryControl)
	{
		Owner = owner;
		QueryControl = queryControl;
		base.Header = Header = new QueryTabHeader (this);
		Content = queryControl;
	}
}
