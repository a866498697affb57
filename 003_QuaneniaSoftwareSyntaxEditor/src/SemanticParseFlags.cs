using System;

namespace QuaneniaSoftware.SyntaxEditor {

	[Flags]
	public enum SemanticParseFlags {
		None = 0,
		ProgrammaticTextReplacement = 0x1,
	}

}
