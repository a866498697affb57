using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace QuaneniaSoftware.Win32
{
	internal class NativeMethods
	{
		internal const int PS_SOLID = 0;

		/// <summary>
		/// Whether the process runs on Unix (Mono), where gdi32, user32 and imm32 are missing and managed code is used instead.
		/// </summary>
		internal static readonly bool IsUnix = (Environment.OSVersion.Platform == PlatformID.Unix) || (Environment.OSVersion.Platform == PlatformID.MacOSX);

		/// <summary>
		/// The character of a virtual key without modifiers (map type 2 of MapVirtualKey), for a US keyboard layout.
		/// </summary>
		private static uint MapVirtualKeyManaged(uint uCode, uint uMapType) {
			Keys key = (Keys)uCode;
			if ((key >= Keys.A) && (key <= Keys.Z)) return (uint)('A' + (key - Keys.A));
			if ((key >= Keys.D0) && (key <= Keys.D9)) return (uint)('0' + (key - Keys.D0));
			if ((key >= Keys.NumPad0) && (key <= Keys.NumPad9)) return (uint)('0' + (key - Keys.NumPad0));
			switch (key) {
				case Keys.Space: return ' ';
				case Keys.Tab: return '\t';
				case Keys.Return: return '\r';
				case Keys.Back: return '\b';
				case Keys.Escape: return 0x1b;
				case Keys.OemMinus: case Keys.Subtract: return '-';
				case Keys.Oemplus: return '=';
				case Keys.Add: return '+';
				case Keys.Multiply: return '*';
				case Keys.Divide: case Keys.OemQuestion: return '/';
				case Keys.Decimal: case Keys.OemPeriod: return '.';
				case Keys.Oemcomma: return ',';
				case Keys.OemSemicolon: return ';';
				case Keys.OemQuotes: return '\'';
				case Keys.OemOpenBrackets: return '[';
				case Keys.OemCloseBrackets: return ']';
				case Keys.OemPipe: return '\\';
				case Keys.Oemtilde: return '`';
			}
			return 0;
		}

		[DllImport("User32.dll", CharSet = CharSet.Auto)]
		internal static extern bool CreateCaret(IntPtr hWnd, IntPtr hBitmap, int nWidth, int nHeight);
		[DllImport("Gdi32.dll", CharSet = CharSet.Auto)]
		internal static extern IntPtr CreateRectRgn(int nLeft, int nTop, int nRight, int nBottom);
		[DllImport("Gdi32.dll", CharSet = CharSet.Auto, EntryPoint = "CreatePen")]
		private static extern IntPtr CreatePenCore(int fnPenStyle, int nWidth, int crColor);
		internal static IntPtr CreatePen(int fnPenStyle, int nWidth, int crColor) { return (IsUnix ? IntPtr.Zero : CreatePenCore(fnPenStyle, nWidth, crColor)); }	
		[DllImport("Gdi32.dll", CharSet = CharSet.Auto, EntryPoint = "CreateSolidBrush")]
		private static extern IntPtr CreateSolidBrushCore(int crColor);
		internal static IntPtr CreateSolidBrush(int crColor) { return (IsUnix ? IntPtr.Zero : CreateSolidBrushCore(crColor)); }
		[DllImport("GDI32.dll", CharSet = CharSet.Auto, EntryPoint = "DeleteObject")]
		private static extern bool DeleteObjectCore(IntPtr hGdiObj);
		internal static bool DeleteObject(IntPtr hGdiObj) { return (IsUnix ? true : DeleteObjectCore(hGdiObj)); }
		[DllImport("User32.dll", CharSet = CharSet.Auto)]
		internal static extern bool DestroyCaret();
		[DllImport("User32.dll", CharSet = CharSet.Auto)]
		private static extern void DrawText(IntPtr hdc, string lpStr, int nCount, RECT lpRect, int wFormat);
		[DllImport("Gdi32.dll", CharSet = CharSet.Auto)]
		internal static extern int GetClipRgn(IntPtr hDC, IntPtr hRegion);
		[DllImport("User32.dll", CharSet = CharSet.Auto)]
		private static extern void FillRect(IntPtr hdc, RECT lpRect, IntPtr hBrush);
		[DllImport("GDI32.dll", CharSet = CharSet.Auto)]
		private static extern bool LineTo(IntPtr hdc, int x, int y);		
		[DllImport("User32.dll", CharSet = CharSet.Auto, EntryPoint = "MapVirtualKey")]
		private static extern uint MapVirtualKeyCore(uint uCode, uint uMapType);
		internal static uint MapVirtualKey(uint uCode, uint uMapType) { return (IsUnix ? MapVirtualKeyManaged(uCode, uMapType) : MapVirtualKeyCore(uCode, uMapType)); }
		[DllImport("GDI32.dll", CharSet = CharSet.Auto)]
		private static extern bool MoveToEx(IntPtr hdc, int x, int y, IntPtr lpPoint);		
		[DllImport("imm32.dll", CharSet=CharSet.Auto)]
		private static extern IntPtr ImmGetContext(IntPtr hWnd);	
		[DllImport("imm32.dll", CharSet=CharSet.Auto)]
		private static extern IntPtr ImmGetDefaultIMEWnd(IntPtr hWnd);	
		[DllImport("imm32.dll", CharSet=CharSet.Auto)]
		private static extern IntPtr ImmReleaseContext(IntPtr hWnd, IntPtr hImc);
		[DllImport("imm32.dll", CharSet=CharSet.Auto)]
		private static extern IntPtr ImmSetCompositionFont(IntPtr hImc, IntPtr lplf);	
		[DllImport("imm32.dll", CharSet=CharSet.Auto)]
		private static extern IntPtr ImmSetCompositionWindow(IntPtr hImc, IntPtr lpCompForm);
		[DllImport("GDI32.dll", CharSet = CharSet.Auto)]
		internal static extern int SelectClipRgn(IntPtr hdc, IntPtr hRgn);
		[DllImport("GDI32.dll", CharSet = CharSet.Auto, EntryPoint = "SelectObject")]
		private static extern IntPtr SelectObjectCore(IntPtr hdc, IntPtr hGdiObj);
		internal static IntPtr SelectObject(IntPtr hdc, IntPtr hGdiObj) { return (IsUnix ? IntPtr.Zero : SelectObjectCore(hdc, hGdiObj)); }
		[DllImport("GDI32.dll", CharSet = CharSet.Auto)]
		internal static extern int SetBkMode(IntPtr hdc, int mode);
		[DllImport("User32.dll", CharSet = CharSet.Auto)]
		internal static extern bool SetCaretPos(int x, int y);
		[DllImport("GDI32.dll", CharSet = CharSet.Auto)]
		internal static extern int SetTextColor(IntPtr hdc, int color);
		[DllImport("GDI32.dll", CharSet = CharSet.Auto)]
		internal static extern bool SetWorldTransform(IntPtr hdc, XFORM lpXForm);
		/// <summary>
		/// The field order and types must match the native COMPOSITIONFORM: a style, a POINT, then
		/// a RECT. Reordering them breaks the marshalled layout.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private class COMPOSITIONFORM
		{
			public int dwStyle;
			public int ptCurrentPosX;
			public int ptCurrentPosY;
			public int rcAreaLeft;
			public int rcAreaTop;
			public int rcAreaRight;
			public int rcAreaBottom;
		}
		#region LOGFONT
		/// <summary>
		/// Devdoc: GDI+ supplies a FromLogFont() method, but does not support retrieving a font's LOGFONT
		/// (by Font.ToLogFont).
		/// </summary>
		/// <exclude/>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
#pragma warning disable 0414
		private class LOGFONT
		{
			public int lfHeight;
			public int lfWidth;
			public int lfEscapement;
			public int lfOrientation;
			public int lfWeight;
			public byte lfItalic;
			public byte lfUnderline;
			public byte lfStrikeOut;
			public byte lfCharSet;
			public byte lfOutPrecision;
			public byte lfClipPrecision;
			public byte lfQuality;
			public byte lfPitchAndFamily;
			/// <summary>
			/// The native face name is a fixed 32-character buffer, so longer names are cut off
			/// when marshalled.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=32)]
			public string lfFaceName;
		}
#pragma warning restore 0414
		#endregion
		#region RECT
		/// <summary>
		/// Same as <see cref="Rectangle"/>. A Windows GDI RECT structure storing the
		/// co-ordinates of a rectangle.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal class RECT
		{
			public int left;
			public int top;
			public int right;
			public int bottom;

			/// <summary>
			/// Constructor, accepting a <see cref="Rectangle"/>.
			/// </summary>
			/// <param name="rect">A <see cref="Rectangle"/>.</param>
			public RECT(Rectangle rect)
			{
				bottom = rect.Bottom;
				left = rect.Left;
				right = rect.Right;
				top = rect.Top;
			}

			/// <summary>
			/// Constructor, accepting a <see cref="RectangleF"/>.
			/// </summary>
			/// <param name="rect">A <see cref="RectangleF"/>.</param>
			public RECT(RectangleF rect)
			{
				// Floor on left/top and Ceiling on right/bottom always widen the rect to cover
				// every partial pixel: (1.5, 2.5)-(3.2, 4.1) becomes (1, 2)-(4, 5).
				bottom = (int)Math.Ceiling(rect.Bottom);
				left = (int)Math.Floor(rect.Left);
				right = (int)Math.Ceiling(rect.Right);
				top = (int)Math.Floor(rect.Top);
			}

			/// <summary>
			/// Constructor, accepting four integer values.
			/// </summary>
			/// <param name="left">The X co-ordinate of the left hand side of the
			/// rectangle.</param>
			/// <param name="top">The Y co-ordinate of the top of the rectangle.</param>
			/// <param name="right">The X co-ordinate of the right hand side of the
			/// rectangle.</param>
			/// <param name="bottom">The Y co-ordinate of the bottom of the rectangle.</param>
			public RECT(int left, int top, int right, int bottom)
			{
				this.bottom = bottom;
				this.left = left;
				this.right = right;
				this.top = top;
			}
			
			/// <summary>
			/// Constructor, accepting four floating point values.
			/// </summary>
			/// <param name="left">The X co-ordinate of the left hand side of the
			/// rectangle.</param>
			/// <param name="top">The Y co-ordinate of the top of the rectangle.</param>
			/// <param name="right">The X co-ordinate of the right hand side of the
			/// rectangle.</param>
			/// <param name="bottom">The Y co-ordinate of the bottom of the rectangle.</param>
			public RECT(float left, float top, float right, float bottom)
			{
				// Unlike the RectangleF constructor, this casts, which truncates toward zero: 3.9
				// becomes 3 and -0.5 becomes 0, so the rect can shrink.
				this.bottom = (int)bottom;
				this.left = (int)left;
				this.right = (int)right;
				this.top = (int)top;
			}
		}
		#endregion
		#region XFORM
		/// <summary>
		/// A GDI XFORM object, an affine transformation object. Used with SetWorldTransform and
		/// ModifyWorldTransform. 
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal class XFORM
		{
			public float eM11;
			public float eM12;
			public float eM21;
			public float eM22;
			public float eDx;
			public float eDy;
		}
		#endregion
		#region External Methods
		/// <summary>
		/// The only composition-window style used here. It positions the window by a point only.
		/// </summary>
		private const int CFS_POINT = 0x2;
		internal const int DT_TOP = 0x00000000;
		internal const int DT_LEFT = 0x00000000;
		internal const int DT_CENTER = 0x00000001;
		internal const int DT_RIGHT = 0x00000002;
		internal const int DT_VCENTER = 0x00000004;
		internal const int DT_BOTTOM = 0x00000008;
		internal const int DT_WORDBREAK = 0x00000010;
		internal const int DT_SINGLELINE = 0x00000020;
		internal const int DT_EXPANDTABS = 0x00000040;
		internal const int DT_TABSTOP = 0x00000080;
		internal const int DT_NOCLIP = 0x00000100;
		internal const int DT_EXTERNALLEADING = 0x00000200;
		internal const int DT_CALCRECT = 0x00000400;
		internal const int DT_NOPREFIX = 0x00000800;
		internal const int DT_INTERNAL = 0x00001000;
		internal const int DT_EDITCONTROL = 0x00002000;
		internal const int DT_PATH_ELLIPSIS = 0x00004000;
		internal const int DT_END_ELLIPSIS = 0x00008000;
		internal const int DT_MODIFYSTRING = 0x00010000;
		internal const int DT_RTLREADING = 0x00020000;
		internal const int DT_WORD_ELLIPSIS = 0x00040000;
		internal const int LB_SETTOPINDEX = 0x0197;
		/// <summary>
		/// Background modes passed to SetBkMode.
		/// </summary>
		internal const int TRANSPARENT = 1;
		internal const int OPAQUE = 2;
		internal const int WM_CONTEXTMENU = 0x007b;
		internal const int WM_GETDLGCODE = 0x0087;
		internal const int WM_LBUTTONDOWN = 0x0201;
		internal const int WM_MBUTTONDOWN = 519;
		internal const int WM_NCLBUTTONDOWN = 0xa1;
		internal const int WM_NCMBUTTONDOWN = 167;
		internal const int WM_NCRBUTTONDOWN = 0xa4;
		internal const int WM_PRINT = 0x0317;
		internal const int WM_RBUTTONDOWN = 0x0204;
		internal const int WM_VSCROLL = 0x0115;
		internal const int SYMBOL_CHARSET = 2;

		/// <summary>
		/// Generic DrawText wrapper function. Handles scaling a normal RECT structure for use with scaled DCs beforehand.
		/// </summary>
		/// <param name="hdc">The HDC to do the output to.</param>
		/// <param name="lpStr">The string to draw.</param>
		/// <param name="nCount">The number of characters to draw, or -1 for a null terminate string.</param>
		/// <param name="lpRect">A RECT structure holding the region to draw in.</param>
		/// <param name="wFormat">Text output flags.</param>
		/// <param name="xScale">If this is not a 1.0f scale, then the RECT structure will be 
		/// expanded for this scale factor.</param>
		/// <param name="yScale">If this is not a 1.0f scale, then the RECT structure will 
		/// be expanded for this scale factor.</param>
		/// <remarks>
		/// Think about this for a moment. If you were rendering at 50% using a RECT that enclosed a box at (20,40)-(40, 100)
		/// that that would (at 50% scale) become a box from (10,20)-(20,50). One would assume use of (10,20)-(21,51) if trying
		/// to draw something using a DrawText without clipping it any. Further that this should specify the -same- region as
		/// (20,40)-(40,100) in scaling terms.
		/// </remarks>
		internal static void DrawText(IntPtr hdc, string lpStr, int nCount, RECT lpRect, int wFormat, float xScale, float yScale)
		{
			if (xScale != 1.0f || yScale != 1.0f)
			{
				// The rectangle is scaled when either factor differs from 1.0. Ceiling rounds
				// every edge up: at 0.5 a left edge of 21
				// becomes 11, not 10.
				lpRect.left = (int)Math.Ceiling(lpRect.left * xScale);
				lpRect.top = (int)Math.Ceiling(lpRect.top * yScale);
				lpRect.right = (int)Math.Ceiling(lpRect.right * xScale);
				lpRect.bottom = (int)Math.Ceiling(lpRect.bottom * yScale);
			}
			DrawText(hdc, lpStr, nCount, lpRect, wFormat);
		}

		/// <summary>
		/// Generic FillRect wrapper function. Handles scaling a normal RECT structure for use with scaled DCs beforehand.
		/// </summary>
		/// <param name="hdc">The HDC to do the output to.</param>
		/// <param name="lpRect">A RECT structure holding the region to draw in.</param>
		/// <param name="hBrush">A handle to the brush to be used to fill the area.</param>
		/// <param name="xScale">If this is not a 1.0f scale, then the RECT structure will be 
		/// expanded for this scale factor.</param>
		/// <param name="yScale">If this is not a 1.0f scale, then the RECT structure will 
		/// be expanded for this scale factor.</param>
		/// <remarks>
		/// Think about this for a moment. If you were rendering at 50% using a RECT that enclosed a box at (20,40)-(40, 100)
		/// that that would (at 50% scale) become a box from (10,20)-(20,50). One would assume use of (10,20)-(21,51) if trying
		/// to draw something using a FillRect without clipping it any. Further that this should specify the -same- region as
		/// (20,40)-(40,100) in scaling terms.
		/// </remarks>
		internal static void FillRect(IntPtr hdc, RECT lpRect, IntPtr hBrush, float xScale, float yScale)
		{
			if (xScale != 1.0f || yScale != 1.0f)
			{
				// Same rule as the DrawText wrapper: the rectangle is scaled when either factor
				// differs from 1.0, and each edge is rounded up with Math.Ceiling.
				lpRect.left = (int)Math.Ceiling(lpRect.left * xScale);
				lpRect.top = (int)Math.Ceiling(lpRect.top * yScale);
				lpRect.right = (int)Math.Ceiling(lpRect.right * xScale);
				lpRect.bottom = (int)Math.Ceiling(lpRect.bottom * yScale);
			}
			FillRect(hdc, lpRect, hBrush);
		}

		/// <summary>
		/// Generic LineTo wrapper function. Handles scaling a x,y point for scaled rendering beforehand.
		/// </summary>
		/// <param name="hdc">The HDC to do the output to.</param>
		/// <param name="x">The ending x-coordinate, in logical units.</param>
		/// <param name="y">The ending y-coordinate, in logical units.</param>
		/// <param name="xScale">If this is not a 1.0f scale, then the x and y will 
		/// be expanded for this scale factor.</param>
		/// <param name="yScale">If this is not a 1.0f scale, then the x and y will 
		/// be expanded for this scale factor.</param>
		/// <remarks>
		/// Think about this for a moment. If you were rendering at 50% using a line from (10,20) to (20,50)
		/// that that would (at 50% scale) become a line from (5,10) to (10,25). One would assume use of (10,20)-(20,50).
		/// </remarks>
		internal static bool LineTo(IntPtr hdc, int x, int y, float xScale, float yScale)
		{
			// Unlike the rect wrappers, scaling is applied even at 1.0, which leaves integer
			// inputs unchanged. At 0.5, x = 15 becomes Ceiling(7.5) = 8.
			return LineTo(hdc, (int)Math.Ceiling(x * xScale), (int)Math.Ceiling(y * yScale));
		}

		/// <summary>
		/// Generic MoveToEx wrapper function. Handles scaling a x,y point for scaled rendering beforehand.
		/// </summary>
		/// <param name="hdc">The HDC to do the output to.</param>
		/// <param name="x">The new x-coordinate of the current position, in logical units.</param>
		/// <param name="y">The new y-coordinate of the current position, in logical units.</param>
		/// <param name="xScale">If this is not a 1.0f scale, then the x and y will 
		/// be expanded for this scale factor.</param>
		/// <param name="yScale">If this is not a 1.0f scale, then the x and y will 
		/// be expanded for this scale factor.</param>
		/// <remarks>
		/// Think about this for a moment. If you were rendering at 50% using a line from (10,20) to (20,50)
		/// that that would (at 50% scale) become a line from (5,10) to (10,25). One would assume use of (10,20)-(20,50).
		/// </remarks>
		internal static bool MoveToEx(IntPtr hdc, int x, int y, float xScale, float yScale)
		{
			// Rounds the same way as the scaled LineTo so a move and a line drawn from one point
			// land on the same pixel.
			return MoveToEx(hdc, (int)Math.Ceiling(x * xScale), (int)Math.Ceiling(y * yScale), IntPtr.Zero);
		}

		/// <summary>
		/// Determines if a font is a symbol (lfCharSet = SYMBOL_CHARSET) font.
		/// </summary>
		/// <param name="font">The font.</param>
		/// <returns>A value indicating whether the character set in the font indicates the font is a symbol font.</returns>
		internal static bool IsSymbolFont(Font font)
		{
			try
			{
				LOGFONT lf = new LOGFONT();
				// ToLogFont fills the LOGFONT, including its 32-character face name, in the
				// platform character set because CharSet is Auto. Any failure is treated as "not a
				// symbol font".
				font.ToLogFont(lf);
				return (lf.lfCharSet == SYMBOL_CHARSET);
			}
			catch
			{
				//Something happened getting the LOGFONT
				return false;
			}
		}

		/// <summary>
		/// Moves the input method editor (IME) composition window to match the specified bounds.
		/// </summary>
		/// <param name="syntaxEditorHandle">A handle to the editor control.</param>
		/// <param name="bounds">The new screen rectangle for the composition window.</param>
		/// <remarks>
		/// Calling ImmSetCompositionWindow() allows IME-based text to appear in a composition window attached to the
		/// editor control.  If ImmSetCompositionWindow() is not called, the composition window is unattached and
		/// appears in the top left hand corner of the screen.
		/// </remarks>
		internal static void MoveImeCompositionWindow(IntPtr syntaxEditorHandle, Rectangle bounds)
		{
			try
			{
				//Build structure
				COMPOSITIONFORM compositionForm = new COMPOSITIONFORM();
				// With CFS_POINT only the current-position fields are read, so the rcArea fields
				// stay zero and the width and height of bounds are ignored.
				compositionForm.dwStyle = CFS_POINT;
				compositionForm.ptCurrentPosX = bounds.Left; //Currently using point
				compositionForm.ptCurrentPosY = bounds.Top; //Currently using point
				// The block comes from the COM task allocator and is released with FreeCoTaskMem
				// below. If any call in between throws, the empty catch swallows the error and the
				// block is never freed.
				IntPtr compositionFormPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(COMPOSITIONFORM)));
				// The last argument true tells the marshaller to clean up whatever the block
				// already holds. The block is freshly allocated and its contents are undefined,
				// which matters for LOGFONT with its string field; the COMPOSITIONFORM has only
				// ints.
				Marshal.StructureToPtr(compositionForm, compositionFormPtr, true);

				//Call method from IMM32.dll to move IME composition window
				IntPtr immWindowHandle = ImmGetDefaultIMEWnd(syntaxEditorHandle);
				// The context is taken from the default IME window, not from the editor handle
				// itself, and is released against that same window handle.
				IntPtr immHandle = ImmGetContext(immWindowHandle);
				ImmSetCompositionWindow(immHandle, compositionFormPtr);
				ImmReleaseContext(immWindowHandle, immHandle);

				//Free allocated memory
				Marshal.FreeCoTaskMem(compositionFormPtr);
			}
			catch {}
		}

		/// <summary>
		/// Sets the font of the input method editor (IME) composition window.
		/// </summary>
		/// <param name="syntaxEditorHandle">A handle to the editor control.</param>
		/// <param name="font">The new font.</param>
		/// <remarks>
		/// Calling ImmSetCompositionFont() allows the editor control to match the size and typeface
		/// of IME-based text with that of regular text.  If ImmSetCompositionFont() is not called,
		/// the IME-based text will use a default system font.  Usually, the size of this font is
		/// quite large and very noticable to the end-user.
		/// </remarks>
		internal static void SetImeCompositionWindowFont(IntPtr syntaxEditorHandle, Font font)
		{
			try
			{
				//Build structure
				LOGFONT logFont = new LOGFONT();
				font.ToLogFont(logFont);
				// Same allocate, marshal and free pattern as MoveImeCompositionWindow. An
				// exception before FreeCoTaskMem skips the free.
				IntPtr logFontPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(LOGFONT)));
				Marshal.StructureToPtr(logFont, logFontPtr, true);

				//Call method from IMM32.dll to set the IME composition window font
				IntPtr immWindowHandle = ImmGetDefaultIMEWnd(syntaxEditorHandle);
				IntPtr immHandle = ImmGetContext(immWindowHandle);
				ImmSetCompositionFont(immHandle, logFontPtr);
				ImmReleaseContext(immWindowHandle, immHandle);

				//Free allocated memory
				Marshal.FreeCoTaskMem(logFontPtr);
			}
			catch {}
		}
		#endregion
	}
}
