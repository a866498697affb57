namespace LINQPad.UI;

partial class QueryControl
{
	/// <summary>The results browser (of the browser engine that BrowserEngine selects), in the results area.</summary>
	internal class BrowserPanel : DockPanel
	{
		public readonly IResultsWebBrowser Browser = IResultsWebBrowser.Create();

		public BrowserPanel() => this.AddChildren (new Border { Child = Browser.AsControl() });
	}

	/// <summary>Null while no browser can be had: the results then show as text.</summary>
	BrowserPanel _browserPanel;

	internal IResultsWebBrowser ResultsBrowser => _browserPanel?.Browser;

	/// <summary>The results' HTML goes to the browser; when it can't start (e.g. no WebView2 runtime), the results show as text.</summary>
	async void InitBrowserPanel()
	{
		try
		{
			_browserPanel = new BrowserPanel();
			if (_output.Child == _results) _output.Child = _browserPanel;
			// A browser control starts once it is in a window.
			await _browserPanel.Browser.InitBrowserBSync();
		}
		catch (Exception ex)
		{
			Log.Write (ex, "Results browser");
			if (_browserPanel != null && _output.Child == _browserPanel) _output.Child = _results;
			_browserPanel = null;
		}
	}
}
