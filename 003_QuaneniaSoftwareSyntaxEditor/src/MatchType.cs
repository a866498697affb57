using System;

namespace QuaneniaSoftware.SyntaxEditor {

	public enum MatchType {
		NoMatch,
		None = NoMatch,
		LooseMatch,
		ExactMatch,
	}

}
