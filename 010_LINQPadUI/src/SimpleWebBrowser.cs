/*
 * Wraps the WinForms WebBrowser control so it can act as an ISimpleWebBrowser in a WPF tree. The
 * control sits in a WindowsFormsHost inside a Border, and AsControl hands out that Border.
 * Navigations the control starts are raised through Navigating, where a handler may cancel them.
 * NavigateToUriBSync and SetDocumentTextBSync set SuppressNavigationIntercept around their own
 * loads so those loads skip that check.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using LINQPad.Threading;

namespace LINQPad.UI;

class SimpleWebBrowser : System.Windows.Forms.WebBrowser, ISimpleWebBrowser, IDisposable, IApplyTheme
{
	public event EventHandler<WebNavigatingEventArgs>? Navigating;
	public event EventHandler? HistoryChanged;
	public event EventHandler? SourceChanged;

	protected bool SuppressNavigationIntercept = false;
	protected Border _winFormsHost = null!;

	public new Uri? Source { get => base.Url; set => base.Url = value; }

	public SimpleWebBrowser()
	{
		_winFormsHost = new Border { Child = new System.Windows.Forms.Integration.WindowsFormsHost { Child = this } };
		ApplyTheme(true);
	}

	protected override void OnNavigated(WebBrowserNavigatedEventArgs e)
	{
		base.OnNavigated(e);
		HistoryChanged?.Invoke(this, EventArgs.Empty);
	}

	protected override void OnNavigating(WebBrowserNavigatingEventArgs e)
	{
		if (!SuppressNavigationIntercept)
		{
			var args = new WebNavigatingEventArgs(e.Url?.ToString());
			Navigating?.Invoke(this, args);
			// The handler's Cancel choice is copied onto the WinForms arguments before the base
			// call, so the control honours it.
			e.Cancel = args.Cancel;
		}
		base.OnNavigating(e);
	}

	protected async Task NavigateAndAwaitBSync(Action action)
	{
		var ready = new AsyncManualResetEvent(false);

		void eh(Object sender, WebBrowserDocumentCompletedEventArgs args)
		{
			ready.Set();
		}

		try
		{
			// The handler is attached before the action runs, so a completion raised during the
			// action is still caught. It is detached in finally even when the 10000 ms wait times
			// out.
			DocumentCompleted += eh;
			action();
			await ready.WaitAsync().WithTimeout(10000);
		}
		finally
		{
			DocumentCompleted -= eh;
		}
	}

	public async Task NavigateToUriBSync(Uri uri)
	{
		SuppressNavigationIntercept = true;
		try
		{
			await NavigateAndAwaitBSync(() => Url = uri);
		}
		finally
		{
			SuppressNavigationIntercept = false;
		}
	}

	public virtual Task SetDocumentTextBSync(string html)
	{
		SuppressNavigationIntercept = true;
		DocumentText = html;
		SuppressNavigationIntercept = false;
		return Task.CompletedTask;
	}

	public virtual void ApplyTheme(bool init)
	{
	}

	public Task InitBrowserBSync()
	{
		return Task.CompletedTask;
	}
	public void FocusBrowser()
	{
		// Does nothing when no document is loaded or nothing in it is active.
		var doc = Document;
		if (doc != null && doc.ActiveElement != null)
			doc.ActiveElement.Focus();
	}

	/// <summary>
	/// Callers place the Border host in WPF layouts, not the WinForms control itself.
	/// </summary>
	FrameworkElement ISimpleWebBrowser.AsControl() => _winFormsHost;

    void ISimpleWebBrowser.GoBack() => GoBack();
    void ISimpleWebBrowser.GoForward() => GoForward();

	bool ISimpleWebBrowser.CanGoBack => CanGoBack;
	bool ISimpleWebBrowser.CanGoForward => CanGoForward;
}
