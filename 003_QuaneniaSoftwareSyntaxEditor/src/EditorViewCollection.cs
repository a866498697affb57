using QuaneniaSoftware.WinUICore;
using QuaneniaSoftware.ComponentModel;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents a collection of <see cref="EditorView"/> elements.
	/// </summary>
	public class EditorViewCollection : UIElementCollection {

		/// <summary>
		/// Initializes a new instance of the <see cref="EditorViewCollection"/> class.
		/// </summary>
		/// <param name="owner">The owner of the <see cref="UIElementCollection"/>.</param>
		internal EditorViewCollection(IUIElement owner) : base(owner) {}
		
		/// <summary>
		/// Adds the specified <see cref="EditorView"/> to the end of the <see cref="EditorViewCollection"/>.
		/// </summary>
		/// <param name="item">A <see cref="EditorView"/> to add to the end of the <see cref="EditorViewCollection"/>.</param>
		internal int Add(EditorView item) {
			// Add and Remove are internal, so outside code can read views through the indexer but
			// cannot change the list.
			return base.AddCore(item);
		}
		
		/// <summary>
		/// Removes the specified <see cref="EditorView"/>.
		/// </summary>
		/// <param name="item">A <see cref="EditorView"/> to remove.</param>
		internal void Remove(EditorView item) {
			base.RemoveCore(item);
		}
		
		/// <summary>
		/// Gets the <see cref="EditorView"/> at the specified index.
		/// </summary>
		/// <param name="index">The index.</param>
		public EditorView this[int index] {
			// The cast relies on every item being an EditorView, which the typed Add here
			// provides.
			get { return (EditorView)this.InnerList[index]; }
		}
	}
}
