using LINQPad;
using Microsoft.Win32;
using System;
using System.Drawing;
using System.Windows.Forms;
using Brush = System.Drawing.Brush;
using SolidBrush = System.Drawing.SolidBrush;
using Color = System.Drawing.Color;

namespace LINQPad.UI
{
	/// <summary>
	/// Central source of colours and brushes for Windows Forms, chosen per call from the dark-theme
	/// state. Most members are properties, so they follow theme changes without a restart.
	/// </summary>
	static class Themer
	{
		public static bool? ForceDarkPreview;

		/// <summary>
		/// A non-null ForceDarkPreview overrides the user option, so a preview can show either
		/// theme without changing saved settings.
		/// </summary>
		public static bool IsForcedDark => ForceDarkPreview ?? LocalUserOptions.Instance.UseDarkTheme;
		/// <summary>
		/// Determines if the user has a non-standard theme selected
		/// </summary>
		public static bool IsForced => IsForcedDark;
		/// <summary> Determines if this visual style is clearly dark </summary>
		public static bool IsDark => IsForcedDark || SystemColors.Window.GetBrightness() < 0.4f;
		public static Brush SelectedTabBrush => IsDark ? SelectedTabBrushDarkMode : SelectedTabBrushLightMode;
		public static Color Highlight => IsDark ? Color.FromArgb(30, 150, 235) : SystemColors.Highlight;
		public static Color HighlightText => IsDark ? Color.White : SystemColors.HighlightText;
		public static Color MutedHighlight = Color.FromArgb(50, 110, 160);

		public static Color Window => IsForcedDark ? Color.FromArgb(30, 30, 30) : SystemColors.Window;
		public static Color WindowText => IsForcedDark ? Color.FromArgb(220, 220, 220) : SystemColors.WindowText;

		/// <summary>
		/// Under high contrast, pure black is used instead of the grey so contrast stays at its
		/// maximum.
		/// </summary>
		static Color ControlDarkMode => SystemInformation.HighContrast ? Color.Black : Color.FromArgb(80, 80, 80);
		public static Color GridHeader => IsDark ? ControlDarkMode : Color.FromArgb(208, 208, 208);
		public static Color GridHeaderText => IsDark ? Color.White : Color.Black;
		public static Color Control => IsForcedDark ? ControlDarkMode : SystemColors.Control;
		public static Color ControlText => IsForcedDark ? Color.White : SystemColors.ControlText;
		public static Color ControlLight => IsForcedDark ? Color.FromArgb(145, 145, 145) : SystemColors.ControlLight;
		public static Color BlueText => IsDark ? (SystemInformation.HighContrast ? Color.FromArgb(200, 200, 255) : Color.FromArgb(115, 170, 235)) : Color.FromArgb(0, 102, 204);
		public static Color BlueTextTab => IsDark ? BlueText : Color.FromArgb(0, 90, 185);
		public static Color HardBlueText => IsDark ? (SystemInformation.HighContrast ? Color.FromArgb(200, 200, 255) : Color.FromArgb(115, 170, 235)) : Color.Blue;
		public static Color RedText => IsDark ? Color.FromArgb(230, 120, 120) : Color.FromArgb(200, 40, 40);
		public static Color GreenText => IsDark ? (SystemInformation.HighContrast ? Color.FromArgb(200, 255, 200) : Color.FromArgb(90, 200, 100)) : Color.Green;
		public static Color CyanText => IsDark ? Color.FromArgb(110, 235, 220) : Color.FromArgb(0, 120, 120);
		public static Color GrayText => IsDark ? Color.FromArgb(190, 190, 190) : Color.Gray;
		public static Color BlueGrayText => IsDark ? Color.FromArgb(170, 180, 220) : Color.FromArgb(60, 80, 150);
		public static Color PurpleText => IsDark ? (SystemInformation.HighContrast ? Color.FromArgb(235, 200, 255) : Color.FromArgb(210, 150, 225)) : Color.Purple;
		public static Color BorderArea => IsDark ? Color.FromArgb(120, 120, 120) : SystemColors.ControlLight;
		public static Color Pink => IsDark ? Color.FromArgb(100, 0, 0) : Color.FromArgb(255, 192, 203);
		public static Color ErrorPanelBackColor => IsForcedDark ? Color.FromArgb(120, 30, 30) : SystemColors.Info;
		public static Color ErrorPanelText => IsForcedDark ? Color.White : SystemColors.InfoText;
		public static Color ErrorPanelHighlight => IsForcedDark ? Color.FromArgb(200, 0, 0) : Color.Yellow;

