using System.Diagnostics;
using LINQPad;

namespace LINQPad.GUI.Tests;

public class StartTests
{
	static string RepoRoot => Path.GetFullPath (Path.Combine (AppContext.BaseDirectory, "../../../../../.."));

	/// <summary>
	/// The launcher hands over to RuntimeLoader.Start, which loads LINQPad.GUI, gives it the command line and runs its App:
	/// on Linux the App's WPF is missing, and the launcher says so in one line and exits with 1.
	/// </summary>
	[Fact]
	public void Launcher_starts_the_GUI_chain_and_names_the_missing_desktop_runtime ()
	{
		if (OperatingSystem.IsWindows()) return;
		var launcher = Path.Combine (RepoRoot, "004_MiveRixNet5/bin/MiveRixNet5/Debug/net10.0/MiveRixNet5.dll");
		Assert.True (File.Exists (Path.Combine (Path.GetDirectoryName (launcher), "LINQPad.GUI.dll")));

		var psi = new ProcessStartInfo ("dotnet", [launcher, "query.linq", "-run"]) { RedirectStandardOutput = true, RedirectStandardError = true };
		using var p = Process.Start (psi);
		var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
		p.WaitForExit();

		Assert.Equal (1, p.ExitCode);
		var lines = output.Split ('\n');
		Assert.Equal ([""], lines.Skip (1));
		Assert.Contains ("PresentationFramework", lines[0]);
	}

	/// <summary>
	/// A .linq file on the command line: UIProgram parses it (as App.OnStartup hands it to MainForm), and MainForm.OpenQuery
	/// reads it into the QueryCore that its QueryControl edits.
	/// </summary>
	[Fact]
	public void Query_file_on_the_command_line_is_read_into_its_QueryCore ()
	{
		var dir = Directory.CreateTempSubdirectory().FullName;
		var oldData = SpecialFolders.UserDataLINQPad;
		SpecialFolders.UserDataLINQPad = dir;
		try
		{
			var file = Path.Combine (dir, "Hello.linq");
			File.WriteAllText (file, "<Query Kind=\"Expression\">\r\n  <Namespace>System.Text</Namespace>\r\n</Query>\r\n\r\n\"Hello\".Length");

			UIProgram.Init ([file, "-RUN"]);
			Assert.Equal (file, UIProgram.Args.QueryToLoad);
			Assert.True (UIProgram.Args.Run);
			Assert.False (UIProgram.Args.HideEditor);

			var query = UIProgram.LoadQuery (UIProgram.Args.QueryToLoad);
			Assert.Equal (ScriptLanguage.Expression, query.QueryKind);
			Assert.Equal ("\"Hello\".Length", query.Source);
			Assert.Equal (["System.Text"], query.AdditionalNamespaces);
			Assert.Equal (file, MRU.QueryNames.GetNames()[0]);
		}
		finally
		{
			SpecialFolders.UserDataLINQPad = oldData;
			Directory.Delete (dir, true);
		}
	}
}
