/*
 * Where the F# compiler is: in process (FSharp.Compiler.Service) unless LINQPAD_FSC names an
 * external fsc, and the FSharp.Core that compiled queries reference.
 */
using Microsoft.FSharp.Core;

namespace LINQPad.LanguageServices;

internal static class FSharpUtil
{
	/// <summary>An external F# compiler to emit with (from LINQPAD_FSC), or null to compile in process.</summary>
	public static string FscPath => Environment.GetEnvironmentVariable ("LINQPAD_FSC") is { Length: > 0 } p && File.Exists (p) ? p : null;

	/// <summary>The external compiler copies FSharp.Core beside the output unless told not to (fsc 4.0 and later).</summary>
	public static bool NoCopyFSharpCoreParamRequired => FscPath != null;

	/// <summary>The FSharp.Core that the in-process compiler was built with (referenced when the query has none).</summary>
	public static string RuntimePathForInternalCompiler => typeof (FSharpOption<>).Assembly.Location;
}
