using LINQPad.UI.SchemaTreeInternal;

namespace LINQPad.UI;

/// <summary>
/// The connections explorer: a node for each connection, inside the node of its group
/// (ConnectionGroup) or at the top level. A connection is dragged onto a group to move it there.
/// </summary>
internal partial class SchemaTree : DockPanel
{
	public readonly SchemaTreeView Tree = new();
	readonly List<Repository> _repositories = ConnectionStore.Repositories;

	public TreeViewItemCollection Nodes => Tree.Nodes;

	public TreeViewItem SelectedNode
	{
		get => Tree.SelectedNode;
		set => Tree.SelectedNode = value;
	}

	public SchemaTree()
	{
		this.AddChildren (Tree);
		Tree.AllowDrop = true;
		Tree.DragOver += (_, e) => new NodeDragContext (this, e).HandleDragOver();
		Tree.Drop += (_, e) => new NodeDragContext (this, e).HandleDrop();
		ConnectionStore.LoadFromDisk();
		RefreshOrderAndGroups();
	}

	public void AddRepository (Repository repository)
	{
		ConnectionStore.Add (repository);
		RefreshOrderAndGroups();
	}

	/// <summary>Moves the selected connection into a group, asking for the group's name (a group of a new name is made).</summary>
	public void Organize()
	{
		if (SelectedNode is not RepositoryNode node) return;
		var window = new TextBoxWindow ("Group name") { Title = "Move Connection to Group" };
		if (window.ShowDialog (true) != true || string.IsNullOrWhiteSpace (window.UserText)) return;
		foreach (var g in ConnectionGroup.Groups) g.ConnectionIDs.Remove (node.Repository.ID);
		var group = ConnectionGroup.Groups.FirstOrDefault (g => g.GroupName == window.UserText.Trim());
		if (group == null) ConnectionGroup.Groups.Add (group = new ConnectionGroup (window.UserText.Trim(), new List<Guid>()));
		group.ConnectionIDs.Add (node.Repository.ID);
		ConnectionGroup.Groups.RemoveAll (g => g.ConnectionIDs.Count == 0);
		ConnectionGroup.SaveToDisk();
		RefreshOrderAndGroups();
	}

	/// <summary>Rebuilds the top level: the groups in name order, each with its connections, then the connections in no group.</summary>
	public void RefreshOrderAndGroups()
	{
		Nodes.Clear();
		var groupOf = ConnectionGroup.CreateLookup();
		foreach (var group in ConnectionGroup.Groups.OrderBy (g => g.GroupName))
		{
			var groupNode = new GroupNode (this, group.GroupName);
			groupNode.Nodes.AddRange (_repositories.Where (r => groupOf.TryGetValue (r.ID, out var name) && name == group.GroupName).Select (r => new RepositoryNode (this, r)));
			Nodes.Add (groupNode);
		}
		Nodes.AddRange (_repositories.Where (r => !groupOf.ContainsKey (r.ID)).Select (r => new RepositoryNode (this, r)));
	}
}

/// <summary>The tree of the connections explorer.</summary>
internal class SchemaTreeView : WpfTreeViewEx
{
	/// <summary>The node under the point (relative to this tree), or null.</summary>
	public TreeViewItemEx GetItemAtPoint (Point point) => this.HitTestForReal (point)?.FindParent<TreeViewItemEx>();
}

/// <summary>A node of the connections explorer.</summary>
internal class BaseNode : TreeViewItemEx
{
	public SchemaTree SchemaTree { get; set; }

	public BaseNode (SchemaTree schemaTree, string text) : base (schemaTree.Tree, text) => SchemaTree = schemaTree;
}

/// <summary>A connection in the connections explorer.</summary>
internal class RepositoryNode : BaseNode
{
	public readonly Repository Repository;

	public RepositoryNode (SchemaTree schemaTree, Repository repository) : base (schemaTree, repository.GetFriendlyName())
	{
		Repository = repository;
		ImageKey = "Connection";
		// A child to show until the node is first expanded, which fetches the schema.
		Nodes.Add (new BaseNode (schemaTree, "Loading..."));
	}

	bool _schemaFetched;

	/// <summary>
	/// On first expanding, the connection's schema as the query editor's schema provider fetches it becomes the child
	/// nodes (an error item when the connection can't be read).
	/// </summary>
	protected override async void OnExpanded (RoutedEventArgs e)
	{
		base.OnExpanded (e);
		if (_schemaFetched) return;
		_schemaFetched = true;
		var schema = await DynamicSchemaProvider.GetSchemaAsync (Repository);
		Nodes.Clear();
		Nodes.AddRange (schema.Select (item => new ExplorerItemNode (this, item)));
	}

	protected override void OnItemDrag() => DragDrop.DoDragDrop (this, new DataObject (typeof (RepositoryDragData), new RepositoryDragData (this)), DragDropEffects.Move);
}
