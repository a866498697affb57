using System;

namespace QuaneniaSoftware.SyntaxEditor {

	public enum ScrollBarType {
		None,
		Horizontal,
		Vertical,
		Both,
		ForcedHorizontal,
		ForcedVertical,
		ForcedBoth,
	}

}
