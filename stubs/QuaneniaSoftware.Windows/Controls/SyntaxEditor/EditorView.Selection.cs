// Stands in for the suite's IEditorViewSelection.LastOffset (QuaneniaSoftware.Windows.Controls.SyntaxEditor): the higher
// offset of a view's selection.
namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor
{
	public partial interface IEditorViewSelection
	{
		/// <summary>The higher offset of the selection (the lower is FirstOffset).</summary>
		int LastOffset { get; }
	}
}

namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor.Primitives
{
	public partial class EditorView
	{
		int IEditorViewSelection.LastOffset => FirstOffset + Length;
	}
}
