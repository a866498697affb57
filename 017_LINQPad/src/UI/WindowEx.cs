/*
 * Provides a WPF window base that binds theme brushes and fonts, switches between plain and mica
 * chrome, and covers dark windows with a FlashBangMuzzler overlay until they activate or render.
 * Placement goes through DeviceBounds and SetDeviceBounds in device pixels. Bounds requested
 * before load, on a screen whose DPI differs from the window's, are parked in _pendingDeviceBounds
 * and applied when OnLoad runs. Otherwise a loaded window is pulled back inside its screen's work
 * area. OnSourceInitialized captures the native handle that the DWM calls, the style edits and the
 * WndProc hook all need. Every instance's preview input overrides update the shared static
 * keyboard history and its own LastUIActivity stopwatch.
 */
using System;
using LINQPad.UI;
using QuaneniaSoftware.Windows;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor;
using System.Windows;
using System.Windows.Interop;
using System.Drawing;
using System.Windows.Threading;
using Rectangle = System.Drawing.Rectangle;
using Point = System.Drawing.Point;
using Screen = System.Windows.Forms.Screen;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using LINQPad.UI;
using WF = System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;
using LINQPad.UI;
using QuaneniaSoftware.Windows.Themes;
using System.Windows.Documents;
using System.Windows.Controls.Primitives;

namespace LINQPad.UI;

class WindowEx : Window, IApplyTheme
{
    public static WindowEx MainWindow;
	/// <summary>
	/// The three static properties form one history of key presses and releases shared by all
	/// WindowEx instances; OnPreviewKeyDown and OnPreviewKeyUp shift it along one slot per event.
	/// </summary>
	public static KeyboardAction CurrentKeyboardAction { get; private set; }
	public static KeyboardAction PreviousKeyboardAction { get; private set; }
	public static KeyboardAction PreviousPreviousKeyboardAction { get; private set; }

	/// <summary>
	/// Invoked once per window near the end of OnLoad, after positioning, muzzling and the max-size
	/// cap.
	/// </summary>
	public static Action<WindowEx> XpfInitHook;
	/// <summary>
	/// When this returns true, CenterOnScreen stops before its own work-area calculation.
	/// </summary>
	public static Func<Window, bool> AvaloniaCenterOnScreenHook;

	public static readonly double StandardButtonGap = 6;
	/// <summary>
	/// A new Thickness is built on every read, so the top margin follows ThemerX.UseMica at the
	/// moment of the call: 5 with mica, otherwise 9.
	/// </summary>
	public static Thickness StandardWindowContentMargin => new (9, ThemerX.UseMica ? 5 : 9, 9, 9);

	public bool HideMaximizeButton;
	public bool HideMinimizeButton;
	/// <summary>
	/// Enables the work-area cap in UpdateMaxSize and the delayed repositioning in
	/// OnRenderSizeChanged.
	/// </summary>
	public bool ConstrainMaxSizeToScreen;
	public bool ExtendClientAreaToDecorations;

	/// <summary>
	/// Stays zero until OnSourceInitialized and on Unix, which is why ApplyDarkBorderColor checks
	/// it against IntPtr.Zero.
	/// </summary>
	public nint HandleThreadsafe { get; private set; }

	/// <summary>
	/// Makes OnLoad run only once. Because it is set at the start of OnLoad, DeviceBounds switches
	/// from the pending value to the live rectangle from that point on.
	/// </summary>
	bool _hasOnLoadRun;

	/// <summary>
	/// Shrinks explicit Width and Height to the work area of the screen holding the active
	/// WindowEx, before this window has bounds of its own. Example: Width 1800 against a 1600-wide
	/// work area becomes 1600. NaN (auto) sizes are left alone.
	/// </summary>
	public void PreconstrainWindowSize()
	{
		if (GlobalConstants.IsMac) return;

		// Reverse then FirstOrDefault picks the last-listed active WindowEx. With no active window
		// there is no screen to measure against.
		var mainWindow = Application.Current.Windows.OfType<WindowEx>().Reverse().FirstOrDefault(w => w.IsActive);
		if (mainWindow is null) return;

		if (mainWindow.DeviceBounds is { } mainBounds)
		{
			var workArea = DpiUtils.GetWpfWorkingArea(Screen.FromRectangle(mainBounds));
			if (DpiUtils.IsDegenerateWorkArea(workArea)) return;

			if (!double.IsNaN(Width)) Width = Math.Min(Width, workArea.Width);
			if (!double.IsNaN(Height)) Height = Math.Min(Height, workArea.Height);
		}
	}

