/*
 * Implements ISimpleWebBrowser on the WPF WebView2 control. InitBrowserBSync must finish before
 * navigation or cookie calls, since those use CoreWebView2. It obtains an environment and
 * initialises the core, and SetEnvironment then records the environment and wires process-failure
 * and history events. HasCrashed combines a local flag with environments WebView2Util has
 * registered as bad, so one failing browser can mark its environment for others. Cookies can be
 * saved as JSON to a named password slot and restored from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Windows.Input;
using Color = System.Drawing.Color;
using System.Text.Json;

namespace LINQPad.UI;

class SimpleWebBrowser2 : WebView2, ISimpleWebBrowser, IDisposable, IApplyTheme
{
	public event EventHandler<WebNavigatingEventArgs>? Navigating;
	public event EventHandler? HistoryChanged;
	public new event EventHandler? SourceChanged;

	public bool IsDisposed { get; private set; }

	protected bool SuppressNavigationIntercept = false;
	protected CoreWebView2Environment? Environment;
	/// <summary>
	/// Set on failed initialisation, on a critical process failure or when the core is lost; only
	/// the protected HasCrashed setter can clear it.
	/// </summary>
	private bool _hasCrashed;
	/// <summary>
	/// Holds the first initialisation task, so later InitBrowserBSync calls await the same work.
	/// </summary>
	private Task? _initTask;

	public SimpleWebBrowser2()
	{
		this.NavigationStarting += (sender, args) =>
		{
			if (SuppressNavigationIntercept) return;
			var navArgs = new WebNavigatingEventArgs(args.Uri);
			Navigating?.Invoke(this, navArgs);
			args.Cancel = navArgs.Cancel;
		};
		ApplyTheme(true);
		// GotFocus is a routed event, so this runs when focus reaches this element or anything
		// inside it, pulling focus onto the control itself.
		FocusManager.AddGotFocusHandler(this, new RoutedEventHandler(HandleGotFocusForReal));
		
		base.SourceChanged += (sender, args) =>
		{
			this.SourceChanged?.Invoke(this, EventArgs.Empty);
		};

		// Zoom is only assigned when the combined zoom differs from 1.
		if (ThemerX.CombinedZoom != 1)
			ZoomFactor = ThemerX.CombinedZoom;
	}

	protected override void Dispose(bool disposing)
	{
		// Set first so the navigation methods return early from now on; a NullReferenceException
		// from the base disposal is swallowed so Dispose still completes.
		IsDisposed = true;
		FocusManager.RemoveGotFocusHandler(this, HandleGotFocusForReal);

		try
		{
			base.Dispose(disposing);
		}
		catch (System.NullReferenceException)
		{
		}
	}

	void HandleGotFocusForReal(object sender, RoutedEventArgs e)
	{
		if (!IsFocused)
			Focus();
	}

	protected async Task NavigateAndAwaitBSync(Action action)
	{
		// Returns at once after disposal; otherwise waits up to 10000 ms for NavigationCompleted,
		// having subscribed before the action runs.
		if (this.IsDisposed) return;
		var ready = new LINQPad.Threading.AsyncManualResetEvent();
		void eh(Object sender, CoreWebView2NavigationCompletedEventArgs args) => ready.Set();

		try
		{
			CoreWebView2.NavigationCompleted += eh;
			action();

			await ready.WaitAsync().WithTimeout(10000);
		}
		finally
		{
			// CoreWebView2 is checked here because it can be null by the time the wait ends, as
			// HasCrashed also allows.
			if (CoreWebView2 != null) CoreWebView2.NavigationCompleted -= eh;
		}
	}

	public async Task NavigateToUriBSync(Uri uri)
	{
		if (this.IsDisposed) return;
		SuppressNavigationIntercept = true;
		try
		{
			await NavigateAndAwaitBSync(() => CoreWebView2.Navigate(uri.ToString()));
		}
		finally
		{
			SuppressNavigationIntercept = false;
		}
	}

	public virtual async Task SetDocumentTextBSync(string html)
	{
		if (this.IsDisposed) return;
		SuppressNavigationIntercept = true;
		try
		{
			await NavigateAndAwaitBSync(() => CoreWebView2.NavigateToString(html));
		}
		finally
		{
			SuppressNavigationIntercept = false;
		}
	}

	public virtual void ApplyTheme(bool init)
	{
		var color = ThemerX.Window;
		DefaultBackgroundColor = Color.FromArgb(color.R, color.G, color.B);
	}

	public bool HasCrashed
	{
		get
		{
			// An environment that any browser has registered as bad also counts as crashed.
			if (_hasCrashed || Environment != null && WebView2Util.IsBadEnvironment(Environment))
				return true;
			
			// Environment is set only after EnsureCoreWebView2Async succeeded, so a null core here
			// means it was lost. The environment is then registered as bad and the flag is set.
			if (Environment != null && CoreWebView2 == null)
			{
				WebView2Util.RegisterBadEnvironment(Environment);
				return _hasCrashed = true;
			}

			return false;
		}
		protected set => _hasCrashed = value;
	}

	public Task InitBrowserBSync()
	{
		// The path depends on the calling thread, and because of ??= only the first call chooses
		// it.
		return _initTask ??= Thread.CurrentThread == UIProgram.UIThread ? InitOnUIThreadBSync() : InitOffUIThreadBSync();
	}

	async Task InitOffUIThreadBSync()
	{
		var exe = WebView2Util.TargetVersionFolder;
		var data = WebView2Util.GetDataFolder((int)System.Windows.Forms.Application.HighDpiMode);

		// Builds its own environment from WebView2Util's target folder and a data folder keyed by
		// the current high-DPI mode, waiting at most 6000 ms.
		var env = await CoreWebView2Environment.CreateAsync(exe, data).WithTimeout(6000, true);
		await EnsureCoreWebView2Async(env);
		SetEnvironment(env);
	}

	async Task InitOnUIThreadBSync()
	{
		// The lookup with false is tried first, and the one with true only when it yields null.
		var env = await WebView2Util.GetWeb2EnvironmentBSync(false)
			?? await WebView2Util.GetWeb2EnvironmentBSync(true);

		if (env == null)
		{
			_hasCrashed = true;
			throw new InvalidOperationException("Unable to initialize WebView2 environment");
		}

		try
		{
			await EnsureCoreWebView2Async(env);
		}
		catch (Exception ex) when (ex is FileNotFoundException or COMException)
		{
			WebView2Util.RegisterBadEnvironment(env);
			_hasCrashed = true;
			throw;
		}

		SetEnvironment(env);
	}

	void SetEnvironment(CoreWebView2Environment env)
	{
		this.Environment = env;
		CoreWebView2.ProcessFailed += (sender, args) =>
		{
			// Only failures WebView2Util judges critical are logged and set the crash state; any
			// other failure is ignored here.
			if (WebView2Util.IsCritical(args))
			{
				WebView2Util.LogFailure(args, null, null);
				WebView2Util.RegisterBadEnvironment(env);
				_hasCrashed = true;
			}
		};
		// History changes can only be forwarded once the core exists, which is why this is wired
		// here rather than in the constructor.
		CoreWebView2.HistoryChanged += (s, e) => HistoryChanged?.Invoke(this, EventArgs.Empty);
	}

	FrameworkElement ISimpleWebBrowser.AsControl() => this;

	public double Zoom { get => ZoomFactor; set => ZoomFactor = value; }

	public class CookieData
	{
		public string Name { get; set; }
		public string Value { get; set; }
		public string Domain { get; set; }
		public string Path { get; set; }
		public long Expires { get; set; }
		public bool HttpOnly { get; set; }
		public bool Secure { get; set; }
		public string SameSite { get; set; }
	}

	/// <summary>
	/// Keeps the cookies whose domain passes domainPredicate and stores them as a JSON list under
	/// slot through Util.SetPassword. Any exception is logged and reported as false instead of
	/// thrown.
	/// </summary>
	public async Task<bool> SaveCookiesBSync(string slot, Func<string, bool> domainPredicate)
	{
		try
		{
			var cookieManager = this.CoreWebView2.CookieManager;
			// A null URI asks the cookie manager for cookies of every URI.
			var cookies = await cookieManager.GetCookiesAsync(null);
			// Expires goes through DateTime.ToBinary so LoadCookies can rebuild the same DateTime,
			// kind included, with FromBinary; SameSite is kept as its enum name.
			var cookieDataList = cookies.Where(c => domainPredicate(c.Domain)).Select(cookie => new CookieData
			{
				Name = cookie.Name,
				Value = cookie.Value,
				Domain = cookie.Domain,
				Path = cookie.Path,
				Expires = cookie.Expires.ToBinary(),
				HttpOnly = cookie.IsHttpOnly,
				Secure = cookie.IsSecure,
				SameSite = cookie.SameSite.ToString()
			}).ToList();
			var json = JsonSerializer.Serialize(cookieDataList);
			Util.SetPassword(slot, json);
			return true;
		}
		catch (Exception ex)
		{
			Log.Write(ex);
			return false;
		}
	}

	/// <summary>
	/// Does nothing when the slot holds no value, the JSON yields null or the core has no cookie
	/// manager; exceptions are logged, not thrown.
	/// </summary>
	public void LoadCookies(string slot)
	{
		try
		{
			if (!PasswordManager.Instance.HasPassword(slot))
				return;

			var json = Util.GetPassword(slot);
			var cookieDataList = JsonSerializer.Deserialize<List<CookieData>>(json);
			if (cookieDataList == null)
				return;

			var cookieManager = this.CoreWebView2.CookieManager;
			if (cookieManager == null)
				return;

			foreach (var data in cookieDataList)
			{
				var cookie = cookieManager.CreateCookie(data.Name, data.Value, data.Domain, data.Path);
				cookie.Expires = DateTime.FromBinary(data.Expires);
				cookie.IsHttpOnly = data.HttpOnly;
				cookie.IsSecure = data.Secure;
				// A SameSite name that fails to parse leaves the cookie's default in place rather
				// than failing the load.
				if (Enum.TryParse<CoreWebView2CookieSameSiteKind>(data.SameSite, out var sameSite))
				{
					cookie.SameSite = sameSite;
				}
				// AddOrUpdateCookie may overwrite an existing cookie with the same name, domain
				// and path.
				cookieManager.AddOrUpdateCookie(cookie);
			}
		}
		catch (Exception ex)
		{
			Log.Write(ex);
		}
	}
}
