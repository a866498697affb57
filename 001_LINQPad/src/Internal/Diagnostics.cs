namespace LINQPad.Internal;

/// <summary>
/// Facts about this build of the program that drivers ask for.
/// </summary>
internal static class Diagnostics
{
	/// <summary>True on a developer's machine (see LogCore.DevMachine).</summary>
	public static bool IsDev => LogCore.DevMachine;

	public static int LINQPadMajorVersion => AppVersion.MajorVersion;
}