		static Color SelectedTabDarkMode = Color.FromArgb(40, 120, 190);
		public static Color SelectedTab => IsDark ? SelectedTabDarkMode : SelectedTabLightMode;

		static Brush SelectedTabBrushDarkMode = new SolidBrush(SelectedTabDarkMode);
		static Color SelectedTabLightMode = Color.FromArgb(249, 249, 249);
		static Brush SelectedTabBrushLightMode = new SolidBrush(SelectedTabLightMode);

		static Brush TabBackgroundBrushDarkMode => new SolidBrush(ControlDarkMode);
		static Color TabHotDarkMode = Color.FromArgb(100, 150, 220);
		public static Brush TabHotBrushDarkMode = new SolidBrush(TabHotDarkMode);
		public static Color Tab => IsForcedDark ? ControlDarkMode : SystemColors.Control;
		public static Brush TabBrush => IsForcedDark ? TabBackgroundBrushDarkMode : SystemBrushes.Control;
		public static Color TabText => IsForcedDark ? Color.White : SystemColors.WindowText;
		/// <summary>
		/// The alpha channel makes the hover colour a tint over the tab background. In light mode
		/// only 25 of 255 parts of the highlight show through.
		/// </summary>
		public static Color TabHot => IsForcedDark ? Color.FromArgb(180, 45, 88, 155) : Color.FromArgb(25, Highlight);
		public static Color TabBorder => IsDark ? SelectedTabDarkMode : Color.FromArgb(172, 172, 172);

		public static Color QueryControlLoadingColorDarkMode = Color.FromArgb(50, 50, 50);

		/// <summary>
		/// The light unselected tab is the system control colour darkened by 7/8/10 per channel,
		/// floored at 0. For example, (240,240,240) becomes (233,232,230).
		/// </summary>
		static Brush UnselectedTabBackgroundBrushLightMode = new SolidBrush(Color.FromArgb(Math.Max(0, SystemColors.Control.R - 7), Math.Max(0, SystemColors.Control.G - 8), Math.Max(0, SystemColors.Control.B - 10)));
		public static Brush UnselectedTabBackgroundBrush => IsForcedDark ? TabBackgroundBrushDarkMode : UnselectedTabBackgroundBrushLightMode;
		public static Color MenuTopLevelBackgroundDarkMode = Color.FromArgb(80, 80, 80);
		public static Brush MenuTopLevelBackgroundBrushDarkMode = new SolidBrush(MenuTopLevelBackgroundDarkMode);
		public static Brush MenuTopLevelBackgroundBrush => IsDark ? MenuTopLevelBackgroundBrushDarkMode : SystemBrushes.MenuBar;
		public static Color MenuBackgroundLight = Color.FromArgb(249, 249, 249);
		public static Brush MenuBackgroundLightBrush = new SolidBrush(MenuBackgroundLight);
		public static Color MenuBackgroundDarkMode = SystemInformation.HighContrast ? Color.Black : Color.FromArgb(50, 50, 50);
		public static Brush MenuBackgroundBrushDarkMode = new SolidBrush(MenuBackgroundDarkMode);
		public static Color MenuBackground => IsDark ? MenuBackgroundDarkMode : MenuBackgroundLight;
		public static Brush MenuBackgroundBrush => IsDark ? MenuBackgroundBrushDarkMode : MenuBackgroundLightBrush;
		public static Color MenuForeground => IsDark ? Color.FromArgb(235, 235, 235) : Color.Black;
		/// <summary>
		/// One brush is created lazily for each theme and kept afterwards, so switching themes
		/// picks the other cached brush rather than reusing one of the wrong colour.
		/// </summary>
		public static Brush MenuForegroundBrush {
			get
			{
				if (!IsDark)
					return _menuForegroundBrushDarkModeBrush ?? (_menuForegroundBrushDarkModeBrush = new SolidBrush(MenuForeground));
				return _menuForegroundBrushDarkModeBrushDarkMode ?? (_menuForegroundBrushDarkModeBrushDarkMode = new SolidBrush(MenuForeground));
			}
		}

