using LINQPad.Web;

namespace LINQPad;

/// <summary>
/// Asks the program's update service for the latest version of each kind. The service is the maker's and can't be
/// reached here: its address is a setting (LINQPAD_UPDATE_SERVICE), which a try points at the stand-in
/// (stubs/UpdateShareServer).
/// </summary>
public static class UpdateManager
{
	public enum VersionKind { Release, Beta, Optional }

	/// <summary>The address under which the service's GetFile.aspx hands out its files.</summary>
	public static string ServiceUri { get; set; } = Environment.GetEnvironmentVariable ("LINQPAD_UPDATE_SERVICE") is { Length: > 0 } uri ? uri : "https://downloads.example/";

	/// <summary>The user has put off installing the optional update that was downloaded.</summary>
	public static bool UpdatesDeferred { get; set; }

	/// <summary>
	/// The latest version of the kind for this major version: the first line of the service's file
	/// LatestVersion{major}[.beta|.optional].txt. Null when the service can't be reached or gives no version,
	/// unless throwOnError. The client is the program's when null.
	/// </summary>
	public static async Task<Version> QueryLatestVersionAsync (bool throwOnError, HttpClient client, VersionKind kind)
	{
		var file = "LatestVersion" + AppVersion.MajorVersion + kind switch { VersionKind.Beta => ".beta", VersionKind.Optional => ".optional", _ => "" } + ".txt";
		try
		{
			var text = await (client ?? WebHelper.GetHttpClient()).GetStringAsync (new Uri (new Uri (ServiceUri), "GetFile.aspx?" + file)).CAF();
			return Version.Parse (text.Split ('\n')[0].Trim());
		}
		catch (Exception) when (!throwOnError)
		{
			return null;
		}
	}
}
