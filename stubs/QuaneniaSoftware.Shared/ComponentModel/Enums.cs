// Stands in for the vendor library's QuaneniaSoftware.ComponentModel types of the same names (written from their callers in the syntax-editor control).
using System;

namespace QuaneniaSoftware.ComponentModel {

	public enum DefaultableBoolean {
		Default,
		True,
		False,
	}

}
