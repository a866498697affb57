using System.Runtime.Loader;
using System.Security;

using Microsoft.Identity.Client;

using static LINQPad.Util;
using static LINQPad.Util.MSAL;

namespace LINQPad;

using Prompt = Util.MSAL.Prompt;
using AuthenticationResult = Microsoft.Identity.Client.AuthenticationResult;

/// <summary>
/// Acquires tokens through MSAL, keeping one client app per (clientID, authority) along with the
/// account that last signed in through it.
/// </summary>
static class MSALBridge
{
	public static bool InInteractiveLogin { get; private set; }

	static Dictionary<(string clientID, string authority), ClientApplicationWrapper> _clientApps = new();
	static (string clientID, string authority, string scopes, string userName) _lastCancelParams;
	static Exception? _lastCancelError;
	static DateTime _lastDialogCloseTime;
	static int _consecutiveDialogCount;

	internal record ClientApplicationWrapper (IPublicClientApplication ClientApp)
	{
		public IAccount? Account;
	}

	static ClientApplicationWrapper GetClientApplication (string clientID, string authority, string? redirectUri, bool refreshCache, out bool fromCache)
	{
		lock (_clientApps)
		{
			if (!refreshCache && _clientApps.TryGetValue((clientID, authority), out var cl))
			{
				fromCache = true;
				return cl;
			}

			fromCache = false;
			// A rebuilt app replaces the cached one and loses its remembered account.
			var builder = PublicClientApplicationBuilder.Create(clientID).WithAuthority(authority, true);
			return _clientApps[(clientID, authority)] = new ClientApplicationWrapper(
					(redirectUri == null ? builder.WithDefaultRedirectUri() : builder.WithRedirectUri(redirectUri)).Build()
				);
		}
	}

	internal static Microsoft.Identity.Client.Prompt GetPrompt (Prompt prompt) => prompt switch
	{
		Prompt.Consent           => Microsoft.Identity.Client.Prompt.Consent,
		Prompt.Create            => Microsoft.Identity.Client.Prompt.Create,
		Prompt.ForceLogin        => Microsoft.Identity.Client.Prompt.ForceLogin,
		Prompt.NoPromptUnlessNecessary    => Microsoft.Identity.Client.Prompt.NoPrompt,
		Prompt.SelectAccount     => Microsoft.Identity.Client.Prompt.SelectAccount,
		_ => Microsoft.Identity.Client.Prompt.NoPrompt,
	};

	public static async Task<IAuthenticationToken?> GetAccessTokenAsync (string authority, string[] scopes, string userID, string password, string clientID, Prompt prompt, bool refreshToken, string? promptTitle, string? redirectUri, bool useExternalBrowser, CancellationToken cancelToken)
	{
		// refreshToken also rebuilds the app, so fromCache is false and a forced refresh always
		// goes interactive. A forced login skips the silent try too.
		var app = GetClientApplication(clientID, authority, redirectUri, refreshToken, out var fromCache);

		// The most common path, such as when running a query from the query window. The cached account and clientID are unchanged.
		// https://learn.microsoft.com/en-us/entra/msal/dotnet/acquiring-tokens/desktop-mobile/acquiretokensilent#usage
		async Task<AuthenticationResult?> TrySilent ()
		{
			try
			{
				var builder = string.IsNullOrWhiteSpace(userID)
					? app.ClientApp.AcquireTokenSilent(scopes, app.Account)
					: app.ClientApp.AcquireTokenSilent(scopes, userID);
					
				return await builder.WithForceRefresh(refreshToken).ExecuteAsync().CAF();
			}
			catch (MsalUiRequiredException)
			{
				// Only UI-required failures return null, which tells the caller to go interactive.
				// Other exceptions propagate.
				return null;
			}
		}

		Task<AuthenticationResult> DoInteractiveLogin()
		{
			bool skipKnownCancel;

			// We skip doing a second login if the last login failed with the same specified parameters
			if (!refreshToken && prompt == Prompt.NoPromptUnlessNecessary && _lastCancelError != null &&
				(clientID, authority, string.Join(",", scopes), userID) == _lastCancelParams)
			{
				// ...but only if we recently did a login
				skipKnownCancel = DateTime.UtcNow < _lastDialogCloseTime.AddMilliseconds(500);
			}
			else skipKnownCancel = false;

			// Rethrowing the stored error avoids reopening a dialog the user closed under 500 ms
			// ago for identical parameters.
			if (skipKnownCancel)
				return Task.FromException<AuthenticationResult>(_lastCancelError!);

			// If they have been canceling dialogs in quick succession, it might be because they're stuck with the dialog thrown on top of itself.
			// Revert to a vanilla dialog (and possibly a vanilla UI) to see if it works better.
			if (DateTime.UtcNow < _lastDialogCloseTime.AddMilliseconds(3000))
				++_consecutiveDialogCount;
			else
				_consecutiveDialogCount = 0;

			// We need to use this hack to put the dialog on top of LINQPad:
			var putDialogOnTop = _consecutiveDialogCount == 0;

			putDialogOnTop = false; // For now... Matters only on Windows.
			InInteractiveLogin = true;

			Task<AuthenticationResult> task = null!;

			if (putDialogOnTop && SynchronizationContext.Current == null && Program.InUI && AppHost.Instance is GuiAppHost gui && gui.PostToUIThread != null)
				gui.PostToUIThread(() => task = doLogin());
			else
				task = doLogin();

			// Runs on success, failure or cancel, so the flag always resets and the close time
			// feeds the 500 ms and 3000 ms windows.
			task.ContinueWith(_ =>
			{
				InInteractiveLogin = false;
				_lastDialogCloseTime = DateTime.UtcNow;
			});

			return task;

			Task<AuthenticationResult> doLogin()
			{
				var b = app.ClientApp.AcquireTokenInteractive(scopes);

				if (putDialogOnTop)
					b = b.WithParentActivityOrWindow(LPUtil.HostWindowHandle);

				return b
					.WithUseEmbeddedWebView(!useExternalBrowser)
					.WithEmbeddedWebViewOptions(new EmbeddedWebViewOptions { Title = promptTitle })
					.WithLoginHint(userID)
					.WithPrompt(GetPrompt(prompt))
					.ExecuteAsync(cancelToken);
			}
		}

		AuthenticationResult? result;
		var sw = System.Diagnostics.Stopwatch.StartNew();

		try
		{
			if (fromCache && prompt != Prompt.ForceLogin)
			{
				result = await TrySilent();

				// It's possible the password or MFA needs to be reset on the AD side
				result ??= await DoInteractiveLogin();
			}
			else
				result = await DoInteractiveLogin();
		}
		catch (MsalClientException x)
		{
			// Scopes are joined by commas, e.g. ["a","b"] gives "a,b", so the same scopes must
			// appear in the same order to match.
			_lastCancelParams = (clientID, authority, string.Join(",", scopes), userID);
			// A user cancel is stored as MsalUiRequiredException with the original as inner
			// exception. What is rethrown now is unchanged.
			_lastCancelError = x.ErrorCode == "user_cancelled"
				? new MsalUiRequiredException("user_cancelled", x.Message, x)
				: x;

			throw;
		}
		catch (Exception ex)
		{
			// The params are left as they were, so the skip check still compares against the last
			// MsalClientException's parameters.
			_lastCancelError = ex;
			throw;
		}

		// Remembered for later silent attempts made with a blank userID.
		app.Account = result.Account;

		return new Util.MSAL.AuthenticationResult
		{
			AccessToken = result.AccessToken,
			ExpiresOn = result.ExpiresOn,
			UILatency = sw.Elapsed,
		};
	}
}
