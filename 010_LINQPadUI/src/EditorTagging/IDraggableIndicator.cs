/*
 * Editor tag whose only added member is a tooltip string.
 */
using QuaneniaSoftware.Text.Tagging;

namespace LINQPad.UI.EditorTagging;

interface IDraggableIndicator : ITag
{
	string ToolTip { get; }
}
