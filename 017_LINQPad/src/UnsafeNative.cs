namespace LINQPad
{
	/// <summary>Win32 window-message numbers that the WinForms controls handle themselves.</summary>
	static class UnsafeNative
	{
		public const int WM_KEYDOWN = 0x0100;
		public const int WM_PASTE = 0x0302;
	}
}
