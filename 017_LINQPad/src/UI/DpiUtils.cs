using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using Rectangle = System.Drawing.Rectangle;
using Screen = System.Windows.Forms.Screen;

namespace LINQPad.UI
{
	/// <summary>
	/// Converts between device pixels (Win32, WinForms Screen) and WPF's device-independent units
	/// (1/96 inch), per monitor.
	/// </summary>
	static class DpiUtils
	{
		/// <summary>The scale of the monitor that holds the centre of the device rectangle (1.0 = 96 dpi).</summary>
		public static DpiScale GetDPIAtDevicePoint (Rectangle deviceBounds)
		{
			if (!GlobalConstants.IsUnix)
				try
				{
					var monitor = MonitorFromPoint (new POINT { x = deviceBounds.Left + deviceBounds.Width / 2, y = deviceBounds.Top + deviceBounds.Height / 2 }, MONITOR_DEFAULTTONEAREST);
					if (monitor != IntPtr.Zero && GetDpiForMonitor (monitor, MDT_EFFECTIVE_DPI, out uint dpiX, out uint dpiY) == 0)
						return new DpiScale (dpiX / 96d, dpiY / 96d);
				}
				catch (DllNotFoundException) { }
				catch (EntryPointNotFoundException) { }
			return new DpiScale (1, 1);
		}

		/// <summary>The screen's working area (without the task bar) in WPF units.</summary>
		public static Rect GetWpfWorkingArea (this Screen screen) =>
			DevicePixelsToWpf (screen.WorkingArea, GetDPIAtDevicePoint (screen.Bounds));

		/// <summary>True for a working area too small to place a window in (e.g. as a platform shim reports it).</summary>
		public static bool IsDegenerateWorkArea (Rect workArea) =>
			workArea.IsEmpty || double.IsNaN (workArea.Width) || double.IsNaN (workArea.Height) || workArea.Width < 1 || workArea.Height < 1;

		public static Rect DevicePixelsToWpf (Rectangle deviceBounds, DpiScale dpi) =>
			new Rect (deviceBounds.Left / dpi.DpiScaleX, deviceBounds.Top / dpi.DpiScaleY, deviceBounds.Width / dpi.DpiScaleX, deviceBounds.Height / dpi.DpiScaleY);

		/// <summary>The rectangle in device pixels at the visual's DPI; null when the rectangle has no finite size.</summary>
		public static Rectangle? WpfToDevicePixels (Rect bounds, Visual visual)
		{
			if (bounds.IsEmpty || double.IsNaN (bounds.Width) || double.IsNaN (bounds.Height) || double.IsInfinity (bounds.Width) || double.IsInfinity (bounds.Height))
				return null;
			var dpi = VisualTreeHelper.GetDpi (visual);
			double left = double.IsNaN (bounds.Left) ? 0 : bounds.Left, top = double.IsNaN (bounds.Top) ? 0 : bounds.Top;
			return new Rectangle (
				(int) Math.Round (left * dpi.DpiScaleX), (int) Math.Round (top * dpi.DpiScaleY),
				(int) Math.Round (bounds.Width * dpi.DpiScaleX), (int) Math.Round (bounds.Height * dpi.DpiScaleY));
		}

		const uint MONITOR_DEFAULTTONEAREST = 2;
		const int MDT_EFFECTIVE_DPI = 0;

		[StructLayout (LayoutKind.Sequential)]
		struct POINT
		{
			public int x, y;
		}

		[DllImport ("user32.dll")]
		static extern IntPtr MonitorFromPoint (POINT pt, uint dwFlags);

		[DllImport ("shcore.dll")]
		static extern int GetDpiForMonitor (IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);
	}
}
