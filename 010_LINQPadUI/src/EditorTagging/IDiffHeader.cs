/*
 * Intra-line spacer tag with deleted and inserted line counts and asynchronous scrolling into
 * view.
 */
using QuaneniaSoftware.Text.Tagging;

namespace LINQPad.UI.EditorTagging;

interface IDiffHeader : ITag, IIntraLineSpacerTag
{
	Task ScrollIntoViewBSync(bool moveCaret);

	int LinesDeleted { get; }
	int LinesInserted { get; }
}
