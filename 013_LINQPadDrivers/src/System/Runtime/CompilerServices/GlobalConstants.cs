namespace System.Runtime.CompilerServices
{
	// Although internal, this type is required to satisfy the compiler for
	// init-only properties.
	internal class IsExternalInit
	{
	}
}

namespace LINQPad
{
	using System.IO;

	/// <summary>
	/// Platform-dependent values used when building paths and text, read from the running process
	/// rather than fixed at compile time.
	/// </summary>
	static class GlobalConstants
	{
		public static string NewLine => Environment.NewLine;
		public static char DirSep => Path.DirectorySeparatorChar;

		/// <summary>
		/// Only PlatformID.Unix counts as Unix here; every other platform value is treated as
		/// Windows.
		/// </summary>
		public static bool IsUnix => Environment.OSVersion.Platform == PlatformID.Unix;
	}
}
