using System;

namespace QuaneniaSoftware.SyntaxEditor {

	public enum IndentType {
		None,
		Block,
		Smart,
	}

}