	public WindowEx(bool noAutoChrome = false)
	{
		// Stored before anything else so that UpdateChrome and the MicaEnabled setter see it and
		// do nothing.
		_noAutoChrome = noAutoChrome;

		SetBasicThemeProps();
		if (!GlobalConstants.IsUnix) UtilCore.Try(() =>
		{
			BitmapImage img = new (new Uri("pack://application:,,,/WpfResources/LINQPad.ico"));
			ImageSource r = img;
			Icon = img;
			return r;
		}, null);

		Loaded += (sender, args) => OnLoad();
		// Ignores windows that are not loaded yet or already closed, because the title bar and
		// border calls work on the live native window.
		ThemerX.ThemeChangedWeak += (sender, args) =>
		{
			if (!IsLoaded || IsClosed) return;

			DwmApi.ApplyThemeToTitleBar(this);
			ApplyDarkBorderColor();
		};

		if (!GlobalConstants.IsUnix) UpdateChrome();
	}

	public bool EnableMuzzling = true;
	public bool ConstrainBoundsToScreen = true;
	public bool ShowActivatedBackup = true;
	public bool AllowGenericCustomChrome = true;
	/// <summary>
	/// Inset in device pixels on each side of the work area, used only when
	/// GetConstrainedDeviceBounds shrinks toward the centre.
	/// </summary>
	public int ScreenMargin = 10;

	WindowChrome _chrome;
	bool _noAutoChrome;
	bool _micaEnabled = false;

	/// <summary>
	/// Started at construction and restarted by RegisterUIActivity on key down, text input and
	/// mouse down, so Elapsed measures time since the last input.
	/// </summary>
	public readonly Stopwatch LastUIActivity = Stopwatch.StartNew();

	/// <summary>
	/// The setter does nothing on Mac, with noAutoChrome, or when the value is unchanged. Turning
	/// mica on replaces the background only if it is still the no-mica dialog brush or has no local
	/// value, so a custom background is kept. Native mica binds DialogBrush; otherwise the brush
	/// from GetMenuMica is used. Turning mica off reverts only DialogBrush or a
	/// LinearGradientBrush.
	/// </summary>
	public bool MicaEnabled
	{
		get => _micaEnabled;
		set
		{
			if (GlobalConstants.IsMac || _noAutoChrome) return;
			if (_micaEnabled == value) return;
			_micaEnabled = value;

			UpdateChrome();
			if (value)
			{
				if (Background == ThemerX.DialogBrushNoMica || ReadLocalValue(BackgroundProperty) == DependencyProperty.UnsetValue)
				{
					if (ThemerX.NativeMicaAvailable) this.BindToTheme(BackgroundProperty, nameof(ThemerX.DialogBrush));
					else Background = ThemerX.GetMenuMica();
				}
			}
			else
			{
				if (Background == ThemerX.DialogBrush || Background is LinearGradientBrush) this.BindToTheme(BackgroundProperty, nameof(ThemerX.DialogBrushNoMica));
			}
		}
	}

	/// <summary>
	/// A custom WindowChrome exists only in light theme with MicaEnabled; dark theme or mica off
	/// detaches it. The chrome object is created once and reused, and later calls only update the
	/// backdrop and the title-bar merge kind.
	/// </summary>
	void UpdateChrome()
	{
		if (GlobalConstants.IsUnix || _noAutoChrome) return;

		var mica = !ThemerX.IsDark && MicaEnabled;

		if (!mica)
		{
			if (_chrome is not null)
			{
				_chrome = null;
				WindowChrome.SetChrome(this, null);
			}
		}
		else
		{
			var isNew = _chrome is null;
			// DialogWindow instances get no minimize button in the custom chrome.
			if (isNew) _chrome = new()
			{
				ResizeBorderThickness = new (5),
				TitleBarHeaderAlignment = HorizontalAlignment.Left,
				HasMinimizeButton = this is not DialogWindow,
			};

			_chrome!.BackdropKind = MicaEnabled && ThemerX.NativeMicaAvailable ? WindowChromeBackdropKind.Mica : WindowChromeBackdropKind.None;
			// The title bar merges automatically only when mica is wanted but not available
			// natively.
			_chrome.TitleBarMergeKind = ThemerX.UseMica && !ThemerX.NativeMicaAvailable ? WindowChromeTitleBarMergeKind.Automatic : WindowChromeTitleBarMergeKind.None;

			if (isNew) WindowChrome.SetChrome(this, _chrome);
		}
	}

