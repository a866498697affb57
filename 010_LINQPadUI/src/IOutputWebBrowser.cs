namespace LINQPad.UI;

/// <summary>
/// A browser that shows output as it comes: HTML is appended to the page, and the page is cleared for the next run.
/// </summary>
internal interface IOutputWebBrowser : IApplyTheme
{
	void AppendContent (string html);

	Task ClearContentBSync ();

	/// <summary>
	/// Called before the browser's control moves to another parent (a browser control may have to keep its page across the
	/// move); the move is over when the result is disposed.
	/// </summary>
	IAsyncDisposable BeginReparenting ();
}

/// <summary>The browser that shows query results: an output browser that is also a simple web browser, of the current browser engine.</summary>
internal interface IResultsWebBrowser : IOutputWebBrowser, ISimpleWebBrowser
{
	static IResultsWebBrowser Create () => new OutputWebBrowser (ISimpleWebBrowser.Create ());
}
