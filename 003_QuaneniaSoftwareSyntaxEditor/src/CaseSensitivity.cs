using System;

namespace QuaneniaSoftware.SyntaxEditor {

	public enum CaseSensitivity {
		Sensitive,
		Insensitive,
		AutoCorrect,
	}

}
