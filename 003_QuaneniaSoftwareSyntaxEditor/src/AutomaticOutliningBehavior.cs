using System;

namespace QuaneniaSoftware.SyntaxEditor {

	public enum AutomaticOutliningBehavior {
		PostSemanticParse,
		RegionsOutlinedAtParseTime,
		SemanticParseDataChange,
	}

}
