using System;

namespace QuaneniaSoftware.SyntaxEditor {

	public enum LexicalPatternType {
		Explicit,
		Regex,
	}

}
