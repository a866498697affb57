using System;

namespace QuaneniaSoftware.SyntaxEditor {

	[Flags]
	public enum CodeSnippetTypes {
		None = 0x00,
		Expansion = 0x01,
		SurroundsWith = 0x02,
		Refactoring = 0x04,
	}

}
