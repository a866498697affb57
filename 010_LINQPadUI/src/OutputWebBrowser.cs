namespace LINQPad.UI;

/// <summary>
/// The results browser: a page of the HTML that the query has sent so far, shown in the simple browser of the current
/// browser engine (ISimpleWebBrowser.Create). Each change shows the page again, one at a time, in the order asked.
/// </summary>
class OutputWebBrowser : IResultsWebBrowser
{
	readonly ISimpleWebBrowser _browser;
	readonly StringBuilder _content = new();
	readonly AsyncFifoLock _lock = new();
	Task _init;
	string _shownPage;

	public OutputWebBrowser (ISimpleWebBrowser browser) => _browser = browser;

	public string Page
	{
		get { lock (_content) return StyledPage (_content.ToString()); }
	}

	/// <summary>A page of the HTML, with the results' style sheet.</summary>
	public static string StyledPage (string body) =>
		"<!DOCTYPE html><html><head><meta charset=\"utf-8\">" + Dialogs.ResultsStyleWindow.CustomStyleElement + "</head><body>" + body + "</body></html>";

	public void AppendContent (string html)
	{
		lock (_content) _content.Append (html);
		_ = ShowPageBSync();
	}

	public Task ClearContentBSync()
	{
		lock (_content) _content.Clear();
		return ShowPageBSync();
	}

	/// <summary>After the move, the page is shown again (the browser's control may have lost it).</summary>
	public IAsyncDisposable BeginReparenting() => new Reparenting (this);

	sealed class Reparenting (OutputWebBrowser owner) : IAsyncDisposable
	{
		public async ValueTask DisposeAsync()
		{
			owner._shownPage = null;
			await owner.ShowPageBSync();
		}
	}

	/// <summary>Shows the page unless it is shown already; a browser that fails to show it is logged.</summary>
	internal async Task ShowPageBSync()
	{
		try
		{
			using (await _lock.EnterAsync())
			{
				var page = Page;
				if (page == _shownPage) return;
				await InitBrowserBSync();
				await _browser.SetDocumentTextBSync (page);
				_shownPage = page;
			}
		}
		catch (Exception ex)
		{
			Log.Write (ex, "Results browser");
		}
	}

	public Task InitBrowserBSync() => _init ??= _browser.InitBrowserBSync();

	public Task NavigateToUriBSync (Uri uri) => _browser.NavigateToUriBSync (uri);

	public Task SetDocumentTextBSync (string html) => _browser.SetDocumentTextBSync (html);

	public event EventHandler<WebNavigatingEventArgs> Navigating { add => _browser.Navigating += value; remove => _browser.Navigating -= value; }

	public event EventHandler SourceChanged { add => _browser.SourceChanged += value; remove => _browser.SourceChanged -= value; }

	public event EventHandler HistoryChanged { add => _browser.HistoryChanged += value; remove => _browser.HistoryChanged -= value; }

	public FrameworkElement AsControl() => _browser.AsControl();

	public Uri Source { get => _browser.Source; set => _browser.Source = value; }

	public bool CanGoBack => _browser.CanGoBack;

	public bool CanGoForward => _browser.CanGoForward;

	public void GoBack() => _browser.GoBack();

	public void GoForward() => _browser.GoForward();

	public void ApplyTheme (bool init) => _browser.ApplyTheme (init);

	public void Dispose() => _browser.Dispose();
}
