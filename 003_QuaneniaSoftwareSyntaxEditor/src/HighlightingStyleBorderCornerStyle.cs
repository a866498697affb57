using System;

namespace QuaneniaSoftware.SyntaxEditor {

	public enum HighlightingStyleBorderCornerStyle {
		Default,
		Square,
		SinglePixelRounded,
	}

}
