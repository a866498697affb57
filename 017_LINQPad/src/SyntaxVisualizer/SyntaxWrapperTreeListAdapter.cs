/*
 * Connects a TreeListBox to SyntaxWrapper items, so the wrappers hold the tree's structure and
 * view state rather than the control.
 */
using System.Collections;
using QuaneniaSoftware.Windows.Controls.Grids;

namespace LINQPad.SyntaxVisualizer
{
	class SyntaxWrapperTreeListAdapter : TreeListBoxItemAdapter
	{
		/// <summary>
		/// Each member casts the item directly, so every item in the tree must be a SyntaxWrapper
		/// or an InvalidCastException is thrown.
		/// </summary>
		public override IEnumerable GetChildren(TreeListBox ownerControl, object item)			=> ((SyntaxWrapper) item).Children;
		public override bool GetIsExpanded(TreeListBox ownerControl, object item)				=> ((SyntaxWrapper) item).IsExpanded;
		public override void SetIsExpanded(TreeListBox ownerControl, object item, bool value)	=> ((SyntaxWrapper) item).IsExpanded = value;
		public override bool GetIsSelected(TreeListBox ownerControl, object item)				=> ((SyntaxWrapper) item).IsSelected;
		public override void SetIsSelected(TreeListBox ownerControl, object item, bool value)	=> ((SyntaxWrapper) item).IsSelected = value;
		
		/// <summary>
		/// This member ignores the item without casting it, so it never throws.
		/// </summary>
		public override bool GetIsSelectable(TreeListBox ownerControl, object item)				=> true;
	}
}