		public static Color SelectedMenuItemBackground => ThemerX.IsDark ? SelectedTabDarkMode : Color.FromArgb(194, 219, 239);

		/// <summary>
		/// Cached the same way as MenuForegroundBrush: one lazily created brush per theme.
		/// </summary>
		public static Brush SelectedMenuItemBackgroundBrush
		{
			get
			{
				if (!IsDark) return _selectedMenuItemBackgroundBrush ?? (_selectedMenuItemBackgroundBrush = new SolidBrush(SelectedMenuItemBackground));
				return _selectedMenuItemBackgroundBrushDarkTheme ?? (_selectedMenuItemBackgroundBrushDarkTheme = new SolidBrush(SelectedMenuItemBackground));
			}
		}

		static Brush _menuForegroundBrushDarkModeBrush;
		static Brush _menuForegroundBrushDarkModeBrushDarkMode;
		static Brush _selectedMenuItemBackgroundBrush, _selectedMenuItemBackgroundBrushDarkTheme;
		public static Color MenuBorderDark = Color.FromArgb(80, 80, 80);
		public static Brush MenuBorderDarkBrush = new SolidBrush(MenuBorderDark);

		public static Color ToolTip => IsDark ? Color.FromArgb(70, 70, 70) : SystemColors.Info;
		public static Color ToolTipText => IsDark ? Color.White : SystemColors.InfoText;

		/// <summary>
		/// With force false, work is done only when the page's state disagrees with the theme. A
		/// value equal to IsForced is the wrong state, so it gets flipped.
		/// </summary>
		public static void ApplyTheme(this TabPage page, bool force)
		{
			if (force || page.UseVisualStyleBackColor == IsForced)
				page.UseVisualStyleBackColor = !IsForced;

			page.ApplyBackColor(IsForced ? Control : Color.Transparent, force);
		}

		public static void ApplyTheme(this TabControl tc)
		{
			// Tabs are owner-drawn when a theme is forced, or on Windows 11 and later unless flat
			// tabs are chosen. Otherwise the system draws them.
			var m = IsForced || !(!Settings.IsWin11Plus || UserOptions.Instance.FlatTabs) ? TabDrawMode.OwnerDrawFixed : TabDrawMode.Normal;
			// Assigning DrawMode rebuilds the tab handle, so it is only set when it changes.
			if (tc.DrawMode != m)
				tc.DrawMode = m;

			foreach (TabPage page in tc.TabPages)
				page.ApplyTheme(false);
		}

		/// <summary>
		/// Applies one colour to every control given; an empty list does nothing.
		/// </summary>
		public static void ApplyBackColor(Color color, params Control[] controls)
		{
			foreach (var c in controls)
				c.ApplyBackColor(color);
		}

		public static void ApplyForeColor(Color color, params Control[] controls)
		{
			foreach (var c in controls)
				c.ApplyForeColor(color);
		}

