// Stands in for two of the suite's editor event arguments (QuaneniaSoftware.Windows.Controls.SyntaxEditor): a change
// about to make the document's next snapshot (which a handler may cancel), and a cut or copy of the editor's text
// (which a handler may take over).
using System.ComponentModel;
using QuaneniaSoftware.Text;

namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor
{
	public class EditorSnapshotChangingEventArgs : CancelEventArgs
	{
		public EditorSnapshotChangingEventArgs (ITextSnapshot newSnapshot, ITextChange textChange) => (NewSnapshot, TextChange) = (newSnapshot, textChange);

		/// <summary>The snapshot that the change makes.</summary>
		public ITextSnapshot NewSnapshot { get; }
		public ITextChange TextChange { get; }
	}

	public enum CutCopyDragAction
	{
		Cut, Copy
	}

	public class CutCopyDragEventArgs : HandledEventArgs
	{
		public CutCopyDragEventArgs (CutCopyDragAction action) => Action = action;

		public CutCopyDragAction Action { get; }
	}
}
