using System;

namespace QuaneniaSoftware.SyntaxEditor {

	public enum UndoableModificationChangeType {
		None,
		UnsavedChanges,
		SavedChanges,
	}

}
