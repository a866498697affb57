/*
 * Gives platform facts such as the newline, the directory separator and whether the OS is Unix or
 * macOS, plus two settable flags.
 */
namespace LINQPad;

internal static class GlobalConstants
{
	public static string NewLine => Environment.NewLine;
	
	public static char DirSep => Path.DirectorySeparatorChar;
	
	public static bool IsUnix => Environment.OSVersion.Platform == PlatformID.Unix;

	public static bool IsXPF, IsXPFHost;

	private static bool? _isMac;
	public static bool IsMac => _isMac ??= OperatingSystem.IsMacOS();
}