	/// <summary>
	/// Each Muzzle call bumps _muzzleCount so that only the newest dismissal timer may hide the
	/// overlay.
	/// </summary>
	int _muzzleCount;
	bool _muzzleActive = false, _muzzleResidueActive;

	/// <summary>
	/// Muzzling applies only to dark theme, off Unix, and only while EnableMuzzling is set.
	/// </summary>
	bool ShouldMuzzle => !GlobalConstants.IsUnix && ThemerX.IsDark && EnableMuzzling;

	/// <summary>
	/// Shows the overlay over the given device bounds, or over the window's current bounds, and
	/// tells it whether custom chrome is attached. It returns false without showing anything when
	/// muzzling is off, the window has zero size, or its bounds are unknown.
	/// </summary>
	protected bool Muzzle(Rectangle? bounds = null)
	{
		if (!ShouldMuzzle) return false;

		if (bounds is null)
		{
            if (ActualWidth == 0 || ActualHeight == 0) return false;

            bounds = DeviceBounds;
		}

		if (bounds is null) return false;

		FlashBangMuzzler.Show(bounds.Value, WindowChrome.GetChrome(this) is not null);
		this.EnsureMuzzleDismissal();

		return _muzzleActive = true;
	}

	/// <summary>
	/// Captures the counter and then checks it again after 2 seconds. Example: Muzzle runs at 0 s
	/// and at 1.5 s, giving counts 1 and 2. At 2 s the first timer sees 2 ≠ 1 and does nothing; the
	/// second timer hides the overlay at 3.5 s if it is still active.
	/// </summary>
	async void EnsureMuzzleDismissal()
	{
		var count = ++_muzzleCount;
		await Task.Delay(2000);
		if (count == _muzzleCount && _muzzleActive) FlashBangMuzzler.Hide();
	}

	Rectangle? _pendingDeviceBounds; bool _pendingMaximize;

	/// <summary>
	/// For a fixed-size, centre-screen window that is not shown yet, predicts where it will appear
	/// and covers that area early. It uses the active WindowEx's screen and DPI.
	/// </summary>
	public void Premuzzle()
	{
		if (ShouldMuzzle && WindowStartupLocation == WindowStartupLocation.CenterScreen && !double.IsNaN(Width) && !double.IsNaN(Height))
		{
			var mainWindow = Application.Current.Windows.OfType<WindowEx>().Reverse().FirstOrDefault(w => w.IsActive);
			if (mainWindow is null) return;

			if (mainWindow.DeviceBounds is { } mainBounds)
			{
				var screen = WF.Screen.FromRectangle(mainBounds);

				var workArea = DpiUtils.GetWpfWorkingArea(screen);
				if (DpiUtils.IsDegenerateWorkArea(workArea)) return;

				// The work-area Rect only carries Width and Height into the DPI conversion; the
				// position it produces is replaced by the centred X and Y below.
				workArea.Width = Width;
				workArea.Height = Height;

				if (DpiUtils.WpfToDevicePixels(workArea, mainWindow) is not { } bounds) return;

				// Example: working area left 0, width 1920, window width 800 gives X = 0 + (1920 −
				// 800) / 2 = 560.
				bounds.X = screen.WorkingArea.Left + (screen.WorkingArea.Width - bounds.Width) / 2;
				bounds.Y = screen.WorkingArea.Top + (screen.WorkingArea.Height - bounds.Height) / 2;

				Muzzle(bounds);
			}
		}
	}

