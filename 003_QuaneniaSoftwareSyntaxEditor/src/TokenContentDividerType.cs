using System;

namespace QuaneniaSoftware.SyntaxEditor {

	public enum TokenContentDividerType {
		LexicalPatternGroup,
		None,
		Before,
		After,
	}

}
