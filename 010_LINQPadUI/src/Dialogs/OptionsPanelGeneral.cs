/*
 * Builds the "General" options page and links its controls to live previews and stored options.
 * The theme radio buttons, black-point Apply button, font-enlarge checkbox and zoom slider push
 * preview values into ThemerX and re-run ProcessThemeChange straight away. Each of these previews
 * also sets ThemeChanged. ReadControls fills the sliders and the update-deferral box from the
 * stored options, and WriteControls writes them back. The zoom slider's two mouse handlers and its
 * ValueChanged handler share the captured lastZoom and zoomSliderDown locals, so layout and window
 * resizing wait until a drag has ended.
 */
using System;
using QuaneniaSoftware.Windows.Controls.Editors;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace LINQPad.UI.Dialogs
{
	class OptionsPanelGeneral : OptionsPanel
	{
		/// <summary>
		/// Holds a count of days, from 0 to 10000, that is turned into the DisableUpdatesUntil
		/// date.
		/// </summary>
		Int32EditBoxWithReset udDeferUpdates;

		public event EventHandler? DarkThemeChanging;
		/// <summary>
		/// rbSystemTheme stays null on Mac because that button is never created there.
		/// </summary>
		RadioButton? rbSystemTheme, rbLightTheme, rbDarkTheme;
		Slider blackPointSlider, globalZoomSlider;
		Button btnBlackPointApply;

		public OptionsPanelGeneral(OptionsWindow window) : base("General")
		{
			// On Mac the System theme button and the Windows 11 Effects section are left out. The
			// Experimental section shows only on Mac or when LogCore.DevMachine is set.
			this.AddChildren(
				ControlFactory.ExternalHeading("Appearance"),
				ControlFactory.ContainerStack(
					ControlFactory.InternalHeading("Theme"),
					new StackPanel { Orientation = Orientation.Horizontal }.AddChildren(
						[
							IsMac ? null : rbSystemTheme = NewRadioButton("System", rb => rb.IsChecked = LocalUserOptions.UseSystemTheme, null, rb =>
							{
								// Raised before any ThemerX field changes, so handlers run while
								// the previous theme is still in effect.
								DarkThemeChanging?.Invoke(this, EventArgs.Empty);
								// Choosing System sets the system-theme override and clears the
								// dark preview, so neither light nor dark is forced.
								ThemerX.ForceSystemTheme = true;
								ThemerX.ForceDarkPreview = null;
								ThemerX.ProcessThemeChange(false);
								// Every preview path sets this flag, including the Mica checkbox
								// and the font and black-point previews.
								ThemeChanged = true;
							}).SetMargin(right: 10).SetDescription("Enable system theme"),
							rbLightTheme = NewRadioButton("Light", rb => rb.IsChecked = !LocalUserOptions.UseDarkTheme && !LocalUserOptions.UseSystemTheme, null, rb =>
							{
								DarkThemeChanging?.Invoke(this, EventArgs.Empty);
								// Light clears the system override and forces a non-dark preview.
								ThemerX.ForceSystemTheme = null;
								ThemerX.ForceDarkPreview = false;
								ThemerX.ProcessThemeChange(false);
								ThemeChanged = true;
							}).SetMargin(right: 10).SetDescription("Enable light theme"),
							rbDarkTheme = NewRadioButton("Dark", rb => rb.IsChecked = LocalUserOptions.UseDarkTheme && !LocalUserOptions.UseSystemTheme, null, rb =>
							{
								DarkThemeChanging?.Invoke(this, EventArgs.Empty);
								// Dark differs from Light only in forcing the dark preview to
								// true.
								ThemerX.ForceSystemTheme = null;
								ThemerX.ForceDarkPreview = true;
								ThemerX.ProcessThemeChange(false);
								ThemeChanged = true;
							}).SetDescription("Enable dark theme")
						]),
					
					ControlFactory.InternalHeading("Dark Theme Black Point").SetMargin(top: 6).SetDescription("Dark theme black point", "gamma brightness contrast"),
					new DockPanel().SetMargin(bottom: 5).AddChildren(
						(btnBlackPointApply = new Button { Content = "Apply" }).SetDock(Dock.Right).SetMargin(left: 8),
						blackPointSlider = new Slider
						{
							Maximum = 50,
							IsSnapToTickEnabled = true,
							TickFrequency = 5,
							TickPlacement = TickPlacement.BottomRight,
							AutoToolTipPlacement = AutoToolTipPlacement.TopLeft,
							AutoToolTipPrecision = 0
						})
				),

				ControlFactory.ContainerStack(
					ControlFactory.InternalHeading("Windows 11 Effects"),
					NewCheckBox("Enable Mica Background with Light Theme", true,
						chk => chk.IsChecked = !LocalUserOptions.DisableMica,
						chk => LocalUserOptions.DisableMica = !chk.IsChecked.GetValueOrDefault(),
						chk =>  { ((OptionsWindow)Window.GetWindow(this)).MicaEnabled = chk.IsChecked.GetValueOrDefault(); ThemeChanged = true; })
					.AutoDescription("Acrylic Glass Translucent")
				).SetVisible(!IsMac),

				ControlFactory.ContainerStack(
					ControlFactory.InternalHeading("Global Font Size").AutoDescription("zoom large enlarge big zoom system"),
					NewCheckBox("Enlarge All Fonts", false, chk => chk.IsChecked = LocalUserOptions.EnlargeAllFonts, chk => LocalUserOptions.EnlargeAllFonts = chk.IsChecked.GetValueOrDefault(),
						chk => { ThemerX.EnlargeFontsPreview = chk.IsChecked.GetValueOrDefault(); ThemerX.ProcessThemeChange(false); ThemeChanged = true; }),

					new DockPanel().SetMargin(top: 3, bottom: 2).AddChildren(
						"Custom Zoom".ToTextBlock(true).SetMargin(right: 6, bottom: 2).VerticallyCentered(),
						globalZoomSlider = new Slider
						{
							Minimum = 100,
							Maximum = 250,
							TickFrequency = 5,
							SmallChange = 5,
							IsSnapToTickEnabled = true,
							TickPlacement = TickPlacement.None,
							AutoToolTipPlacement = AutoToolTipPlacement.TopLeft,
							AutoToolTipPrecision = 0
						})
				),

				ControlFactory.ExternalHeading("Privacy"),
				ControlFactory.ContainerStack(
					NewCheckBox("Don't persist MRU lists", false, "NoMRUs", null, null)
						.AutoDescription())
				,

				ControlFactory.ExternalHeading("Automatic Updates").SetDescription("Defer automatic updates"),
				ControlFactory.ContainerStack(
					udDeferUpdates = NewInt32EditBox(0, 0, 10000, 1, "Defer automatic updates for", "days", null).SetMargin(left: 5, right: 5)
				),

				ControlFactory.ExternalHeading("Miscellaneous"),
				ControlFactory.ContainerStack(
					NewCheckBox("Prompt for new SQL passwords on expiry", true, chk => chk.IsChecked = UserOptionsLive.Instance.AllowSqlPasswordExpiryPrompts, chk => UserOptionsLive.Instance.AllowSqlPasswordExpiryPrompts = chk.IsChecked.GetValueOrDefault(), null)
						.AutoDescription(),
					!IsMac ? NewCheckBox("Don't show startup latency warning messages", false, "DontShowStartupLatencyMessage", null, null)
						.AutoDescription("load") : null
				),
				ControlFactory.ExternalHeading("Experimental").SetVisible(IsMac || LogCore.DevMachine),
				ControlFactory.ContainerStack(
					NewCheckBox("Disable editor line clipping", false, "DisableSyntaxEditorLineClipping", LocalUserOptions, null)
				).SetVisible(IsMac || LogCore.DevMachine)
			);

			// The black point is previewed only when Apply is clicked, not while the slider moves.
			btnBlackPointApply.Click += (s,  e) =>
			{
				ThemerX.BlackPointPreview = Convert.ToInt32(blackPointSlider.Value);
				ThemerX.ProcessThemeChange(false);
				ThemeChanged = true;
			};

			// Holds the zoom factor last applied to the window, so later changes can be turned
			// into a relative resize ratio.
			var lastZoom = ThemerX.GlobalZoom;
			var zoomSliderDown = false;

			// While the thumb is held down, ValueChanged still updates ThemerX.GlobalZoom but
			// skips the relayout and resize.
			globalZoomSlider.PreviewMouseLeftButtonDown += (sender, args) => zoomSliderDown = true;
			globalZoomSlider.PreviewMouseLeftButtonUp += (sender, args) =>
			{
				// Releasing the mouse applies the zoom once. If the value did not change, dif is 1
				// and the size stays the same.
				zoomSliderDown = false;
				(window.Content as FrameworkElement)?.With(p =>
				{
					p.LayoutTransform = ThemerX.GlobalZoomTransform;
					// The window is scaled by the ratio of new zoom to old. For example, going
					// from 1.0 to 1.25 makes the window 25% wider and taller.
					var dif = ThemerX.GlobalZoom / lastZoom;
					window.Width *= dif;
					window.Height *= dif;
					lastZoom = ThemerX.GlobalZoom;
				});
			};

			globalZoomSlider.ValueChanged += (sender, args) =>
			{
				// Turns the slider's percent into a factor, so 150 becomes 1.5.
				ThemerX.GlobalZoom =  globalZoomSlider.Value / 100;
				window.UpdateGlobalZoomTextSettings();

				// Changes made with the keyboard, or by clicking the track without holding, apply
				// the zoom at once.
				if(!zoomSliderDown)
					(window.Content as FrameworkElement)?.With(p =>
					{
						p.LayoutTransform = ThemerX.GlobalZoomTransform;
						var dif = ThemerX.GlobalZoom / lastZoom;
						window.Width *= dif;
						window.Height *= dif;
						lastZoom = ThemerX.GlobalZoom;
					});
			};

		}

		public override void ReadControls()
		{
			blackPointSlider.Value = LocalUserOptions.Instance.DarkThemeBlackPointActual;
			globalZoomSlider.Value = LocalUserOptions.Instance.GlobalZoomPercentActual;

			// Turns the stored date back into a day count. For example, a date three calendar days
			// ahead gives 3. A past or missing date gives 0, a later time today gives 0, and the
			// result is capped at the box maximum.
			udDeferUpdates.EditBox.Value = LocalUserOptionsLive.Instance.DisableUpdatesUntil is { } x && x > DateTime.Now ? Math.Max(0, Math.Min(udDeferUpdates.EditBox.Maximum, (x.Date - DateTime.Now.Date).Days)) : 0;

			base.ReadControls();
		}

		public override bool WriteControls()
		{
			// A null, zero or negative count clears the deferral. Otherwise the date is midnight
			// today plus N days, which ReadControls turns back into N.
			LocalUserOptionsLive.Instance.DisableUpdatesUntil = udDeferUpdates.EditBox.Value is not > 0 ? null : DateTime.Now.Date.AddDays(udDeferUpdates.EditBox.Value.Value);

			// rbLightTheme and rbDarkTheme exist on every platform. If neither is checked, the
			// system theme is chosen, including when no button is checked at all.
			if(rbLightTheme!.IsChecked.GetValueOrDefault())
			{
				LocalUserOptions.UseSystemTheme = LocalUserOptions.UseDarkTheme = false;
			}
			else if(rbDarkTheme!.IsChecked.GetValueOrDefault())
			{
				LocalUserOptions.UseSystemTheme = false;
				LocalUserOptions.UseDarkTheme = true;
			}
			else
			{
				// UseDarkTheme is left unchanged when the system theme is chosen.
				LocalUserOptions.UseSystemTheme = true;
			}

			// The slider snaps to multiples of 5 from 0 to 50. A value of 25 is stored as null,
			// and any other value is stored as its integer.
			if(Convert.ToInt32(blackPointSlider.Value) == 25)
				LocalUserOptions.Instance.DarkThemeBlackPoint = null;
			else
				LocalUserOptions.Instance.DarkThemeBlackPoint = Convert.ToInt32(blackPointSlider.Value);

			// don't bother setting this if it's close to 100
			if(globalZoomSlider.Value < 100 * (1 + .04))
				LocalUserOptions.Instance.GlobalZoomPercent = null;
			else
				LocalUserOptions.Instance.GlobalZoomPercent = Convert.ToInt32(globalZoomSlider.Value);

			return base.WriteControls();
		}
	}
}
