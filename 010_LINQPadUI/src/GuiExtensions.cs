/*
 * Helpers that WPF windows and dialogs share. EnableGlobalCommands lets a secondary window pass
 * non-editor hotkeys to the main window: it finds the command, closes itself, and
 * ExecuteInMainWindow runs the command there on a later dispatcher turn. The other members are
 * small conveniences: a save dialog that returns a path, a check for any gesture, an
 * attention-drawing opacity animation, and an extension property that reads the macOS modifier-key
 * mode with a default.
 */
using System;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Input;
using QuaneniaSoftware.Windows;
using System.Windows.Threading;

// ReSharper disable once CheckNamespace

namespace LINQPad.UI
{
	internal static class GuiExtensions
	{
		/// <summary>
		/// Returns the chosen path only when ShowDialog returns true; a cancelled or dismissed
		/// dialog gives null.
		/// </summary>
		public static string? ShowDialogEx(this SaveFileDialog d, Window owner)
		{
		    if (d.ShowDialog(owner) == true)
		        return d.FileName;
		    return null;
		}

		public static T EnableGlobalCommands<T>(this T window) where T : Window
		{
			window.KeyDown += (s, e) =>
		    {
		        var mods = KeyboardManager.Modifiers;
		        var key = e.RealKey();
		        // Keys pressed with the accelerator modifiers, and cursor-movement keys, stay with
		        // the window; only other potential hotkeys are looked up.
		        if (mods != XPConfig.AcceleratorModifiers &&
		            !key.IsCursorMover() &&
		            key.IsPotentialHotKey(mods))
		        {
		            var cmd = KeyboardManager.FindNonEditorCommand(e, MainForm.Instance);
		            if (cmd != null)
		            {
		                // ExecuteInMainWindow is async void and is not awaited, so Close runs
		                // first and the command runs after its yield.
		                ExecuteInMainWindow<T>(cmd);
		                window.Close();
		            }
		        }
		    };

		    return window;
		}

	    internal static async void ExecuteInMainWindow<T>(RoutedUICommand cmd) where T : Window
		{
			// Awaiting first lets the KeyDown handler, including window.Close(), finish before the
			// command runs.
			await DispatcherExtensions.YieldBackground();
		    MainForm.Instance?.CurrentQueryControl?.FocusQuery(false);
		    // With a null target, a routed command goes to the element that has keyboard focus,
		    // which is why the query editor is focused first.
		    cmd.Execute(null, null);
		}

		/// <summary>True when the command has at least one gesture.</summary>
		public static bool Any(this InputGestureCollection gestures) => gestures.Count > 0;

		/// <summary>Draws the eye to a control as it appears: its opacity pulses three times.</summary>
		public static void FlashControl(this UIElement element) =>
			element.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0.3, 1, TimeSpan.FromMilliseconds(300))
				{ RepeatBehavior = new System.Windows.Media.Animation.RepeatBehavior(3), BeginTime = TimeSpan.FromMilliseconds(200) });

		extension(LINQPad.LocalUserOptions options)
		{
			/// <summary>How modifier keys are read on macOS: the stored mode, with 0 (the default) read as CombinedSessionState.</summary>
			public AvaloniaUI.Xpf.WpfAbstractions.MacOSModifierKeyHandlingMode MacOSModifierKeyHandlingModeActual =>
				options.MacOSModifierKeyHandlingMode == 0 ? AvaloniaUI.Xpf.WpfAbstractions.MacOSModifierKeyHandlingMode.CombinedSessionState
					: (AvaloniaUI.Xpf.WpfAbstractions.MacOSModifierKeyHandlingMode)options.MacOSModifierKeyHandlingMode;
		}
	}
}
