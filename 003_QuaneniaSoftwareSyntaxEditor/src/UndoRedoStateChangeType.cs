using System;

namespace QuaneniaSoftware.SyntaxEditor {

	public enum UndoRedoStateChangeType {
		Add,
		AddMerge,
		Clear,
		Redo,
		TopLevelGroupEnded,
		Undo,
	}

}
