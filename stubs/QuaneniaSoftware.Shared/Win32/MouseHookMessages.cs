// Stands in for the vendor library's QuaneniaSoftware.Win32 types of the same names (written from their callers in the syntax-editor control).
using System;

namespace QuaneniaSoftware.Win32 {

	public enum MouseHookMessages {
		WM_LBUTTONDOWN = 0x0201,
		WM_MBUTTONDOWN = 0x0207,
		WM_NCLBUTTONDOWN = 0x00A1,
		WM_NCMBUTTONDOWN = 0x00A7,
		WM_NCRBUTTONDOWN = 0x00A4,
		WM_RBUTTONDOWN = 0x0204,
	}

}
