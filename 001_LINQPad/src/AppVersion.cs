/*
 * Holds the app's version constants and exposes them as Version objects, each parsed on first use.
 */
namespace LINQPad;

internal static class AppVersion
{
	public const int MajorVersion = 9;
	
	public const string GuiNameBase = "LINQPad9";
	
	public const string VersionString = "9.11.10";

	public const string FeatureVersionString = "9.11.10";

	private static Version _version;
	private static Version _featureVersion;

	/// <summary>
	/// The ??= caches the parsed value, so later reads skip Version.Parse.
	/// </summary>
	public static Version Version => _version ??= Version.Parse(VersionString);
	public static Version FeatureVersion => _featureVersion ??= Version.Parse(FeatureVersionString);
}
