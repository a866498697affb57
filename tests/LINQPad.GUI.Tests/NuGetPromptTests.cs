using LINQPad.NuGetInterop;
using LINQPad.Runtime.Compilation.Tests;
using LINQPad.UI;

namespace LINQPad.GUI.Tests;

/// <summary>
/// Before a run, QueryControl.Run offers the packages that the query names and the package cache lacks
/// (NuGetUIServices.PromptForMissingNuGetsBSync: NuGetPromptWindow, then InstallPackagesWithUI, whose WorkerWindow runs
/// the download below, then NuGetAcceptWindow for the licences; WPF, followed through the code). Sets the package cache
/// and settings folder (LocalFeed), so it runs alone.
/// </summary>
[CollectionDefinition (nameof (NuGetPromptTests), DisableParallelization = true)]
[Collection (nameof (NuGetPromptTests))]
public class NuGetPromptTests
{
	[Fact]
	public async Task A_query_naming_a_package_not_downloaded_runs_after_the_prompts_download ()
	{
		using var feed = new LocalFeed();
		AppHost.Instance ??= new GuiAppHost();
		var q = new QueryCore { QueryKind = ScriptLanguage.Statements, NuGetReferences = [new NuGetPackageRef ("Demo.Samples")] };
		q.SetSource ("Demo.Greeter.Hi().Dump();");

		var info = NuGetPromptInfo.ForQuery (q);
		Assert.Equal ("Demo.Samples", Assert.Single (info.Missing.DirectReferences).MainPackageRef.ID);
		var downloads = await NuGetUIServices.InstallPackagesAndTransitivesAsync (NuGetClient.Default, info.RuntimeVersions, null,
			info.Missing.DirectReferences, info.Missing.Transitives, info.Missing.Frameworks, default, _ => { });
		Assert.True (NuGetDownloadResult.Combine (downloads).Successful);
		Assert.False (NuGetPromptInfo.ForQuery (q).Missing.Any (true));

		using var runner = new QueryRunner (q);
		var result = await runner.RunAsync (null, false).WaitAsync (TimeSpan.FromSeconds (60));
		Assert.Null (result.Error);
		Assert.Equal ("hi from helper\n", result.Text.ReplaceLineEndings ("\n"));
	}
}
