// Stands in for the vendor library's QuaneniaSoftware.Drawing types of the same names (written from their callers in the syntax-editor control).
using System;

namespace QuaneniaSoftware.Drawing {

	[Flags]
	public enum Sides {
		Bottom = 0x1,
		Left = 0x2,
		Right = 0x4,
		Top = 0x8,
	}

	public enum SimpleBorderStyle {
		None,
		Solid,
		Simple,
	}

}
