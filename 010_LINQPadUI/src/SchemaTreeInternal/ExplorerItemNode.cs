using LINQPad.Extensibility.DataContext;

namespace LINQPad.UI.SchemaTreeInternal;

/// <summary>
/// An item of a connection's schema in the connections explorer (a table, column, relation, category, or the error of
/// reading the schema): its text, tooltip, icon kind and child items. Dragged into a query, it gives its drag text.
/// </summary>
internal class ExplorerItemNode : BaseNode
{
	public readonly RepositoryNode RepositoryNode;
	public readonly ExplorerItem Item;

	public ExplorerItemNode (RepositoryNode repositoryNode, ExplorerItem item) : base (repositoryNode.SchemaTree, item.Text)
	{
		RepositoryNode = repositoryNode;
		Item = item;
		ToolTip = item.ToolTipText;
		ImageKey = item.Icon.ToString();
		if (item.Children != null) Nodes.AddRange (item.Children.Select (c => new ExplorerItemNode (repositoryNode, c)));
	}

	protected override void OnItemDrag()
	{
		if (Item.DragText != null)
			DragDrop.DoDragDrop (this, new DataObject (typeof (RepositoryDragData), new RepositoryDragData (RepositoryNode, Item.DragText)), DragDropEffects.Copy);
	}
}
