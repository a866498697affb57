// Stands in for the suite's EditorSnapshotChangedEventArgs (QuaneniaSoftware.Windows.Controls.SyntaxEditor, APS.SyntaxEditor.Wpf):
// what an editor's DocumentTextChanged reports: the snapshots before and after a change, the change, and the text that
// the user typed (for a typing change).
using System;
using QuaneniaSoftware.Text;

namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor
{
	public class EditorSnapshotChangedEventArgs : EventArgs
	{
		public EditorSnapshotChangedEventArgs (ITextSnapshot oldSnapshot, ITextSnapshot newSnapshot, ITextChange textChange, string typedText)
			=> (OldSnapshot, NewSnapshot, TextChange, TypedText) = (oldSnapshot, newSnapshot, textChange, typedText);

		public ITextSnapshot OldSnapshot { get; }
		public ITextSnapshot NewSnapshot { get; }
		public ITextChange TextChange { get; }
		/// <summary>The text that the user typed, when the change is typing; else null.</summary>
		public string TypedText { get; }
	}
}
