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

	/// <summary>Pasted code's NuGet directives (QueryControl.ProcessPastedNuGets): one that lists packages after commas and spaces gives each package, trimmed.</summary>
	[Fact]
	public void A_pasted_directive_listing_packages_gives_each_package ()
	{
		LINQPad.UI.NuGetUI.NuGetDirectiveExtractor.ExtractNuGetDirectives ("#r \"nuget: Dapper, Newtonsoft.Json@13.0.1\"\nx", out var packages);
		Assert.Equal (["Dapper", "Newtonsoft.Json 13.0.1"], packages.Select (p => p.ToString()));
	}
}
