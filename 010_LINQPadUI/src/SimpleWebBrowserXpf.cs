/*
 * Implements ISimpleWebBrowser on Avalonia XPF's NativeWebView. NavigationStarted becomes a
 * cancellable Navigating event unless SuppressNavigationIntercept is set by NavigateToUriBSync or
 * SetDocumentTextBSync. Each SourceUpdated raises both SourceChanged and HistoryChanged.
 * Initialisation and theming need no work here.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Xpf.Controls;
using LINQPad.Threading;
// ReSharper disable StringLiteralTypo

namespace LINQPad.UI;

class SimpleWebBrowserXpf : NativeWebView, ISimpleWebBrowser, IDisposable, IApplyTheme
{
	public event EventHandler<WebNavigatingEventArgs>? Navigating;
	public event EventHandler? HistoryChanged;
	public event EventHandler? SourceChanged;

	public bool IsDisposed { get; private set; }

	protected bool SuppressNavigationIntercept = false;
	
	public SimpleWebBrowserXpf()
	{
		this.NavigationStarted += (sender, args) =>
		{
			if (SuppressNavigationIntercept) return;
			var navArgs = new WebNavigatingEventArgs(args.Request?.ToString());
			Navigating?.Invoke(this, navArgs);
			args.Cancel = navArgs.Cancel;
		};

		this.SourceUpdated += (sender, args) =>
		{
			SourceChanged?.Invoke(this, EventArgs.Empty);
			HistoryChanged?.Invoke(this, EventArgs.Empty);
		};
	}

	public virtual void Dispose()
	{
		IsDisposed = true;
		// Clearing Navigating detaches every handler, so none sees later navigations.
		Navigating = null;
	}

	public async Task NavigateToUriBSync(Uri uri)
	{
		SuppressNavigationIntercept = true;
		try
		{
			await NavigateAndAwaitBSync(() => Navigate(uri));
		}
		finally
		{
			SuppressNavigationIntercept = false;
		}
	}

	public async virtual Task SetDocumentTextBSync(string html)
	{
		SuppressNavigationIntercept = true;
		try
		{
			await NavigateAndAwaitBSync(() => NavigateToString(html));
		}
		finally
		{
			SuppressNavigationIntercept = false;
		}
	}

	protected async Task NavigateAndAwaitBSync(Action action)
	{
		var ready = new AsyncManualResetEvent();

		void eh(Object? sender, WebViewNavigationCompletedEventArgs args) => ready.Set();

		try
		{
			NavigationCompleted += eh;
			action();

			// Waits in 1000 ms slices. The loop ends on disposal, on completion, or on a timeout
			// while the view is visible, which is logged. While the view is hidden, a timeout just
			// starts another slice, so the wait lasts until the view becomes visible, completes or
			// is disposed.
			while (true)
			{
				var timedOut = await ready.WaitAsync().WithTimeout(1000).OnTimeout(true);
				if (IsDisposed)
				{
					break;
				}

				if (!timedOut)
				{
					break;
				}

				if (this.IsVisible)
				{
					LogCore.Write("Native Web Browser initialization timed out");
					break;
				}
			}
		}
		finally
		{
			// Detached in finally so an abandoned wait leaves no handler behind.
			NavigationCompleted -= eh;
		}
	}

	public virtual void ApplyTheme(bool init)
	{
	}

	public Task InitBrowserBSync()
	{
		return Task.CompletedTask;
	}

	void ISimpleWebBrowser.GoBack() => GoBack();
	void ISimpleWebBrowser.GoForward() => GoForward();

	FrameworkElement ISimpleWebBrowser.AsControl() => this;
}
