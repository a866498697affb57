// Stands in for Avalonia XPF's Avalonia.Xpf.Controls.NativeWebView, a WPF control that shows the platform's own web
// view (WKWebView on macOS) when WPF runs on Avalonia. No native web view is available here: the control keeps its
// navigation history (Navigate or setting Source, NavigateToString, GoBack, GoForward raise NavigationStarted, which
// may cancel, then NavigationCompleted, reporting no success) and shows the address it would show.
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace Avalonia.Xpf.Controls
{
	public class WebViewNavigationStartingEventArgs : EventArgs
	{
		public WebViewNavigationStartingEventArgs (Uri request) => Request = request;

		/// <summary>The address asked for (null for a document given as text).</summary>
		public Uri Request { get; }
		public bool Cancel { get; set; }
	}

	public class WebViewNavigationCompletedEventArgs : EventArgs
	{
		public WebViewNavigationCompletedEventArgs (Uri request, bool isSuccess) => (Request, IsSuccess) = (request, isSuccess);

		public Uri Request { get; }
		/// <summary>False: there is no web engine that could load it.</summary>
		public bool IsSuccess { get; }
	}

	public class NativeWebView : ContentControl
	{
		readonly List<Uri> _history = new ();
		int _current = -1;

		public event EventHandler<WebViewNavigationStartingEventArgs> NavigationStarted;
		public event EventHandler<WebViewNavigationCompletedEventArgs> NavigationCompleted;

		/// <summary>The address shown (null for none, or for a document given as text); setting it navigates there.</summary>
		public Uri Source
		{
			get => _current >= 0 ? _history[_current] : null;
			set => Navigate (value);
		}

		public bool CanGoBack => _current > 0;
		public bool CanGoForward => _current + 1 < _history.Count;

		public void Navigate (Uri uri)
		{
			if (!Start (uri)) return;
			_history.RemoveRange (_current + 1, _history.Count - _current - 1);
			_history.Add (uri);
			Show (++_current);
		}

		public void NavigateToString (string html) => Navigate (null);

		public void GoBack () => Go (_current - 1);
		public void GoForward () => Go (_current + 1);

		void Go (int index)
		{
			if (index < 0 || index >= _history.Count || !Start (_history[index])) return;
			Show (_current = index);
		}

		bool Start (Uri uri)
		{
			var args = new WebViewNavigationStartingEventArgs (uri);
			NavigationStarted?.Invoke (this, args);
			return !args.Cancel;
		}

		void Show (int index)
		{
			var uri = _history[index];
			Content = new TextBlock { Text = "No native web view is available to show " + (uri?.ToString () ?? "this page") + "." };
			NavigationCompleted?.Invoke (this, new WebViewNavigationCompletedEventArgs (uri, false));
		}
	}
}
