// Stands in for the vendor library's QuaneniaSoftware.WinUICore.Input types of the same names (written from their callers in the syntax-editor control).
using System;

namespace QuaneniaSoftware.WinUICore.Input {

	[Flags]
	public enum ModifierKeys {
		None = 0x01,
		Shift = 0x02,
		Control = 0x04,
		ControlShift = 0x08,
		Alt = 0x10,
		AltShift = 0x20,
		ControlAlt = 0x40,
		ControlAltShift = 0x80,
	}

}
