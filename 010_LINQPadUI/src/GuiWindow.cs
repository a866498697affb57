/*
 * Holds the base window class for the app's windows and the single info panel that the main form
 * shows. GuiWindow's key handler checks commands whose gestures are duplicated and swallows
 * Ctrl+Shift+Up/Down. It also handles Ctrl+Alt+Shift shortcuts: HTML views on a dev machine, and
 * F1–F12 handed to a user Automator.linq query. On macOS, full-screen state goes through the
 * Avalonia window behind the WPF window. InfoPanel is a singleton: Show fills its message and
 * optional "Don't show again" action, and then sets the main form's visibility flag.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Controls;
using QuaneniaSoftware.Windows.Controls;
using System.Windows.Input;
using System.IO;
using AvaloniaUI.Xpf.WpfAbstractions;

namespace LINQPad.UI
{
	internal class GuiWindow : WindowEx
	{
		public GuiWindow(bool noAutoChrome = false) : base(noAutoChrome)
		{
		    // Windows of this type may be placed partly off-screen.
		    ConstrainBoundsToScreen = false;
		}

		/// <summary>
		/// Every path ends in base.OnKeyDown, even when the key was handled here.
		/// </summary>
		protected override void OnKeyDown(KeyEventArgs e)
		{
			var mod = KeyboardManager.Modifiers;
		    var key = e.RealKey();

		    if (key.IsPotentialHotKey(mod) && !e.Handled)
		    {
		        // The first duplicate-gesture command that matches the key and can execute wins,
		        // and the search stops there.
		        foreach (var c in AllCommands.DuplicateGestureCommands)
		        {
		            if (c.InputGestures.Matches(e, this) && c.CanExecute(null, null))
		            {
		                c.Execute(null, null);
		                e.Handled = true;
		                break;
		            }
		        }

		        // The above doesn't handle the line-movement keys

		        if (!e.Handled && key is Key.Up or Key.Down && mod == (ModifierKeys.Control | ModifierKeys.Shift))
		        {
		            // Ctrl+Shift+Up/Down is marked handled so that it goes no further.
		            e.Handled = true;
		            // Ignore
		        }
		    }

		    // The Ctrl+Alt+Shift checks work on e.Key, while the hotkey checks above use
		    // RealKey().
		    if (!key.IsModifier() && mod == (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Shift))
		    {
		        if (LogCore.DevMachine)
		        {
		            if (e.Key == Key.H)
		            {
		                e.Handled = true;
		                MainForm.Instance.CurrentQueryControl.ShowRawHtml();
		            }
		            else if (e.Key == Key.B)
		            {
		                e.Handled = true;
		                MainForm.Instance.CurrentQueryControl.ShowBrowserHtml();
		            }
		        }

		        // With no default query folder, Path.Combine("", "Automator.linq") gives the bare
		        // relative name "Automator.linq", which is then checked against the current
		        // directory.
		        if (e.Key is >= Key.F1 and <= Key.F12 &&
		            File.Exists(Path.Combine(QueryFolder.GetDefaultQueryFolder() ?? "", "Automator.linq")))
		        {
		            e.Handled = true;

		            // The script gets the key as a WinForms key value and the current query's
		            // path; an empty FilePath is replaced by SamplePath, or "" if that is null.
		            var winKey = key.ToWinFormsKeys(true);
		            var currentQuery = MainForm.Instance?.CurrentQueryControl?.Query?.FilePath;
		            if (currentQuery == "")
		                currentQuery = MainForm.Instance?.CurrentQueryControl?.Query?.SamplePath ?? "";

		            // A failing script is logged and shown as an error box; the key stays handled.
		            try
		            {
		                Util.Run("Automator.linq", QueryResultFormat.Text, [winKey, currentQuery]);
		            }
		            catch (Exception ex)
		            {
		                Log.Write(ex);
		                MBox.ShowError("Error running Automator.linq: " + ex.GetBaseException().Message);
		            }
		        }
		    }

			base.OnKeyDown(e);
		}
		
		protected virtual void OnInFullScreenModeChanged()
		{
		}
		
		/// <summary>
		/// Outside macOS, or when no Avalonia window exists, the getter returns false and the
		/// setter does nothing.
		/// </summary>
		public bool InFullScreenMode
		{
			get
			{
				if (GlobalConstants.IsMac && XpfWpfAbstraction.GetAvaloniaWindowForWindow(this) is { } xpfWindow)
					return xpfWindow.WindowState == Avalonia.Controls.WindowState.FullScreen;
				
				return false;
			}
			set
			{
				if (GlobalConstants.IsMac && XpfWpfAbstraction.GetAvaloniaWindowForWindow(this) is { } xpfWindow)
				{
					var oldState = xpfWindow.WindowState;
					// Setting false always asks for Normal, so a Maximized window also becomes
					// Normal and the change hook fires.
					xpfWindow.WindowState = value ? Avalonia.Controls.WindowState.FullScreen : Avalonia.Controls.WindowState.Normal;
					
					// The hook runs only when the state actually changed, so setting the current
					// value again does not fire it.
					if (oldState != xpfWindow.WindowState)
						OnInFullScreenModeChanged();
				}
			}
		}

		protected override void OnActivated(EventArgs e)
		{
			base.OnActivated(e);

			RestoreOwnedWindows();
		}

		void RestoreOwnedWindows()
		{
			// Only minimized owned DialogWindows are restored; other owned windows keep their
			// state.
			foreach (var w in OwnedWindows.OfType<DialogWindow>())
			{
				if (w.WindowState == WindowState.Minimized)
				    w.WindowState = WindowState.Normal;
			}
		}
	}

	internal class InfoPanel : StackPanel
	{
		public static readonly InfoPanel Instance = new();

		/// <summary>
		/// Replaced on each Show; null hides the checkbox.
		/// </summary>
		public System.Action? DontShowAgainAction;

		public static void Show(string msg, System.Action? dontShowAgainAction = null)
		{
			// Each call replaces the previous message, checkbox state and action on the one shared
			// instance.
			Instance.Message = msg.ToTextBlock(spaceLines: true, lineSpacingFactor: 1.3);

		    Instance.ShowDontShowAgainCheckBox = dontShowAgainAction != null;

		    Instance.DontShowAgainAction = dontShowAgainAction;
		    MainForm.Instance.IsInfoPanelVisible = true;
		}

		Label lblMessage;

		public object? Message
		{
			get => lblMessage.Content;
			set => lblMessage.Content = value;
		}

		CheckBox _chk;

		private InfoPanel()
		{
			// Base spacing for the message margins and the footer text and checkbox.
			var padding = 12.0;

		    MaxWidth = 650;
		    
		    this.AddChildren(new object[]{
		    
		        new StackPanel { }
		            .SetMargin(bottom: padding + 4, left: padding + 4, right: padding + 4, top: padding)
		            .AddChildren(new object[]{
		                lblMessage = new Label {
		                    Padding = new Thickness() 
		                }.SetMargin(left: 1, top: 5)
		            }),

		        
		        new Border {
		            
		            Child = new StackPanel()
		                .AddChildren(
		                    
							new TextBlock { Text = "Click anywhere or press any key to close",
							HorizontalAlignment = HorizontalAlignment.Center,
							Padding = new Thickness(padding, 10, padding, 10), 
							FontSize = ThemerX.SmallFontSize,
		        }
							.BindToTheme(TextBlock.ForegroundProperty, "GrayTextBrush"),

							_chk = new CheckBox { Content = "Don't show again", Padding = new Thickness(),
								Margin = new Thickness(padding, 0, 8, 10), 
								HorizontalAlignment = HorizontalAlignment.Center,
							}
							
					),
				    
				    CornerRadius = new CornerRadius(0, 0, 7, 7),

		        }.BindToTheme(Border.BackgroundProperty, "ContainerLowerBrush"),
		    });
		    
		    // Runs the action on click, waits 300 ms so the tick shows, hides the panel, then
		    // unchecks the box so the next Show starts clear.
		    _chk.Click += async (s, e) =>
			{
				DontShowAgainAction?.Invoke();
				await Task.Delay(300);
				MainForm.Instance.IsInfoPanelVisible = false;
				_chk.IsChecked = false;
			};

		}

		public bool ShowDontShowAgainCheckBox
		{
			get => _chk.Visibility == Visibility.Visible;
			set => _chk.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
		}

		public bool IsMouseOverCheckBox
		{
			// False whenever the checkbox is collapsed, whatever the mouse position.
			get => _chk.IsVisible && _chk.IsMouseOver;
		}
	}
}
