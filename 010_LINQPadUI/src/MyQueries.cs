using LINQPad.UI.Dialogs;

namespace LINQPad.UI;

/// <summary>
/// The My Queries tree: the user's query folder (QueryFolder), its subfolders and their files. Activating a file (a
/// double-click or Enter) opens it; a folder's menu reorders its files and subfolders (ReorderQueriesWindow).
/// </summary>
internal partial class MyQueries
{
	internal partial class FileNode
	{
		/// <summary>The image key of a file kind: "Query" for query files (.linq), else null.</summary>
		public static string GetImageKeyFromFileExtension (string extension)
			=> string.Equals (extension, ".linq", StringComparison.OrdinalIgnoreCase) ? "Query" : null;
	}

	/// <summary>The names of the folder's subfolders and files, each by name; hidden (dot) entries are left out. None when the folder doesn't exist.</summary>
	public static (string[] Folders, string[] Files) List (string folder)
	{
		if (!Directory.Exists (folder)) return ([], []);
		string[] Names (IEnumerable<string> paths) => paths.Select (Path.GetFileName).Where (n => !n.StartsWith (".")).Order (StringComparer.OrdinalIgnoreCase).ToArray();
		return (Names (Directory.GetDirectories (folder)), Names (Directory.GetFiles (folder)));
	}

	/// <summary>The tree of the folder, its subfolders first, then its files.</summary>
	public static TreeView CreateTree (string folder)
	{
		var tree = new TreeView { BorderThickness = new Thickness() };
		var (folders, files) = List (folder);
		AddNodes (tree.Items, folder, folders, files);
		tree.ContextMenu = FolderMenu (tree.Items, folder);
		tree.MouseDoubleClick += (_, _) => Activate (tree);
		tree.KeyDown += (_, e) => { if (e.Key == Key.Enter) Activate (tree); };
		return tree;
	}

	static void AddNodes (ItemCollection items, string folder, string[] folders, string[] files)
	{
		items.Clear();
		foreach (var name in folders)
		{
			var path = Path.Combine (folder, name);
			var (subFolders, subFiles) = List (path);
			var node = new TreeViewItem { Header = name, Tag = path };
			node.ContextMenu = FolderMenu (node.Items, path);
			AddNodes (node.Items, path, subFolders, subFiles);
			items.Add (node);
		}
		foreach (var name in files)
			items.Add (new TreeViewItem { Header = Path.GetFileNameWithoutExtension (name), Tag = Path.Combine (folder, name) });
	}

	/// <summary>A folder's menu: Reorder, which lists its files and subfolders in the order the user drags them to.</summary>
	static ContextMenu FolderMenu (ItemCollection items, string folder) => new ContextMenu().AddChildren (new MenuItem { Header = "Reorder..." }.AddClickHandler (_ =>
	{
		var nodes = items.OfType<TreeViewItem>().ToArray();
		string[] Names (bool folders) => nodes.Select (n => (string)n.Tag).Where (p => Directory.Exists (p) == folders).Select (Path.GetFileName).ToArray();
		var window = new ReorderQueriesWindow (Names (false), Names (true));
		if (window.ShowDialog (true) == true)
			AddNodes (items, folder, window.SortedFolders, window.SortedQueries);
	}));

	static void Activate (TreeView tree)
	{
		if (tree.SelectedItem is TreeViewItem { Tag: string path } && File.Exists (path))
			MainForm.Instance.OpenQuery (path);
	}
}