	/// <summary>
	/// Runs once on Loaded. The window is positioned before Muzzle so the overlay covers the final
	/// rectangle, and UpdateMaxSize runs after so the cap matches the final screen.
	/// </summary>
	protected void OnLoad()
	{
		if (_hasOnLoadRun) return;
		_hasOnLoadRun = true;

		if (Content is FrameworkElement content) content.BindToTheme(FrameworkElement.LayoutTransformProperty, "GlobalZoomTransform");
		this.WithTextFormattingMode(null);

		// These bounds were deferred by SetDeviceBounds because the DPIs differed. They are
		// applied now, with constrain on.
		if (_pendingDeviceBounds is { } pendingBounds)
		{
			SetDeviceBounds(pendingBounds, _pendingMaximize, true);
		}
		else if (ConstrainBoundsToScreen && DeviceBounds is { } b && !GlobalConstants.IsMac)
		{
			var m = Screen.FromRectangle(b);
			if (m is not null)
			{
				// Centre-screen windows keep a ScreenMargin gap and are recentred on any axis that
				// overflows.
				var rb = GetConstrainedDeviceBounds(m, bounds: b, shrinkToCentre: WindowStartupLocation == WindowStartupLocation.CenterScreen);
				if (rb != b)
				{
					WindowStartupLocation = WindowStartupLocation.Manual;
					var sizeToContent = SizeToContent;
					// SizeToContent is cleared on each axis that was shrunk, so content sizing
					// does not grow the window back past the clamp.
					if (rb.Width < b.Width) sizeToContent &= ~SizeToContent.Width;
					if (rb.Height < b.Height) sizeToContent &= ~SizeToContent.Height;
					if (sizeToContent != SizeToContent) SizeToContent = sizeToContent;
					SetDeviceBounds(rb, false, false);
				}
			}
		}

		Muzzle();
		UpdateMaxSize();

		XpfInitHook?.Invoke(this);

		// On Mac, centring waits for layout because the final size is not known yet.
		if (GlobalConstants.IsMac && WindowStartupLocation == WindowStartupLocation.CenterScreen && WindowState == WindowState.Normal) CenterOnScreenAfterLayout();
	}

	protected override void OnSourceInitialized(EventArgs e)
	{
		if (!GlobalConstants.IsUnix)
		{
			// The handle is taken first, because the DWM calls, the border colour and the hook
			// below all use it.
			HandleThreadsafe = new WindowInteropHelper(this).Handle;
		}
		
		if (OperatingSystem.IsWindows())
		{
			DwmApi.UseImmersiveDarkMode(HandleThreadsafe, ThemerX.IsDark);
		}
		
		ApplyDarkBorderColor();

		// This runs only when ShouldMuzzle holds. The int is passed by reference together with its
		// size, as DwmSetWindowAttribute expects.
		if (ShouldMuzzle)
		{
			var firstTimeUseDarkMode = 1;
			Native.DwmSetWindowAttribute(HandleThreadsafe, 3, ref firstTimeUseDarkMode, sizeof(int));
		}
		
		if (!GlobalConstants.IsUnix)
		{
			var source = HwndSource.FromHwnd(HandleThreadsafe);
			if (source is not null)
			{
				source.AddHook(WndProc);
			}
		}

		// Clears the minimize and maximize bits in the style word and writes it back. The other
		// style bits are kept.
		if (!GlobalConstants.IsMac && (HideMaximizeButton || HideMinimizeButton))
		{
			var hwnd = new WindowInteropHelper(this).Handle;
			var value = Native.GetWindowLongPtr(hwnd, Native.GWL_STYLE);

			if (HideMinimizeButton) value = value & ~(IntPtr)Native.WS_MINIMIZEBOX;
			if (HideMaximizeButton) value = value & ~(IntPtr)Native.WS_MAXIMIZEBOX;

			Native.SetWindowLong(hwnd, Native.GWL_STYLE, value);
		}
		
		base.OnSourceInitialized(e);
	}

	public bool HasBeenActivated { get; private set; }

	protected override void OnActivated(EventArgs e)
	{
		// Activation means the window has drawn, so the overlay can go.
		HasBeenActivated = true;

		base.OnActivated(e);

		HideMuzzler();
	}

