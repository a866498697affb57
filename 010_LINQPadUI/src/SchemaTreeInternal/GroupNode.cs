using System.Text.RegularExpressions;

#nullable enable

using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using LINQPad;
using LINQPad.Controls;
using LINQPad.UI.Dialogs;

namespace LINQPad.UI.SchemaTreeInternal
{
	// A node representing a group of connections in the SchemaTree
	class GroupNode : BaseNode
	{
		public GroupNode(SchemaTree treeView, string text) : base(treeView, text)
		{
			ImageKey = SelectedImageKey = "ConnectionGroup";
		}

		public override ContextMenu? GetContextMenu()
		{
			SchemaTree.SelectedNode = this;

			return new WpfMenuBuilder()
			 .Add("Rename Group", WpfImages.ToImage(WpfImages.Rename), Rename)  // Add a menu item to rename the group
			 .Add("Organize Groups...", WpfImages.ToImage(WpfImages.ConnectionGroup), SchemaTree.Organize) // Add a menu item to open the organize groups dialog
			 .ToContextMenu();
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			// Only a bare F2 renames. The event is marked handled before the base call.
			if (IsSelected && e.Key == Key.F2 && KeyboardManager.Modifiers == ModifierKeys.None)
			{
				e.Handled = true;
				Rename();
			}

			base.OnKeyDown(e);
		}

		async void Rename()
		{
			// Keep track of whether or not the group was expanded so that we can
			// restore its state after renaming
			var wasExpanded = IsExpanded;

			var window = new TextBoxWindow("Group Name")
			{
				UserText = Text,
				Title = "Rename Group"
			};

			// A node with no matching group by name cannot be renamed.
			var group = ConnectionGroup.Groups.FirstOrDefault(g => g.GroupName == Text);
			if(group == null) return;
	
			if (window.ShowDialog(true) == true && !string.IsNullOrWhiteSpace(window.UserText))
			{
				var newName = window.UserText.Trim();
				// The new name is compared after trimming and case-sensitively. An unchanged name
				// or one already used by a group node is ignored, since groups are matched by
				// name.
				if (newName != Text && !SchemaTree.Tree.Nodes.OfType<GroupNode>().Any(t => t.Text == newName))
				{
					group.GroupName = newName;
					ConnectionGroup.SaveToDisk();
					SchemaTree.RefreshOrderAndGroups();

					await DispatcherExtensions.YieldBackground(); // The node might not be created until we've yielded once

					// The refresh can replace this node, so the new node is looked up by name to
					// restore its expansion and selection.
					var newNode = SchemaTree.Tree.Nodes.OfType<GroupNode>().FirstOrDefault(t => t.Text == newName);

					if (newNode != null)
					{
						if (wasExpanded) newNode.IsExpanded = true;

						newNode.IsSelected = true;
						newNode.BringIntoView();
					}
				}
			}
		}
	}
}
