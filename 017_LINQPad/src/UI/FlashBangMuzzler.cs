/*
 * Covers a screen area with a topmost, theme-coloured window that is shown and clicked without
 * ever taking focus, to hide flicker while the area beneath redraws. One static instance is shared
 * by all calls. It is created on first use and created again if it has been disposed. Show moves
 * it to the requested bounds each time, and Hide only hides it so the next Show can reuse it.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace LINQPad.UI;

class FlashBangMuzzler
{
	static MuzzlerForm? _form;
	
	public static void Show(Rectangle bounds, bool hasCustomChrome)
	{
		// A disposed form cannot be shown again, so the cached reference is dropped and a fresh
		// form is built below.
		if (_form != null && _form.IsDisposed)
			_form = null;
			
		if (_form == null)
			_form = CreateForm();

		// The frame is borderless when the caller reports custom chrome, and a standard sizable
		// frame otherwise.
		_form.FormBorderStyle = hasCustomChrome ? FormBorderStyle.None : FormBorderStyle.Sizable;
		_form.Bounds = bounds;

		// Shown through the native call rather than Form.Show so the window appears without
		// activating. Update then paints it at once instead of waiting for the message loop.
		Native.ShowWindow(_form.Handle, Native.ShowWindowCommands.ShowNoActivate);
		_form.Update();
	}
	
	static MuzzlerForm CreateForm()
	{
		var form = new MuzzlerForm
		{
			TopMost = true,
			BackColor = ThemerX.Window.ToDrawingColor(),
			StartPosition = FormStartPosition.Manual,
			ShowInTaskbar = false,
			ShowIcon = false
		};
		
		return form;
	}
	
	public static void Hide()
	{
		_form?.Hide();
	}
	
	class MuzzlerForm : Form
	{
		protected override CreateParams CreateParams
		{
			get
			{
				var cp = base.CreateParams;
				cp.ExStyle |= 0x08000000; // WS_EX_NOACTIVATE
				return cp;
			}
		}
		
		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			DwmApi.UseImmersiveDarkMode(Handle, true);
		}

		/// <summary>
		/// Only WM_MOUSEACTIVATE is swallowed and never reaches the base handler; every other
		/// message is processed normally.
		/// </summary>
		protected override void WndProc(ref Message m)
		{
			// Don't activate when clicked
			const int WM_MOUSEACTIVATE = 33;
			
			var eat = m.Msg == WM_MOUSEACTIVATE;
			
			if (eat)
			{
				m.Result = (IntPtr)3; // MA_NOACTIVATE
			}
			else
			{
				base.WndProc(ref m);
			}
		}
	}
}
