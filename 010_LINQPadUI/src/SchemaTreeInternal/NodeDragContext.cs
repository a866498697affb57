/*
 * Decides, from one drag event, whether a top-level connection node may move into a group, into a
 * different group, or out to the tree root, and then carries out the move. The constructor
 * resolves the source, target and their groups into _canDrag. HandleDragOver reports Move only
 * when that flag is set. HandleDrop moves the node, re-sorts the destination, updates
 * ConnectionGroup.Groups and saves it.
 */
#nullable enable

using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using LINQPad;
using LINQPad.Controls;

namespace LINQPad.UI.SchemaTreeInternal
{
	class NodeDragContext
	{
		public readonly SchemaTree Tree;
		public readonly DragEventArgs? DragArgs;

		readonly RepositoryDragData? _dragData;
		readonly RepositoryNode? _sourceNode;
		readonly BaseNode? _targetNode;

		readonly GroupNode? _sourceGroupNode;
		readonly GroupNode? _targetGroupNode;

		bool _canDrag;

		public NodeDragContext(SchemaTree tree, DragEventArgs? dragArgs)
		{
			Tree = tree;
			DragArgs = dragArgs;

			if (!DragArgs.Data.GetDataPresent(typeof(RepositoryDragData)))
				return;

			_dragData = (RepositoryDragData)dragArgs.Data.GetData(typeof(RepositoryDragData));

			_sourceNode = _dragData.RepositoryNode;
			_sourceGroupNode = _sourceNode?.Parent as GroupNode;

			// An item of a connection's schema is dragged for its text (into a query); it moves no connection.
			if (_dragData.DragText != null) return;

			// Only connections without a parent repository can be regrouped.
			if (_sourceNode.Repository.Parent != null) return;

			_targetNode = Tree.Tree.GetItemAtPoint(dragArgs.GetPosition(Tree.Tree)) as BaseNode;

			// Dropping onto a connection that sits inside a group targets that group.
			_targetGroupNode = _targetNode as GroupNode ?? _targetNode?.Parent as GroupNode;

			// Allowed only when dropping on empty space (root) or within a group, and only into a
			// different group. For example, root to root has both groups null, giving false.
			// Dropping onto a root-level connection gives a non-null target with a null group,
			// also false.
			_canDrag = (_targetNode == null || _targetGroupNode != null) && _sourceGroupNode != _targetGroupNode;
		}

		public void HandleDragOver()
		{
			// Set before the check so a refused drop shows no-drop.
			DragArgs.Effects = DragDropEffects.None;
			DragArgs.Handled = true;

			if (!_canDrag) return;

			DragArgs.Effects = DragDropEffects.Move;
		}

		public void HandleDrop()
		{
			DragArgs.Handled = true;

			if (!_canDrag) return;

			if (_sourceGroupNode != null)
			{
				_sourceGroupNode.Nodes.Remove(_sourceNode);
				ConnectionGroup.Groups.FirstOrDefault(g => g.GroupName == _sourceGroupNode.Text)?.ConnectionIDs.Remove(_sourceNode.Repository.ID);
			}
			else
				Tree.Nodes.Remove(_sourceNode);

			var list = _targetGroupNode?.Nodes ?? Tree.Nodes;

			list.Add(_sourceNode);

			var nodes = list.OfType<RepositoryNode>().ToArray();
			// Connections are removed and re-added sorted by driver then repository order, so they
			// end up after any other nodes in the list.
			list.RemoveAll(r => r is RepositoryNode);
			list.AddRange(nodes.OrderBy(c => c.Repository.DriverLoader.SortOrder).ThenBy(c => c.Repository.SortOrder));

			if (_targetGroupNode != null)
			{
				// The group is matched by its displayed name. If none matches, the ID is not
				// recorded.
				var g = ConnectionGroup.Groups.FirstOrDefault(g => g.GroupName == _targetGroupNode.Text);

				g?.ConnectionIDs.Add(_sourceNode.Repository.ID);
			}

			ConnectionGroup.SaveToDisk();
		}
	}
}