	protected override void OnContentRendered(EventArgs e)
	{
		HideMuzzler();

		// Backup for ShowActivated: if the window asked to be activated but is not active after
		// first render, it activates itself.
		if (!IsActive && ShowActivated && ShowActivatedBackup) Activate();

		base.OnContentRendered(e);
	}

	/// <summary>
	/// Queued at Background priority and checks _muzzleActive again, because the overlay may
	/// already have been dismissed. For 10 ms the residue flag stays set, so a size or location
	/// change in that gap muzzles again.
	/// </summary>
	protected async void HideMuzzler()
	{
		if (_muzzleActive)
		{
			await Dispatcher.BeginInvoke(DispatcherPriority.Background, async () =>
			{
				if (!_muzzleActive) return;
				_muzzleActive = false;
				_muzzleResidueActive = true;
				await Task.Delay(10);
				_muzzleResidueActive = false;
				FlashBangMuzzler.Hide();
			});
		}
	}

	protected override async void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
	{
		base.OnRenderSizeChanged(sizeInfo);
		if (_muzzleActive || _muzzleResidueActive) Muzzle(null);

		// Each clause pairs a change on one axis with a SizeToContent mode that includes that
		// axis; && binds tighter than ||.
		var shouldRepositionOnSizeChange = ConstrainMaxSizeToScreen && !GlobalConstants.IsMac &&
			(sizeInfo.WidthChanged && SizeToContent is SizeToContent.Width or SizeToContent.WidthAndHeight ||
			 sizeInfo.HeightChanged && SizeToContent is SizeToContent.Height or SizeToContent.WidthAndHeight);
		
		if (shouldRepositionOnSizeChange)
		{
			// The 50 ms wait lets the new size settle. Meanwhile the window may close or change
			// state, so both are checked again.
			await Task.Delay(50);
			if (IsClosed || WindowState != WindowState.Normal) return;

			var deviceBounds = DeviceBounds;
			if (deviceBounds is null) return;
			
			var screen = Screen.FromRectangle(deviceBounds.Value);
			if (screen is not null)
			{
				var constrained = GetConstrainedDeviceBounds(screen, deviceBounds.Value, false);
				// Only a changed position triggers SetDeviceBounds, but the constrained rectangle
				// it passes may also be smaller.
				if (constrained.Left != deviceBounds.Value.Left || constrained.Top != deviceBounds.Value.Top)
				{
					SetDeviceBounds(constrained, false, false);
				}
			}
		}
	}

	protected override void OnLocationChanged(EventArgs e)
	{
		base.OnLocationChanged(e);

		if (_muzzleActive || _muzzleResidueActive) Muzzle(null);
		UpdateMaxSize();
	}

	/// <summary>
	/// Caps the window at its work area minus 5 WPF units. Example: a 1536×824 work area gives a
	/// maximum of 1531×819. A maximized window has no cap, so the cap cannot block maximizing.
	/// </summary>
	void UpdateMaxSize()
	{
		if (ConstrainMaxSizeToScreen && !GlobalConstants.IsMac)
		{
			if (WindowState is WindowState.Maximized)
			{
				MaxWidth = double.PositiveInfinity;
				MaxHeight = double.PositiveInfinity;
			}
			else if (DeviceBounds is { } b)
			{
				var workArea = DpiUtils.GetWpfWorkingArea(Screen.FromRectangle(b));
				if (DpiUtils.IsDegenerateWorkArea(workArea)) return;

				MaxWidth = workArea.Width - 5;
				MaxHeight = workArea.Height - 5;
			}
		}
	}

	protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
	{
		// Recorded before the base handler runs.
		Settings.LastDpi = newDpi.DpiScaleX;

		base.OnDpiChanged(oldDpi, newDpi);
		
		this.WithTextFormattingMode(newDpi);
		ThemerX.UpdateToolTipMaxSize();
	}
	
