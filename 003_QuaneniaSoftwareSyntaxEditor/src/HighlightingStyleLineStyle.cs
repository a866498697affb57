using System;

namespace QuaneniaSoftware.SyntaxEditor {

	public enum HighlightingStyleLineStyle {
		Default,
		None,
		Solid,
		Dash,
		Dot,
		DashDot,
		Wave,
	}

}
