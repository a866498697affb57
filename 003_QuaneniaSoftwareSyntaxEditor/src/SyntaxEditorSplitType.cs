using System;

namespace QuaneniaSoftware.SyntaxEditor {

	public enum SyntaxEditorSplitType {
		None,
		DualHorizontal,
		DualVertical,
		FourWay,
	}

}