	/// <summary>
	/// Before OnLoad this returns the pending bounds, which are null unless SetDeviceBounds
	/// deferred. Afterwards it uses GetWindowRect where available, turning edges into a size: left
	/// 100 and right 900 give width 800. Otherwise the WPF position is converted to device pixels.
	/// </summary>
	public Rectangle? DeviceBounds
	{
		get
		{
			if (!_hasOnLoadRun) return _pendingDeviceBounds;

			if (!GlobalConstants.IsUnix && Native.GetWindowRect(HandleThreadsafe, out var r)) return new(r.left, r.top, r.right - r.left, r.bottom - r.top);

			return DpiUtils.WpfToDevicePixels(new Rect(Left, Top, ActualWidth, ActualHeight), this);
		}
	}

	public Rectangle? DeviceRestoreBounds
	{
		get
		{
			if (!IsLoaded) return null;
			return DpiUtils.WpfToDevicePixels(RestoreBounds, this);
		}
	}

	/// <summary>
	/// Returns false only when no screen is found. If the window is not loaded and its DPI differs
	/// from the target screen's, the request is stored for OnLoad and reported as done. Otherwise
	/// the bounds are constrained if asked and converted to WPF units for the Mac path.
	/// </summary>
	public bool SetDeviceBounds(Rectangle deviceBounds, bool maximize, bool constrain)
	{
		var m = Screen.FromRectangle(deviceBounds);
		if (m is null) return false;

		var primaryScreen = m.DeviceName == Screen.PrimaryScreen.DeviceName;
		var windowDpi = VisualTreeHelper.GetDpi(this);
		var screenDPi = DpiUtils.GetDPIAtDevicePoint(m.Bounds);

		if (!IsLoaded && windowDpi.DpiScaleX != screenDPi.DpiScaleX)
		{
			_pendingDeviceBounds = deviceBounds;
			_pendingMaximize = maximize;
			return true;
		}

		if (constrain) deviceBounds = GetConstrainedDeviceBounds(m, deviceBounds);

		var bounds = DpiUtils.DevicePixelsToWpf(deviceBounds, screenDPi);

		// The state is set to Normal first so the bounds apply to the restored window. The bounds
		// are applied twice, then once more after a Background-priority yield. A maximize on the
		// primary screen happens at once; on other screens it waits until after that last apply.
		async void SetBounds()
        {
            void SetBoundsCore()
			{
				if (GlobalConstants.IsMac)
				{
					Width = bounds.Width;
					Height = bounds.Height;
					Left = bounds.Left;
					Top = bounds.Top;
				}
				else
				{
					var handle = new WindowInteropHelper(this).EnsureHandle();
					Native.SetWindowPos(handle, IntPtr.Zero, deviceBounds.Left, deviceBounds.Top, deviceBounds.Width, deviceBounds.Height, Native.SetWindowPosFlags.SWP_NOZORDER | Native.SetWindowPosFlags.SWP_NOACTIVATE);
				}
			}

			WindowState = WindowState.Normal;
			SetBoundsCore();
			SetBoundsCore();
			if (maximize && primaryScreen)
			{
				WindowState = WindowState.Maximized;
				return;
			}
			await Dispatcher.Yield(DispatcherPriority.Background);
			if (IsClosed) return;
			SetBoundsCore();
			if (maximize) WindowState = WindowState.Maximized;
        }
		SetBounds();
		return true;
	}

	/// <summary>
	/// Left and top are clamped first. On overflow past the right or bottom edge, the size is cut
	/// to the area, then the window is centred or aligned to that edge. Example: work area 0–1920
	/// with margin 10 gives 10–1910; X 1500 and W 800 centre to X = 10 + (1900 − 800) / 2 = 560.
	/// Without centring, X = 1920 − 800 = 1120.
	/// </summary>
	Rectangle GetConstrainedDeviceBounds(Screen screen, Rectangle bounds, bool shrinkToCentre = false)
	{
		Rectangle deviceScreenBounds = screen.WorkingArea;
		if (shrinkToCentre) deviceScreenBounds.Inflate(-ScreenMargin, -ScreenMargin);

		// cap left
		if (bounds.X < deviceScreenBounds.Left) bounds.X = deviceScreenBounds.Left;
		if (bounds.Y < deviceScreenBounds.Top) bounds.Y = deviceScreenBounds.Top;

		// cap right
		if (bounds.Right > deviceScreenBounds.Right)
		{
			bounds.Width = Math.Min(bounds.Width, deviceScreenBounds.Width);
			if (shrinkToCentre) bounds.X = deviceScreenBounds.Left + (deviceScreenBounds.Width - bounds.Width) / 2;
			else bounds.X = deviceScreenBounds.Right - bounds.Width;
		}

		// cap bottom
		if (bounds.Bottom > deviceScreenBounds.Bottom)
		{
			bounds.Height = Math.Min(bounds.Height, deviceScreenBounds.Height);
			if (shrinkToCentre) bounds.Y = deviceScreenBounds.Top + (deviceScreenBounds.Height - bounds.Height) / 2;
			else bounds.Y = deviceScreenBounds.Bottom - bounds.Height;
		}

		return bounds;
	}