		/// <summary>
		/// All back colours are applied before any fore colour.
		/// </summary>
		public static void ApplyColor(Color backColor, Color foreColor, params Control[] controls)
		{
			foreach (var c in controls)
				c.ApplyBackColor(backColor);
			foreach (var c in controls)
				c.ApplyForeColor(foreColor);
		}

		/// <summary>
		/// Comparing first avoids raising change events and repainting when the colour is already
		/// right. Pass force to assign regardless.
		/// </summary>
		public static void ApplyBackColor(this Control control, Color color, bool force = false)
		{
			if (force || control.BackColor != color)
				control.BackColor = color;
		}

		public static void ApplyForeColor(this Control control, Color color, bool force = false)
		{
			if (force || control.ForeColor != color)
				control.ForeColor = color;
		}

		public static void ApplyColor(this Control control, Color backColor, Color foreColor, bool force = false)
		{
			control.ApplyBackColor(backColor, force);
			control.ApplyForeColor(foreColor, force);
		}

		public static void ApplyControlColor(this Control control, bool force = false) => control.ApplyColor(Control, ControlText, force);
		public static void ApplyWindowColor(this Control control, bool force = false) => control.ApplyColor(Window, WindowText, force);

		/// <summary>
		/// Windows stores 0 in AppsUseLightTheme when apps use the dark theme. A missing key, or a
		/// value that is not an int, counts as light.
		/// </summary>
		static bool IsWindowsDarkThemeSelected()
		{
			const string
			  kRegValueName = "AppsUseLightTheme",
			  kRegSubkey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

			using (var key = Registry.CurrentUser.OpenSubKey(kRegSubkey))
			{
				var value = key?.GetValue(kRegValueName);
				if (value is null || !(value is int))
					return false; // Key didn't exist

				int intValue = (int)value;
				return intValue == 0;
			}
		}
	}

#if OLDER_THEMERX_SHIM
	// An older ThemerX (a shim over the colours above) and UIExtensions: ThemerX.cs and WinFormsExtensions.cs hold
	// the copies that are built.
	/// <summary>
	/// WPF counterparts of the Themer colours, converted on every access so they follow the current
	/// theme.
	/// </summary>
	static class ThemerX
	{
		public static bool IsForcedDark => Themer.IsForcedDark;
		public static bool IsForced => Themer.IsForced;
		public static bool IsDark => Themer.IsDark;
		public static System.Windows.Media.Color Window => Themer.Window.WpfColor();
		public static System.Windows.Media.Color WindowText => Themer.WindowText.WpfColor();
		public static System.Windows.Media.Brush WindowTextBrush => WindowText.ToBrush();
		public static System.Windows.Media.Color Control => Themer.Control.WpfColor();
		public static System.Windows.Media.Color ControlText => Themer.ControlText.WpfColor();
		public static System.Windows.Media.Color ControlLight => Themer.ControlLight.WpfColor();
		public static System.Windows.Media.Color BlueText => Themer.BlueText.WpfColor();
		public static System.Windows.Media.Color RedText => Themer.RedText.WpfColor();
		public static System.Windows.Media.Color GreenText => Themer.GreenText.WpfColor();
		public static System.Windows.Media.Color CyanText => Themer.CyanText.WpfColor();
		public static System.Windows.Media.Color GrayText => Themer.GrayText.WpfColor();
		public static System.Windows.Media.Color BlueGrayText => Themer.BlueGrayText.WpfColor();
		public static System.Windows.Media.Color PurpleText => Themer.PurpleText.WpfColor();
		public static System.Windows.Media.Color BorderArea => Themer.BorderArea.WpfColor();
		public static System.Windows.Media.Color Highlight => Themer.Highlight.WpfColor();
		public static System.Windows.Media.Brush HighlightBrush => Highlight.ToBrush();
		public static System.Windows.Media.Color Pink => Themer.Pink.WpfColor();
		public static System.Windows.Media.Brush PinkBrush => Pink.ToBrush();
		public static System.Windows.Media.Color HighlightText => Themer.HighlightText.WpfColor();
		public static System.Windows.Media.Color MutedHighlight => Themer.MutedHighlight.WpfColor();

