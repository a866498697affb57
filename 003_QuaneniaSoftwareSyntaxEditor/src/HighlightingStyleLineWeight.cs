using System;

namespace QuaneniaSoftware.SyntaxEditor {

	public enum HighlightingStyleLineWeight {
		Default,
		Single,
		Double,
	}

}
