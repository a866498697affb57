using System;

namespace QuaneniaSoftware.SyntaxEditor {

	public enum EditorViewLocation {
		Default,
		Upper,
		Left,
		UpperLeft,
	}

}
