using System;

namespace QuaneniaSoftware.SyntaxEditor {

	[Flags]
	public enum DocumentModificationFlags {
		Delete = 0x1,
		Insert = 0x2,
		ProgrammaticTextReplacement = 0x4,
		Redo = 0x8,
		RetainSelection = 0x10,
		TextReplacement = 0x20,
		Undo = 0x40,
	}

}
