// Stands in for the suite's custom window chrome QuaneniaSoftware.Windows.WindowChrome (attached to a Window
// through SetChrome/GetChrome) and its two enums. This replacement maps the settings onto WPF's own
// System.Windows.Shell.WindowChrome: it keeps the resize border and, with a backdrop or a merged title bar,
// lets the client area reach into the caption (the backdrop itself is drawn by the operating system).
using System.Windows;
using System.Windows.Shell;

namespace QuaneniaSoftware.Windows
{
	public enum WindowChromeBackdropKind { None, Mica }

	public enum WindowChromeTitleBarMergeKind { None, Automatic }

	public class WindowChrome
	{
		public static readonly DependencyProperty ChromeProperty = DependencyProperty.RegisterAttached (
			"Chrome", typeof (WindowChrome), typeof (WindowChrome), new PropertyMetadata (null, OnChromeChanged));

		public static WindowChrome GetChrome (Window window) => (WindowChrome) window.GetValue (ChromeProperty);
		public static void SetChrome (Window window, WindowChrome chrome) => window.SetValue (ChromeProperty, chrome);

		Window _window;
		WindowChromeBackdropKind _backdropKind;
		WindowChromeTitleBarMergeKind _titleBarMergeKind;

		public Thickness ResizeBorderThickness { get; set; } = new Thickness (4);
		public HorizontalAlignment TitleBarHeaderAlignment { get; set; } = HorizontalAlignment.Center;
		public bool HasMinimizeButton { get; set; } = true;

		public WindowChromeBackdropKind BackdropKind
		{
			get => _backdropKind;
			set { _backdropKind = value; Apply (); }
		}

		public WindowChromeTitleBarMergeKind TitleBarMergeKind
		{
			get => _titleBarMergeKind;
			set { _titleBarMergeKind = value; Apply (); }
		}

		static void OnChromeChanged (DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is not Window window) return;
			if (e.OldValue is WindowChrome old) old._window = null;
			if (e.NewValue is WindowChrome chrome)
			{
				chrome._window = window;
				chrome.Apply ();
			}
			else
				System.Windows.Shell.WindowChrome.SetWindowChrome (window, null);
		}

		void Apply ()
		{
			if (_window == null) return;
			bool merge = _backdropKind != WindowChromeBackdropKind.None || _titleBarMergeKind != WindowChromeTitleBarMergeKind.None;
			System.Windows.Shell.WindowChrome.SetWindowChrome (_window, new System.Windows.Shell.WindowChrome
			{
				ResizeBorderThickness = ResizeBorderThickness,
				GlassFrameThickness = merge ? new Thickness (-1) : new Thickness (0),
				UseAeroCaptionButtons = true,
			});
		}
	}
}
