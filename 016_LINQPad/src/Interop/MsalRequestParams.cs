using MSAL = LINQPad.Util.MSAL;

namespace LINQPad.Interop;

/// <summary>A query process's request for an access token (see MSALHelper), with the process id that waits for it.</summary>
internal record MsalRequestParams (string Authority, string[] Scopes, string UserID, string Password, string ClientID, MSAL.Prompt Prompt,
	bool RefreshToken, string PromptTitle, string RedirectUri, bool UseExternalBrowser, uint Pid);
