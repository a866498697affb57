using System.Runtime.Loader;
using LINQPad.Loader;
using Xunit;

namespace LINQPad.Runtime.Compilation.Tests;

public class CopilotTests
{
	/// <summary>
	/// The offline smoke test, from the compilation services through the Copilot loader. The Copilot assembly comes
	/// from the GUI assembly's resources (this test assembly's), the SDK package from the local package folder (the
	/// stand-in, with the props file that names the CLI version) and the CLI and language server from the local
	/// data folder: there, empty files marked as downloaded, which the smoke test never starts.
	/// </summary>
	[Fact]
	public void SmokeTestWritesAndRereadsSessionEventFilesThroughTheLoader ()
	{
		using var tmp = new TempFolder();
		var sdkFolder = Path.Combine ("packages", CopilotLoader.CopilotSDKPackageID.ToLowerInvariant(), CopilotLoader.CopilotSDKVersion);
		tmp.Write (Path.Combine (sdkFolder, "build", "GitHub.Copilot.SDK.props"),
			"<Project><PropertyGroup><CopilotCliVersion>1.0.2</CopilotCliVersion></PropertyGroup></Project>");
		Directory.CreateDirectory (tmp.File (Path.Combine (sdkFolder, "lib", "net8.0")));
		File.Copy (typeof (GitHub.Copilot.CopilotClient).Assembly.Location, tmp.File (Path.Combine (sdkFolder, "lib", "net8.0", "GitHub.Copilot.SDK.dll")));

		var oldPackages = Environment.GetEnvironmentVariable ("NUGET_PACKAGES");
		var oldData = SpecialFolders.LocalUserDataLINQPad;
		Environment.SetEnvironmentVariable ("NUGET_PACKAGES", tmp.File ("packages"));
		SpecialFolders.LocalUserDataLINQPad = tmp.File ("data");
		try
		{
			var resolver = new CopilotResolver();
			foreach (var tool in new[] { resolver.Cli, resolver.Lsp })
			{
				tmp.Write (tool.NativeRuntimePath, "");
				tmp.Write (Path.Combine (tool.NativeFolder, "downloaded.ok"), " ");
			}
			InternalAssemblyExtractor.Configure (typeof (CopilotTests).Assembly);

			Assert.Empty (TempFolder.Services.SmokeTestCopilot());
			// It ran in the Copilot assembly as loaded into the loader's own context.
			Assert.Equal ("Copilot", AssemblyLoadContext.GetLoadContext (CopilotLoadContext.Instance.CopilotAssembly).Name);
		}
		finally
		{
			Environment.SetEnvironmentVariable ("NUGET_PACKAGES", oldPackages);
			SpecialFolders.LocalUserDataLINQPad = oldData;
		}
	}
}
