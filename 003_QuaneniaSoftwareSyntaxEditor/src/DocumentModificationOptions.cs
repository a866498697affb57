using System;

namespace QuaneniaSoftware.SyntaxEditor {

	[Flags]
	public enum DocumentModificationOptions {
		None = 0,
		CanApplyToBlockEdit = 0x1,
		CheckReadOnly = 0x2,
		DoNotRejectOnReadOnly = 0x4,
		IsBlock = 0x8,
		NoVirtualCharacterFill = 0x10,
		RetainSelection = 0x20,
		SelectInsertedText = 0x40,
		SuppressDynamicHighlighting = 0x80,
	}

}
