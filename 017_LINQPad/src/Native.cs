using System.Runtime.InteropServices;

namespace LINQPad
{
	/// <summary>
	/// Win32 calls (user32, dwmapi) and their constants, as the UI's windows use them.
	/// </summary>
	static class Native
	{
		public const int GWL_STYLE = -16;
		public const int WS_MAXIMIZEBOX = 0x10000;
		public const int WS_MINIMIZEBOX = 0x20000;

		[StructLayout (LayoutKind.Sequential)]
		public struct RECT
		{
			public int left, top, right, bottom;
		}

		[Flags]
		public enum SetWindowPosFlags : uint
		{
			SWP_NOSIZE = 0x0001,
			SWP_NOMOVE = 0x0002,
			SWP_NOZORDER = 0x0004,
			SWP_NOACTIVATE = 0x0010,
		}

		public enum ShowWindowCommands
		{
			Hide = 0,
			Normal = 1,
			ShowNoActivate = 4,
			Show = 5,
		}

		public enum GenericWindowMessages
		{
			WM_MOUSEWHEEL = 0x020A,
		}

		[DllImport ("dwmapi.dll")]
		public static extern int DwmSetWindowAttribute (IntPtr hwnd, int attribute, ref int value, int size);

		[DllImport ("user32.dll", EntryPoint = "GetWindowLongPtrW")]
		public static extern IntPtr GetWindowLongPtr (IntPtr hWnd, int nIndex);

		[DllImport ("user32.dll", EntryPoint = "SetWindowLongPtrW")]
		public static extern IntPtr SetWindowLong (IntPtr hWnd, int nIndex, IntPtr dwNewLong);

		[DllImport ("user32.dll")]
		[return: MarshalAs (UnmanagedType.Bool)]
		public static extern bool GetWindowRect (IntPtr hWnd, out RECT lpRect);

		[DllImport ("user32.dll")]
		[return: MarshalAs (UnmanagedType.Bool)]
		public static extern bool SetWindowPos (IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, SetWindowPosFlags uFlags);

		[DllImport ("user32.dll")]
		public static extern IntPtr GetForegroundWindow ();

		public delegate bool EnumThreadDelegate (IntPtr hWnd, IntPtr lParam);

		[DllImport ("user32.dll")]
		public static extern bool EnumThreadWindows (uint dwThreadId, EnumThreadDelegate lpfn, IntPtr lParam);

		[DllImport ("user32.dll")]
		public static extern uint GetWindowThreadProcessId (IntPtr hWnd, out uint lpdwProcessId);

		[DllImport ("user32.dll")]
		public static extern IntPtr GetWindow (IntPtr hWnd, uint uCmd);

		[DllImport ("user32.dll")]
		[return: MarshalAs (UnmanagedType.Bool)]
		public static extern bool IsWindowVisible (IntPtr hWnd);

		[DllImport ("user32.dll")]
		[return: MarshalAs (UnmanagedType.Bool)]
		public static extern bool ShowWindow (IntPtr hWnd, ShowWindowCommands nCmdShow);
	}
}
