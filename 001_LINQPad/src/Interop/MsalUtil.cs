namespace LINQPad.Interop;

/// <summary>
/// Where MSAL sign-ins keep their token cache, and the client the program signs in as.
/// </summary>
internal static class MsalUtil
{
	/// <summary>The public client ID of Microsoft.Data.SqlClient's interactive Azure AD sign-in.</summary>
	public const string DefaultClientID = "2fd908ad-0664-4344-b9be-cd3e8b574c38";

	public static string MsalCacheFolder => Path.Combine (SpecialFolders.LocalUserDataLINQPad, "MSAL");

	/// <summary>
	/// The cache key of an authority and client, made safe as a file name (with asFileName, with the
	/// cache file's extension).
	/// </summary>
	public static string GetKeyForAuthorityAndClient (string authority, string clientID, bool asFileName)
	{
		var key = (authority ?? "").Trim ().TrimEnd ('/').ToLowerInvariant () + "|" + (clientID ?? "").ToLowerInvariant ();
		if (!asFileName) return key;
		var invalid = Path.GetInvalidFileNameChars ().Concat (new[] { ':', '/', '\\', '|' }).ToHashSet ();
		return new string (key.Select (c => invalid.Contains (c) ? '_' : c).ToArray ()) + ".msalcache";
	}
}
