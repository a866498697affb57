using System;

namespace QuaneniaSoftware.SyntaxEditor {

	public enum CaretStyle {
		VerticalLine,
		Block,
		HorizontalUnderline,
	}

}
