using System;
using System.Collections;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// The column guides of an editor; a change repaints the editor.
	/// </summary>
	public class ColumnGuideCollection : CollectionBase, IDisposable {

		private SyntaxEditor syntaxEditor;

		internal ColumnGuideCollection(SyntaxEditor syntaxEditor) {
			this.syntaxEditor = syntaxEditor;
		}

		public int Add(ColumnGuide columnGuide) {
			return this.List.Add(columnGuide);
		}

		public void Remove(ColumnGuide columnGuide) {
			this.List.Remove(columnGuide);
		}

		public ColumnGuide this[int index] {
			get { return (ColumnGuide)this.List[index]; }
		}

		protected override void OnInsertComplete(int index, object value) {
			base.OnInsertComplete(index, value);
			this.Repaint();
		}

		protected override void OnRemoveComplete(int index, object value) {
			base.OnRemoveComplete(index, value);
			this.Repaint();
		}

		protected override void OnClearComplete() {
			base.OnClearComplete();
			this.Repaint();
		}

		private void Repaint() {
			if ((this.syntaxEditor != null) && (!this.syntaxEditor.IsDisposed))
				this.syntaxEditor.Invalidate();
		}

		public void Dispose() {
			this.InnerList.Clear();
			this.syntaxEditor = null;
		}

	}

}
