using System.Net;
using System.Reflection;
using LINQPad.Web;

namespace LINQPad.GUI.Tests;

/// <summary>
/// The settings dialog's pages (WPF: their controls are followed through the code) write their stores as below, and
/// OptionsWindow saves them on OK (Web Proxy saves its own). Points the settings folders at a temporary folder, so it
/// runs alone, after the tests that run in parallel.
/// </summary>
[CollectionDefinition (nameof (OptionsTests), DisableParallelization = true)]
[Collection (nameof (OptionsTests))]
public class OptionsTests : IDisposable
{
	readonly string _root = Directory.CreateTempSubdirectory ("lp-options").FullName;
	readonly string _savedLocal = SpecialFolders.LocalUserDataLINQPad;

	public OptionsTests ()
	{
		SpecialFolders.LocalUserDataLINQPad = _root;
		LocalUserOptions.Instance.SettingsFolder = _root;
	}

	public void Dispose ()
	{
		LocalUserOptions.Instance.SettingsFolder = null;
		SpecialFolders.LocalUserDataLINQPad = _savedLocal;
		UserOptions.Refresh ();
		AutoFormatOptions.Refresh ();
		Reread (ProxyOptions.Instance);
		Directory.Delete (_root, true);
	}

	internal static void Reread (SerializableOptions options) => typeof (SerializableOptions).GetMethod ("Read", BindingFlags.NonPublic | BindingFlags.Instance).Invoke (options, null);

	[Fact]
	public void A_proxy_saved_on_its_page_persists_and_downloads_go_through_it ()
	{
		// Web Proxy: manual proxy with a user (OptionsPanelWebProxy.WriteTo), saved by the page.
		var po = ProxyOptions.Instance;
		(po.IsManual, po.Address, po.Port, po.Username, po.Password, po.Domain) = (true, "http://127.0.0.1", 3128, "ann", "pw", "");
		po.DisableExpect100Continue = true;
		po.SaveAndOverwrite ();

		po.Address = null;
		Reread (po);

		// The saved proxy is the one that downloads go through.
		var proxy = Assert.IsType<WebProxy> (po.Proxy);
		Assert.Equal (new Uri ("http://127.0.0.1:3128"), proxy.Address);
		Assert.Equal ("ann", ((NetworkCredential) proxy.Credentials).UserName);
		using var client = po.GetNewHttpClient ();
		Assert.False (client.DefaultRequestHeaders.ExpectContinue);
	}

	[Fact]
	public void A_setting_that_does_not_read_keeps_its_default_and_an_unreadable_file_leaves_all_defaults ()
	{
		File.WriteAllText (Path.Combine (_root, "RoamingUserOptions.xml"), "<UserOptions><TabSize>wide</TabSize><ViEnabled>true</ViEnabled></UserOptions>");
		UserOptions.Instance.TabSize = 2;
		UserOptions.Refresh ();
		Assert.Equal ((4, true), (UserOptions.Instance.TabSizeActual, UserOptions.Instance.ViEnabled));

		File.WriteAllText (Path.Combine (_root, "AutoFormattingOptions.xml"), "<AutoFormatOptions><ElseCatchFinallySameLine>true");
		AutoFormatOptions.Instance.ElseCatchFinallySameLine = true;
		AutoFormatOptions.Refresh ();
		Assert.False (AutoFormatOptions.Instance.ElseCatchFinallySameLine);
	}

	/// <summary>
	/// Settings' Scripts page (the Optimize switch's right-click opens it; WPF, followed through the code): unchecking
	/// "Compile scripts with optimizations" writes DisableOptimizationByDefault, which OK saves. A new start reads it,
	/// MainForm.OptimizeScripts starts from it and QueryControl.Run hands that to the runner: queries compile without optimizations.
	/// </summary>
	[Fact]
	public async Task Optimization_default_turned_off_compiles_queries_without_optimizations_after_a_new_start ()
	{
		UserOptions.Instance.DisableOptimizationByDefault = true;
		UserOptions.Instance.SaveAndOverwrite ();
		UserOptions.Instance.DisableOptimizationByDefault = false;
		UserOptions.Refresh ();

		using var runner = new LINQPad.UI.QueryRunner (QueryRunTests.Query ("System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes (typeof (System.Diagnostics.DebuggableAttribute), false).Cast<System.Diagnostics.DebuggableAttribute>().Single().IsJITOptimizerDisabled.Dump();"))
			{ Optimize = !UserOptions.Instance.DisableOptimizationByDefault };
		Assert.Equal ("True\n", (await runner.RunAsync (null, false).WaitAsync (TimeSpan.FromSeconds (60))).Text.ReplaceLineEndings ("\n"));
	}
}
