/*
 * Defines a common surface over the embedded browser controls: navigation, document text, history
 * and theming. Create picks the implementation. The XPF engine or macOS takes the Xpf browser,
 * checked first, so noIE has no effect there. WebView2 or noIE takes SimpleWebBrowser2, and
 * anything else takes SimpleWebBrowser. Cookie saving defaults to returning false and loading to
 * doing nothing.
 */
using System;
using System.Windows;
using System.Threading.Tasks;


namespace LINQPad.UI
{
	public class WebNavigatingEventArgs : EventArgs
	{
		public string Uri { get; private set; }

		/// <summary>
		/// Handlers of Navigating can set this to stop the navigation.
		/// </summary>
		public bool Cancel { get; set; }

		public WebNavigatingEventArgs(string uri) => Uri = uri;
	}
	
	internal interface ISimpleWebBrowser : IDisposable, IApplyTheme
	{
		static ISimpleWebBrowser Create(bool noIE = false)
		{
			if (BrowserEngine.Current is XpfBrowserEngine || GlobalConstants.IsMac)
				return new SimpleWebBrowserXpf();
			
			if (BrowserEngine.Current is WebView2BrowserEngine || noIE)
				return new SimpleWebBrowser2();
				
			return new SimpleWebBrowser(); 
		}

		Task InitBrowserBSync();

		Task NavigateToUriBSync(Uri uri);

		Task SetDocumentTextBSync(string html);

		event EventHandler<WebNavigatingEventArgs>? Navigating;

		event EventHandler? SourceChanged;

		FrameworkElement AsControl();
		Uri? Source { get; set; }

		event EventHandler HistoryChanged;
		bool CanGoBack { get; }
		bool CanGoForward { get; }
		
		void GoBack();
		void GoForward();
		
		Task<bool> SaveCookiesBSync(string slot, Func<string, bool> domainPredicate) => Task.FromResult(false);
		void LoadCookies(string slot) { }
	}
}
