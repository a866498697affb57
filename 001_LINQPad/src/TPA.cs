/*
 * Maps assembly names to file paths from the runtime's TRUSTED_PLATFORM_ASSEMBLIES list, split on
 * ':' on Unix or ';' on Windows. All covers every entry; Fx keeps only entries under a dotnet
 * shared folder, Program Files\dotnet, or the dotnet_root folder. Both are built once and cached.
 */
namespace LINQPad;

static class TPA
{
	static Dictionary<string, string> _all;
	static Dictionary<string, string> _fx;
	
	/// <summary>
	/// Keys are file names without extension, compared ignoring case; Distinct removes repeated
	/// paths before ToDictionary, which rejects duplicate keys.
	/// </summary>
	internal static Dictionary<string, string> All => _all ??=
		((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES"))
		.Split(GlobalConstants.IsUnix ? ':' : ';')
		.Distinct(StringComparer.OrdinalIgnoreCase)
		.ToDictionary(Path.GetFileNameWithoutExtension, x => x, StringComparer.OrdinalIgnoreCase);

	// Predominately
	// C:\Program Files\dotnet\shared\Microsoft.NETCore.App\6.0.0\System.Private.CoreLib.dll
	// Sometimes with the SDK, it can also include entries like:
	// C:\Users\User\.nuget\packages\microsoft.testplatform.objectmodel\17.0.0\lib\netstandard2.0\Microsoft.TestPlatform.CommunicationUtilities.dll
	internal static Dictionary<string, string> Fx
	{
		get
		{
			if (_fx is null)
			{
				string dotNetFxBase = null;
				// On Windows the base folder is computed when the first path is tested, then
				// reused through the lambda's captured variable.
				Func<string, bool> fxPredicate = GlobalConstants.IsUnix
					? path => path.Contains("/dotnet/shared/")
					: path => path.StartsWithOrdinal(dotNetFxBase ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet"), true);
				var xcopyFolder = Environment.GetEnvironmentVariable("dotnet_root");

				_fx = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES"))
					.Split(GlobalConstants.IsUnix ? ':' : ';')
					.Where(path => 
						fxPredicate(path) ||
						(xcopyFolder is not null && path.StartsWithOrdinal(xcopyFolder, true))
						)
					.Distinct(StringComparer.OrdinalIgnoreCase)
					.ToDictionary(Path.GetFileNameWithoutExtension, x => x, StringComparer.OrdinalIgnoreCase);
			}

			return _fx;
		}
	}
}
