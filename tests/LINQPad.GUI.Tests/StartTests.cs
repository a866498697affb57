using System.Diagnostics;
using LINQPad;
using LINQPad.Drivers.Tests;
using LINQPad.UI;
using LINQPad.UI.SchemaTreeInternal;

namespace LINQPad.GUI.Tests;

/// <summary>Points SpecialFolders at a temporary folder, so it runs with MruTests.</summary>
[Collection (nameof (MruTests))]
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

	/// <summary>
	/// Your connections, remembered or not, and a query saved over each; then a restart, as the explorer loads ConnectionStore
	/// at start and MainForm opens files (UIProgram.LoadQuery under its host): the remembered one is back, with its password
	/// and in its group, the other not; each query opens with its connection (the explorer's of the same ID, else one made
	/// from the file) and runs over the same database. The files hold no password, a shared query no user name either; a file
	/// whose connection's driver the program doesn't have opens with its text and no connection, and says so.
	/// </summary>
	[Fact]
	public async Task Remembered_connections_and_query_files_keep_their_connections_over_a_restart ()
	{
		var (data, localData, host) = (SpecialFolders.UserDataLINQPad, SpecialFolders.LocalUserDataLINQPad, AppHost.Instance);
		var dir = SpecialFolders.UserDataLINQPad = SpecialFolders.LocalUserDataLINQPad = Directory.CreateTempSubdirectory ("lp-cx").FullName;
		AppHost.Instance = new MainFormAppHost();
		try
		{
			var pg = Databases.PostgresConnection (Databases.CreatePostgresShop());
			pg.Persist = true;
			var sqlite = Databases.SqliteConnection (Databases.CreateSqliteShop());
			ConnectionStore.LoadFromDisk();
			ConnectionStore.Add (pg);
			ConnectionStore.Add (sqlite);
			ConnectionGroup.Groups.Add (new ConnectionGroup ("Work", [pg.ID]));
			ConnectionGroup.SaveToDisk();
			var paths = new[] { pg, sqlite }.Select (cx =>
			{
				var q = QueryRunTests.Query ("Customers.Count()", ScriptLanguage.Expression);
				q.Repository = cx;
				q.SaveAs (Path.Combine (dir, cx.GetDialect() + ".linq"));
				Assert.DoesNotContain ("Password", File.ReadAllText (q.FilePath));
				return q.FilePath;
			}).ToArray();

			ConnectionStore.LoadFromDisk();
			var remembered = Assert.Single (ConnectionStore.Repositories);
			Assert.Equal ((pg.ID, pg.DatabaseInfo.Password), (remembered.ID, remembered.DatabaseInfo.Password));
			Assert.Equal ("Work", ConnectionGroup.CreateLookup()[pg.ID]);
			foreach (var path in paths)
			{
				var q = UIProgram.LoadQuery (path);
				using var runner = new QueryRunner (q);
				var result = await runner.RunAsync (null, false).WaitAsync (TimeSpan.FromSeconds (120));
				Assert.Null (result.Error);
				Assert.Equal ("2\n", result.Text.ReplaceLineEndings ("\n"));
			}
			Assert.Same (remembered, UIProgram.LoadQuery (paths[0]).Repository);
			var fromFile = UIProgram.LoadQuery (paths[1]).Repository;
			Assert.Equal ((sqlite.ID, sqlite.DatabaseInfo.AttachFileName), (fromFile.ID, fromFile.DatabaseInfo.AttachFileName));

			var shared = new StringWriter();
			UIProgram.LoadQuery (paths[0]).WriteTo (shared, paths[0], true, false, null, null);
			Assert.Contains (pg.DatabaseInfo.Database, shared.ToString());
			Assert.DoesNotContain ("UserName", shared.ToString());
			Assert.DoesNotContain ("Password", shared.ToString());

			File.WriteAllText (paths[1], File.ReadAllText (paths[1]).Replace (typeof (LINQPad.Drivers.EFCore.DynamicDriver).FullName, "Acme.MongoDriver"));
			var orphan = UIProgram.LoadQuery (paths[1]);
			Assert.Null (orphan.Repository);
			Assert.Equal ("Customers.Count()", orphan.Source);
			Assert.Equal ("The connection needs the driver 'Acme.MongoDriver', which this program doesn't have. The query is opened without it.", orphan.ConnectionError);
		}
		finally
		{
			(SpecialFolders.UserDataLINQPad, SpecialFolders.LocalUserDataLINQPad, AppHost.Instance) = (data, localData, host);
			ConnectionStore.Repositories.Clear();
			ConnectionGroup.Groups.Clear();
			Directory.Delete (dir, true);
		}
	}

	/// <summary>
	/// A saved query over your PostgreSQL connection that isn't remembered (its file holds no password), opened afresh: its run
	/// asks the host for the password once (off the UI thread; GetPasswordWindow followed through the code) and gives the rows;
	/// Cancel at the prompt ends the run saying so. On the UI thread the window is modal: closed with its X, it answers at once.
	/// </summary>
	[Fact]
	public async Task A_password_that_isnt_kept_is_asked_for_once_through_the_host ()
	{
		var (data, localData, host) = (SpecialFolders.UserDataLINQPad, SpecialFolders.LocalUserDataLINQPad, AppHost.Instance);
		var dir = SpecialFolders.UserDataLINQPad = SpecialFolders.LocalUserDataLINQPad = Directory.CreateTempSubdirectory ("lp-pw").FullName;
		var pg = Databases.PostgresConnection (Databases.CreatePostgresShop());
		var (asked, answer) = (0, pg.DatabaseInfo.Password);
		AppHost.Instance = new MainFormAppHost
		{
			PostToUIThread = a => a(),
			ShowPasswordWindow = (_, give, _) => { asked++; give (answer); }
		};
		try
		{
			var q = QueryRunTests.Query ("Customers.Count()", ScriptLanguage.Expression);
			q.Repository = pg;
			q.SaveAs (Path.Combine (dir, "pg.linq"));
			foreach (var (given, expected) in new[] { (answer, "2\n"), (null, $"The password for {pg.DatabaseInfo.UserName} on {pg.DatabaseInfo.Server} wasn't given.") })
			{
				(asked, answer) = (0, given);
				using var runner = new QueryRunner (UIProgram.LoadQuery (q.FilePath));
				var result = await runner.RunAsync (null, false).WaitAsync (TimeSpan.FromSeconds (120));
				Assert.Equal ((1, expected), (asked, result.Error ?? result.Text.ReplaceLineEndings ("\n")));
			}
			var onUIThread = new MainFormAppHost { OnUIThread = () => true, PostToUIThread = _ => { }, ShowPasswordWindow = (_, _, closed) => closed() };
			Assert.Null (await Task.Run (() => onUIThread.PromptForPassword ("x")).WaitAsync (TimeSpan.FromSeconds (10)));
		}
		finally
		{
			(SpecialFolders.UserDataLINQPad, SpecialFolders.LocalUserDataLINQPad, AppHost.Instance) = (data, localData, host);
			Directory.Delete (dir, true);
		}
	}
}
