using System;

namespace QuaneniaSoftware.SyntaxEditor {

	public enum PasteDragDropSource {
		CanPaste,
		DragDrop,
		DragEnter,
		Paste,
		PasteComplete,
	}

}