		/// <summary>
		/// Light non-flat tabs use a vertical gradient from 0xf1 grey at the top to 0xe6 grey at
		/// the bottom.
		/// </summary>
		const int tabLightFrom = 0xf1, tabLightTo = 0xe6;

		public static System.Windows.Media.Brush TabBrush => IsDark || UserOptions.Instance.FlatTabs ? (System.Windows.Media.Brush)Themer.Tab.WpfBrush() : new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Color.FromRgb(tabLightFrom, tabLightFrom, tabLightFrom), System.Windows.Media.Color.FromRgb(tabLightTo, tabLightTo, tabLightTo), new System.Windows.Point(0, 0), new System.Windows.Point(0, 1));
		public static System.Windows.Media.Color SelectedTab => Themer.SelectedTab.WpfColor();
		public static System.Windows.Media.Color TabText => Themer.TabText.WpfColor();
		public static System.Windows.Media.Color TabTextModified => IsDark ? System.Windows.Media.Colors.Yellow : Themer.BlueTextTab.WpfColor();
		public static System.Windows.Media.Color TabTextRunning => IsDark ? TabText : RedText;
		public static System.Windows.Media.Color TabBorder => Themer.TabBorder.WpfColor();
		public static System.Windows.Media.Color TabHot => Themer.TabHot.WpfColor();