	public Screen GetScreen()
	{
		var deviceBounds = DeviceBounds;

		if (deviceBounds is null) return null;

		return Screen.FromRectangle(deviceBounds.Value);
	}

	/// <summary>
	/// Uses ActualWidth and ActualHeight when laid out, else Width and Height, and gives up on NaN.
	/// Max(0, …) puts a window larger than the work area at its top-left corner. Example: work area
	/// 0,0,1280×720 and a 400×300 window give Left 440, Top 210.
	/// </summary>
	public void CenterOnScreen()
	{
		var width = !double.IsNaN(ActualWidth) && ActualWidth > 0 ? ActualWidth : Width;
        var height = !double.IsNaN(ActualHeight) && ActualHeight > 0 ? ActualHeight : Height;

        if (double.IsNaN(width) || double.IsNaN(height)) return;

		if (AvaloniaCenterOnScreenHook?.Invoke(this) ?? false) return;

		var screen = GetScreen() ?? Screen.PrimaryScreen;
		if (screen is null) return;

		var workArea = DpiUtils.GetWpfWorkingArea(screen);
		if (DpiUtils.IsDegenerateWorkArea(workArea))
		{
			LogCore.Write($"CenterOnScreen: degenerate shim work area {workArea} - keeping current placement ({GetType().Name})", null);
			return;
		}

		WindowStartupLocation = WindowStartupLocation.Manual;
		Left = workArea.Left + Math.Max(0, ((workArea.Width - width) / 2.0));
		Top = workArea.Top + Math.Max(0, ((workArea.Height - height) / 2.0));
	}

	/// <summary>
	/// Recentres on each size change until the first ContentRendered, then removes both handlers.
	/// </summary>
	void CenterOnScreenAfterLayout()
	{
		SizeChangedEventHandler sizeHandler = (s, e) => CenterOnScreen();
		this.SizeChanged += sizeHandler;

		EventHandler renderedHandler = null;
		this.ContentRendered += renderedHandler = (s, e) =>
		{
			this.SizeChanged -= sizeHandler;
			this.ContentRendered -= renderedHandler;
		};
	}

	// IApplyTheme

	public virtual void ApplyTheme(bool init)
	{
		SetBasicThemeProps();
		// The title bar is updated only on a later theme change, after load.
		if (!init && IsLoaded) DwmApi.ApplyThemeToTitleBar(this);
	}

	void ApplyDarkBorderColor()
	{
		if (!OperatingSystem.IsWindows() || HandleThreadsafe == IntPtr.Zero) return;

		// Only dark DialogWindow instances get the border colour.
		if (this is DialogWindow && ThemerX.IsDark)
		{
			DwmApi.SetBorderColor(HandleThreadsafe, ThemerX.ContainerBorderMidLowBrush.Color); // match window framing for dark dialog windows with colored title bars
		}
	}

	void SetBasicThemeProps()
	{
		// Rebinding here also resets Background to the no-mica brush, which the MicaEnabled setter
		// compares against.
		this.BindToTheme(BackgroundProperty, nameof(ThemerX.DialogBrushNoMica));
		this.BindToTheme(ForegroundProperty, nameof(ThemerX.WindowTextBrush));
		this.BindToTheme(FontFamilyProperty, nameof(ThemerX.DefaultFontFamily));
		this.BindToTheme(FontSizeProperty, nameof(ThemerX.DefaultFontSize));
	}

