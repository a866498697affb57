/*
 * Shows OpenRouter web pages in an embedded browser inside a modal dialog, and returns either a
 * model id the user copies or an API key obtained by a PKCE sign-in. Each public entry point sets
 * `_initialUri` and a window size, adds any extra header controls, then calls ShowDialog. The
 * Loaded handler then initialises the browser, restores saved cookies and navigates to that URI.
 * On the first close attempt, the cookies for openrouter.ai domains are saved before the window
 * really closes. The back and forward buttons are refreshed from the browser history after loading
 * and after every history change.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using LINQPad.UI;
using LINQPad.UI.AI;

namespace LINQPad.UI.AI.ProvidersUI;

sealed class OpenRouterWebWindow : DialogWindow
{
	/// <summary>
	/// The window is created with its owner and handed to the action, which chooses which page to
	/// show.
	/// </summary>
	public static void RunTryModeless(Action<OpenRouterWebWindow> action, Window owner)
	{
		action(new OpenRouterWebWindow { Owner = owner });
	}

	ISimpleWebBrowser browser = ISimpleWebBrowser.Create();

	/// <summary>
	/// The same slot is used to load and to save cookies, so a sign-in carries over to later
	/// windows.
	/// </summary>
	const string
		InteractiveCookieSlot = ".ai:BrowserCookies.OpenRouter";

	/// <summary>
	/// Each Show/Get method sets `_initialUri` before ShowDialog, because the Loaded handler reads
	/// it. `_authUri` is kept so the auth page can be reopened later.
	/// </summary>
	Uri 
		_initialUri,
		_authUri;

	TextBlock txtSuccessful;

	bool _canClose;

	DockPanel panTop;

	ToolButton
		btnBack,
		btnForward;

	public OpenRouterWebWindow()
	{
		Title = "LINQPad ◄► OpenRouter";

		var topMargin = new Thickness(5, 6, 3, 5);

		Content = new DockPanel()
			.AddChildren(
				new Border().SetDock(Dock.Top).AddChildren(
					panTop = new DockPanel
					{
						LastChildFill = false
					}.VerticallyCentered().AddChildren(
						btnBack = new ToolButton(WpfImages.LeftChevron.ToImage(14), variableWidth: false, padding: 4).SetMargin(topMargin).SetDock(Dock.Left).AddClickHandler(_ => browser.GoBack()),
						btnForward = new ToolButton(WpfImages.RightChevron.ToImage(14), variableWidth: false, padding: 4).SetMargin(topMargin).SetDock(Dock.Left).AddClickHandler(_ => browser.GoForward()))),
				new Grid().AddChildren(
					txtSuccessful  = WpfExtensions.ToTextBlock("Successful", bold: true).VerticallyCentered().HorizontallyCentered().SetVisible(false),
					browser.AsControl()));

		Loaded += async (_, _) =>
		{
			// The browser must finish initialising before cookies are loaded and Source is set.
			await browser.InitBrowserBSync(); 
			browser.LoadCookies(InteractiveCookieSlot);
			browser.Source = _initialUri;

			csm();
		};

		browser.HistoryChanged += (s,e) => csm();
	}

	protected override async void OnClosing(CancelEventArgs e)
	{
		// The first close is cancelled so cookies can be saved asynchronously. `_canClose` is set
		// before the await, so the later Close() skips this block and closes. A failed save yields
		// false rather than blocking the close.
		if (!_canClose)
		{
			_canClose = true;

			e.Cancel = true;

			await browser.SaveCookiesBSync(InteractiveCookieSlot, domain => domain.EndsWith("openrouter.ai", StringComparison.OrdinalIgnoreCase)).OnAnyError(false);
			Close(); 
		}
		
		base.OnClosing(e);
	}

	public void ShowActivity()
	{
		_initialUri = new ("https://openrouter.ai/activity");

		Width = 1200;
		Height = 1000;

		this.ShowDialog(true);
	}

	public void ShowModel(string model)
	{
		_initialUri = new("https://openrouter.ai/" + model);

		Width = 1100;
		Height = 1000;

		this.ShowDialog(true);
	}

	public string GetModel()
	{
		Width = 1100;
		Height = 900;

		_initialUri = new ("https://openrouter.ai/models?fmt=cards&order=top-weekly");

		// Clipboard text that already contains "/" is cleared, so the polling loop below does not
		// accept stale text as a model id.
		if (Clipboard.GetText().Contains("/"))
			UtilCore.Try(() => Clipboard.SetText(""));

		panTop.LastChildFill = true;
		
		panTop.AddChildren(
			"Click the Copy button next to a model description to import it into LINQPad".ToTextBlock(false, false, null, true)
				.BindToTheme(TextBlock.ForegroundProperty, "GreenTextBrush")
				.SetMargin(12));

		string model = null;
		bool closed = false;
		Closed += (_, _) => closed = true;

		Loaded += async (_, _) =>
		{
			// The clipboard is checked every 100 ms. Any text containing "/", such as
			// "vendor/name", is taken as the model. There is a 200 ms pause before Accept, and
			// `closed` stops the loop if the user closes the window first.
			while (!closed)
			{
				await Task.Delay(100);
				if (closed) break;
				var txt = Clipboard.GetText();

				if (txt.Contains("/"))
				{
					model = txt;
					await Task.Delay(200);
					if (!closed) Accept();
					break;
				}
			}
		};

		this.ShowDialog(true);

		return model;
	}

	public string GetApiKey()
	{
		Width = 600;
		Height = 800;
		
		// Only the SHA-256 challenge goes into the auth URL. The verifier itself is sent later
		// with the code, so the key exchange can be matched to this request.
		var codeVerifier = Guid.NewGuid().ToString();
		var codeChallenge = CreateSHA256CodeChallenge(codeVerifier);

		_authUri = _initialUri = new Uri("https://openrouter.ai/auth?callback_url=http://localhost:3000/LINQPad&code_challenge=" + codeChallenge + "&code_challenge_method=S256");

		panTop.LastChildFill = true;
		
		panTop.AddChildren(
			new WpfLinkLabel(() => browser.Source = _authUri) { Text = "Re-request API Key", FontSize = ThemerX.DefaultFontSize * 1.2, FontWeight = FontWeights.Bold, Padding = default, Margin = new (12) });

		browser.SourceChanged += (_, _) =>
		{
			// If the site lands on its home page, the browser is sent back to the auth URL.
			if (browser.Source == new Uri("https://openrouter.ai/"))
			{
				browser.Source = _authUri;
			}
		};
		
		string authKey = null;

		browser.Navigating += async (_, args) =>
		{
			// The callback navigation carries the code. Text after "code=" is taken up to the next
			// '&', so "…/LINQPad?code=abc&x=1" gives "abc".
			if (args.Uri.Contains("?code="))
			{
				browser.AsControl().SetVisible(false);
				txtSuccessful.SetVisible(true);
				
				var codeParam = args.Uri[(args.Uri.IndexOf("code=") + 5)..];
				var code = codeParam.Split('&')[0];

				authKey = await SwapKeyBSync(code, codeVerifier);

				browser.AsControl().SetVisible(false);
				
				Accept();
			}
		};

		this.ShowDialog(true);

		return authKey;
	}

	/// <summary>
	/// The code and verifier are posted as JSON, and the "key" property of the reply is returned. A
	/// network error, a non-JSON reply or a missing key is logged and shown, and the method returns
	/// null, so GetApiKey returns null.
	/// </summary>
	async Task<string> SwapKeyBSync(string code, string codeVerifier)
	{
		using var client = new HttpClient();

		var requestBody = new 
		{
			code = code,
			code_verifier = codeVerifier,
			code_challenge_method = "S256"
		};

		var json = JsonSerializer.Serialize(requestBody);
		using var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

		try
		{
			using var response = await client.PostAsync("https://openrouter.ai/api/v1/auth/keys", content);
		
			var responseJson = await response.Content.ReadAsStringAsync();

			var responseData = JsonSerializer.Deserialize<JsonElement>(responseJson);
			return responseData.GetProperty("key").GetString();
		}
		catch (Exception ex)
		{
			Log.Write(ex);
			MBox.ShowError($"Unable to automatically parse API key - {ex.Message}");
			return null;
		}
	}

	public static string CreateSHA256CodeChallenge(string input) 
	{
		var inputBytes = Encoding.UTF8.GetBytes(input);
		var hashBytes = System.Security.Cryptography.SHA256.HashData(inputBytes);
		
		// The hash is 32 bytes, which encodes to 44 Base64 characters ending in one '='. Trimming
		// leaves 43 characters.
		var base64 = Convert.ToBase64String(hashBytes);
		
		// Convert to a URL-safe Base64 string
		return base64.TrimEnd('=').Replace('+', '-').Replace('/', '_');
	}
	
	// ReSharper disable once InconsistentNaming
	void csm()
	{
		// This is called after loading and on every history change. Disabled buttons are dimmed to
		// 30% opacity.
		btnBack.IsEnabled = browser.CanGoBack;
		btnForward.IsEnabled = browser.CanGoForward;
		btnBack.Opacity = btnBack.IsEnabled ? 1 : .3;
		btnForward.Opacity = btnForward.IsEnabled ? 1 : .3;
	}
}