		public static System.Windows.Media.Color DisabledTool => IsDark ? System.Windows.Media.Color.FromRgb(150, 150, 150) : System.Windows.Media.Color.FromRgb(200, 200, 200);
	}

	static class UIExtensions
	{
		public static void RemoveAt(this TabControl.TabPageCollection tabPages, int index)
		{
			throw new Exception("The instance method is broken - do not use it");
		}

		/// <summary>
		/// Bounds is in parent coordinates, so the mouse position is converted to the parent's
		/// client space. A control with no parent is never under the mouse.
		/// </summary>
		public static bool IsUnderMouse(this Control c) => c.Parent != null && c.Bounds.Contains(c.Parent.PointToClient(Control.MousePosition));

		public static void SetEnabled(this Control c, bool value)
		{
			if (c.Enabled != value)
				c.Enabled = value;
		}

		/// <summary>
		/// Visible reads false while any parent is hidden, so the comparison cannot be trusted in
		/// that case and the value is always assigned.
		/// </summary>
		public static void SetVisible(this Control c, bool value)
		{
			if (c.Parent?.Visible != true || c.Visible != value)
				c.Visible = value;
		}

		/// <summary>
		/// Runs the action directly on the UI thread, or queues it otherwise. A null action or a
		/// disposed control returns an already completed task, so callers always get a non-null
		/// result.
		/// </summary>
		public static IAsyncResult BeginInvokeEx(this Control c, Action a)
		{
			if (a == null)
				return System.Threading.Tasks.Task.CompletedTask;

			if (c.IsDisposed)
			{
				Log.BreakIfDev();
				return System.Threading.Tasks.Task.CompletedTask;
			}

			if (c.InvokeRequired)
			{
				// The control may be disposed, or its handle not yet created, by the time the
				// queued call runs, so this is checked again just before running it.
				return c.BeginInvoke(new Action(() =>
				{
					if (!c.IsDisposed && c.IsHandleCreated)
						a();
				}));
			}

			a();
			return System.Threading.Tasks.Task.CompletedTask;
		}

		/// <summary>
		/// The cast to Delegate selects Control.Invoke(Delegate) rather than this extension, which
		/// would otherwise call itself.
		/// </summary>
		public static void Invoke(this Control c, Action a)
		{
			if (c.InvokeRequired)
				c.Invoke((Delegate)a);
			else
				a();
		}

		public static TResult Invoke<TResult>(this Control c, Func<TResult> func)
		{
			// The cast to Delegate again selects Control.Invoke(Delegate); the boxed result is
			// cast back to TResult.
			if (c.InvokeRequired)
				return (TResult)c.Invoke((Delegate)func);

			return func();
		}

		public static int GetBrowserScrollTop(this WebBrowser browser)
		{
			// Returns 0 when there is no loaded document or body yet.
			if (browser.IsDisposed || browser.Document == null || browser.Document.Body == null) return 0;

			object document = browser.Document.DomDocument;
			// The DOM is a COM object, so its properties are read by late-bound reflection.
			var documentElement = document.GetType().InvokeMember("documentElement", System.Reflection.BindingFlags.GetProperty, null, document, null);
			return (int)documentElement.GetType().InvokeMember("scrollTop", System.Reflection.BindingFlags.GetProperty, null, documentElement, null);
		}

		/// <summary>
		/// Positive units scroll forward (down or right); negative units scroll back.
		/// </summary>
		public static void ScrollBrowser(this WebBrowser browser, ScrollAmount amount, decimal units)
		{
			if (browser.IsDisposed || browser.Document == null || browser.Document.Body == null) return;

			string direction = amount == ScrollAmount.Horizontal ? "scrollLeft" : "scrollTop";
			var rect = browser.Document.Body.ScrollRectangle;

			object document = browser.Document.DomDocument;
			var documentElement = document.GetType().InvokeMember("documentElement", System.Reflection.BindingFlags.GetProperty, null, document, null);
			int pos;

			bool forward = units > 0;

			// A page request jumps straight to the end or start of the body rather than moving by
			// a page.
			if (amount == ScrollAmount.Page && forward)
				pos = rect.Height;
			else if (amount == ScrollAmount.Page)
				pos = 0;
			else
			{
				// Step sizes: horizontal is 1/8 of the browser width; a line is three font
				// heights; otherwise it is the visible height minus two lines of overlap. For
				// example, with a 15 px font, 2 line units move 90 px.
				int funitsInSize =
					amount == ScrollAmount.Horizontal ? browser.Width / 8 :
					amount == ScrollAmount.Line ? browser.Font.Height * 3 :
					browser.Height - browser.Font.Height * 2;

				pos = (int)documentElement.GetType().InvokeMember(direction, System.Reflection.BindingFlags.GetProperty, null, documentElement, null);
				// Fractional units are allowed; the product is truncated to whole pixels.
				pos += (int)(funitsInSize * units);

				// The position is clamped to the body's scroll extent for the direction being
				// scrolled.
				if (pos < 0)
					pos = 0;
				else if (amount != ScrollAmount.Horizontal && pos > rect.Height)
					pos = rect.Height;
				else if (amount == ScrollAmount.Horizontal && pos > rect.Width)
					pos = rect.Width;
			}

			documentElement.GetType().InvokeMember(direction, System.Reflection.BindingFlags.SetProperty, null, documentElement, new object[] { pos });
		}

		/// <summary>
		/// Clamps the distance so that both panels keep their minimum sizes. For example, with a
		/// width of 500 and Panel2MinSize 25, the distance is capped at 475.
		/// </summary>
		public static void SetSplitterDistanceSafe(this SplitContainer splitContainer, int value)
		{
			if (value < splitContainer.Panel1MinSize)
				value = splitContainer.Panel1MinSize;

			var containerSize = (splitContainer.Orientation == Orientation.Vertical ? splitContainer.ClientSize.Width : splitContainer.ClientSize.Height);
			containerSize -= splitContainer.Panel2MinSize;

			if (value > containerSize)
				value = containerSize;

			// If the container is too small to satisfy both minimums, nothing is assigned rather
			// than setting an out-of-range distance.
			if (value < splitContainer.Panel1MinSize)
				return;

			splitContainer.SplitterDistance = value;
		}
	}
#endif
}