	protected override void OnDeactivated(EventArgs e)
	{
		base.OnDeactivated(e);
		if (GlobalConstants.IsXPF)
		{
			// Collects the popups hosted in every HwndSource and closes those whose templated
			// parent is a ComboBox.
			var popups = PresentationSource.CurrentSources
				.OfType<HwndSource>()
				.Select(h => h.RootVisual)
				.OfType<FrameworkElement>()
				.Select(f => f.Parent as Popup)
				.Where(f => f is not null).ToArray();

			foreach (var popup in popups) if (popup.TemplatedParent is ComboBox) popup.IsOpen = false;
		}
		else
		{
			// With a Windows key down and Keyboard.Modifiers equal to Shift, this window
			// reactivates itself if the foreground window is the application's main WindowEx.
			if ((Keyboard.GetKeyStates(Key.LWin) & KeyStates.Down) == KeyStates.Down || (Keyboard.GetKeyStates(Key.RWin) & KeyStates.Down) == KeyStates.Down)
			{
				if (Keyboard.Modifiers == ModifierKeys.Shift)
				{
					var foreground = Native.GetForegroundWindow();
					var mainHandle = (Application.Current.MainWindow as WindowEx)?.HandleThreadsafe;
					if (foreground == mainHandle) Activate();
				}
			}
		}
	}
	
	public bool IsClosed { get; private set; }
	
	protected override void OnClosed(EventArgs e)
	{
		// Set before base.OnClosed, so delayed continuations that check IsClosed stop.
		IsClosed = true;
		base.OnClosed(e);
	}
	
	/// <summary>
	/// Every message is passed to WindowsTrackPadHandler, which may set handled. The return value
	/// is always zero.
	/// </summary>
	protected virtual nint WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
	{
		WindowsTrackPadHandler.HandleWndProc(this, hwnd, msg, wParam, lParam, ref handled);
		return IntPtr.Zero;
	}

	protected override void OnPreviewKeyDown(KeyEventArgs e)
	{
		if (!e.Key.IsModifier())
		{
			// These aren't interceptable with a CommandBinding
			if (GlobalConstants.IsMac && e.Source is TextBox tb)
			{
				if (e.RealKey() == Key.Back && XPConfig.GetModifiers() == ModifierKeys.Alt)
				{
					e.Handled = true;
					EditingCommands.DeletePreviousWord.Execute(null, tb);
				}
				else if (e.RealKey() == Key.Back && XPConfig.GetModifiers() == ModifierKeys.Windows)
				{
					e.Handled = true;
					EditingCommands.SelectToLineStart.Execute(null, tb);
				}
			}
		}

		// The history shifts for modifier keys as well, so they also take a slot.
		PreviousPreviousKeyboardAction = PreviousKeyboardAction;
		PreviousKeyboardAction = CurrentKeyboardAction;
		CurrentKeyboardAction = new(e.Key, true, DateTime.UtcNow);

		RegisterUIActivity();

		base.OnPreviewKeyDown(e);
	}

	protected override void OnPreviewKeyUp(KeyEventArgs e)
	{
		PreviousPreviousKeyboardAction = PreviousKeyboardAction;
		PreviousKeyboardAction = CurrentKeyboardAction;
		CurrentKeyboardAction = new(e.Key, false, DateTime.UtcNow);

		base.OnPreviewKeyUp(e);
	}

	protected override void OnPreviewTextInput(TextCompositionEventArgs e)
	{
		RegisterUIActivity();
		base.OnPreviewTextInput(e);
	}

	protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
	{
		RegisterUIActivity(mouseDown: true);
		base.OnPreviewMouseDown(e);
	}

	/// <summary>
	/// The base version restarts the stopwatch whatever the value of mouseDown.
	/// </summary>
	internal virtual void RegisterUIActivity(bool mouseDown = false)
	{
		LastUIActivity.Restart();
	}

	protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
	{
		// When UI automation is turned off in UserOptions, this returns an EmptyAutomationPeer
		// instead of the base window peer.
		if (!UserOptions.Instance.EnableUIAutomation) return new EmptyAutomationPeer(this);

		return base.OnCreateAutomationPeer();
	}
}
