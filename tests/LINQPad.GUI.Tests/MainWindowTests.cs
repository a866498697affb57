using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using LINQPad.UI;

namespace LINQPad.GUI.Tests;

/// <summary>The main window's jobs, in their non-WPF parts. Points SpecialFolders at a temporary folder, so it runs with MruTests.</summary>
[Collection (nameof (MruTests))]
public class MainWindowTests
{
	/// <summary>About (Help menu): its panel lays out each of its top children as a Control, the site's link label among them.</summary>
	[Fact]
	public void About_lays_out_its_link_as_a_Control ()
	{
		Assert.Contains ("System.Windows.Controls.ContentControl", BaseTypes ("LINQPad.UI.WpfLinkLabel"));
	}

	/// <summary>The type's base types, by name, read from the built runtime UI assembly (its WPF bases can't be loaded here).</summary>
	static List<string> BaseTypes (string typeName)
	{
		using var pe = new PEReader (File.OpenRead (Path.Combine (AppContext.BaseDirectory, "LINQPad.Runtime.UI.dll")));
		var md = pe.GetMetadataReader();
		var type = md.TypeDefinitions.Select (md.GetTypeDefinition).Single (t => md.GetString (t.Namespace) + "." + md.GetString (t.Name) == typeName);
		var names = new List<string>();
		var baseType = type.BaseType;
		while (baseType.Kind == HandleKind.TypeDefinition)
		{
			var t = md.GetTypeDefinition ((TypeDefinitionHandle)baseType);
			names.Add (md.GetString (t.Namespace) + "." + md.GetString (t.Name));
			baseType = t.BaseType;
		}
		var reference = md.GetTypeReference ((TypeReferenceHandle)baseType);
		names.Add (md.GetString (reference.Namespace) + "." + md.GetString (reference.Name));
		return names;
	}

	/// <summary>
	/// My Queries lists the query folder that you chose (QueryFolder, from its querypath.txt): subfolders first, then files,
	/// by name, hidden (dot) entries left out; a folder that doesn't exist lists nothing.
	/// </summary>
	[Fact]
	public void My_Queries_lists_your_query_folder ()
	{
		var saved = SpecialFolders.UserDataLINQPad;
		var dir = SpecialFolders.UserDataLINQPad = Directory.CreateTempSubdirectory ("lp-myqueries").FullName;
		try
		{
			var queries = Directory.CreateDirectory (Path.Combine (dir, "My Queries")).FullName;
			File.WriteAllText (QueryFolder.CustomPathSourceFile, queries);
			foreach (var name in new[] { "orders.linq", "Customers.linq", ".hidden", "Reports/by month.linq" })
			{
				Directory.CreateDirectory (Path.GetDirectoryName (Path.Combine (queries, name)));
				File.WriteAllText (Path.Combine (queries, name), "1");
			}
			Directory.CreateDirectory (Path.Combine (queries, "Archive"));

			var (folders, files) = MyQueries.List (QueryFolder.DefaultQueryFolder);
			Assert.Equal (["Archive", "Reports"], folders);
			Assert.Equal (["Customers.linq", "orders.linq"], files);
			Assert.Equal (["by month.linq"], MyQueries.List (Path.Combine (queries, folders[1])).Files);
			Assert.Empty (MyQueries.List (Path.Combine (queries, "missing")).Files);
		}
		finally
		{
			SpecialFolders.UserDataLINQPad = saved;
			Directory.Delete (dir, true);
		}
	}

	/// <summary>
	/// My Extensions (File menu) on a new data folder: the command makes the file (MyExtensionsManager.CreateIfMissing) in
	/// the Folders page's default plug-ins folder, or in the one the page saved (read back as a new start does), and
	/// MainForm.OpenQuery reads it; an extension method then added to it is there for a query.
	/// </summary>
	[Fact]
	public async Task My_Extensions_is_made_in_the_plugins_folder_and_queries_use_what_you_add ()
	{
		var (savedDocs, savedData, savedLocal, savedPlugins) = (SpecialFolders.MyDocuments, SpecialFolders.UserDataLINQPad, SpecialFolders.LocalUserDataLINQPad, LocalUserOptions.Instance.PluginsFolder);
		var dir = SpecialFolders.MyDocuments = SpecialFolders.UserDataLINQPad = SpecialFolders.LocalUserDataLINQPad = Directory.CreateTempSubdirectory ("lp-myext").FullName;
		MyExtensionsManager.QueryFilePath = null;
		try
		{
			var made = MyExtensionsManager.CreateIfMissing();
			Assert.Equal (Path.Combine (LocalUserOptions.GetDefaultPluginsFolder(), "MyExtensions.linq"), made);
			Assert.True (File.Exists (made));

			// The Folders page's WriteControls sets the folder, OK saves it; a new start reads it.
			LocalUserOptions.Instance.PluginsFolder = Path.Combine (dir, "My Plugins");
			LocalUserOptions.Instance.SaveAndOverwrite();
			LocalUserOptions.Instance.PluginsFolder = null;
			OptionsTests.Reread (LocalUserOptions.Instance);
			var query = UIProgram.LoadQuery (MyExtensionsManager.CreateIfMissing());
			Assert.Equal (Path.Combine (dir, "My Plugins", "MyExtensions.linq"), query.FilePath);
			Assert.True (query.IsMyExtensions);
			Assert.True (MyExtensionsManager.IsEmpty);

			query.SetSource (query.Source + "\r\npublic static class MyExtensions\r\n{\r\n\tpublic static string Shout (this string s) => s.ToUpper() + \"!\";\r\n}\r\n");
			query.SaveAs (query.FilePath);
			using var runner = new QueryRunner (QueryRunTests.Query ("\"hello\".Shout().Dump();"));
			var result = await runner.RunAsync (null, false).WaitAsync (TimeSpan.FromSeconds (60));
			Assert.Equal ("HELLO!\n", result.Text.ReplaceLineEndings ("\n"));
		}
		finally
		{
			LocalUserOptions.Instance.PluginsFolder = savedPlugins;
			(SpecialFolders.MyDocuments, SpecialFolders.UserDataLINQPad, SpecialFolders.LocalUserDataLINQPad) = (savedDocs, savedData, savedLocal);
			MyExtensionsManager.QueryFilePath = null;
			Directory.Delete (dir, true);
		}
	}
}
