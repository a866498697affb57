/*
 * Editor tag that adds a single tooltip string and nothing else.
 */
using QuaneniaSoftware.Text.Tagging;

namespace LINQPad.UI.EditorTagging;

interface IIndicatorWithToolTip : ITag
{
	string ToolTip { get; }
}
