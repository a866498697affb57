/*
 * Routes hotkeys to the main form's non-editor commands, looked up by (Key, ModifierKeys). Keys
 * from a plugin arrive as Win32 virtual keys and modifier bits and are turned into WPF values.
 * DoesHostWantKeyFromPlugin tells the plugin whether to pass a key on. ProcessKeyFromPlugin then
 * runs on the main form's dispatcher and tries the Alt menu accelerators before commands. Only
 * CustomUICommand entries are ever run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

// ReSharper disable once CheckNamespace

namespace LINQPad.UI
{
	internal static class KeyboardRedirector
	{
		public static bool ProcessHotKey(Key key, ModifierKeys mods)
		{
			// Targets MainForm.Instance, and runs the first matching command that can execute
			// there.
			var cmd = AllCommands.NonEditorCommandsByGesture[(key, mods)].OfType<CustomUICommand>().FirstOrDefault(c => c.CanExecute(null, MainForm.Instance));
		    if (cmd == null) return false;

		    cmd.Execute(null, MainForm.Instance);
		    return true;
		}

	    public static bool DoesHostWantKeyFromPlugin(int virtualKey, int modifiers)
	    {
		    // Bit 1 is ModifierKeys.Alt, so any key that is a top-level menu accelerator counts
		    // when Alt is held, even with other modifiers; HandleMainMenuAccelerators itself needs
		    // Alt alone.
		    return ((modifiers & 1) != 0 && MainMenu.TopLevelAccelerators.Contains(KeyInterop.KeyFromVirtualKey(virtualKey)))
		           || AllCommands.NonEditorCommandsByGesture[(KeyInterop.KeyFromVirtualKey(virtualKey), (ModifierKeys)modifiers)].OfType<CustomUICommand>().Any();
	    }

		public static void ProcessKeyFromPlugin(int virtualKey, int modifiers)
	    {
	        MainForm.Instance.InvokeAsyncEx(() =>
		    {
		        var key = KeyInterop.KeyFromVirtualKey(virtualKey);
		        var mods = (ModifierKeys) modifiers;

		        if (HandleMainMenuAccelerators(key, mods))
		            return;

		        // Unlike ProcessHotKey, the command is checked and run with a null target.
		        GetCommandsForKey(virtualKey, modifiers).FirstOrDefault(c => c.CanExecute(null, null))?.Execute(null, null);
			}).ReportErrors();
	    }

		// No error if not a main menu accelerator
		public static bool HandleMainMenuAccelerators(Key key, ModifierKeys mods)
		{
			if (mods == ModifierKeys.Alt)
		    {
		        // An accelerator's index in TopLevelAccelerators is the index of its top-level
		        // menu item.
		        var i = MainMenu.TopLevelAccelerators.IndexOf(key);
		        if (i > -1)
		        {
		            var m = MainMenu.GetWpfMainMenu();
		            if (m.Items.Count > i)
		            {
		                var item = m.Items[i] as MenuItem;

		                if (item != null)
		                {
		                    // Opens the submenu, then moves focus into the menu, the item and its
		                    // first child, so the keyboard can move through it at once.
		                    item.IsSubmenuOpen = true;

		                    m.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
		                    item.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));

		                    (item.Items[0] as MenuItem)?.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));

		                    return true;
		                }
		            }
		        }
			}
			
			return false;
		}

		static IEnumerable<RoutedUICommand> GetCommandsForKey(int virtualKey, int modifiers)
		{
			var key = KeyInterop.KeyFromVirtualKey(virtualKey);
		    var mods = (ModifierKeys)modifiers;

		    return AllCommands.NonEditorCommandsByGesture[(key, mods)].OfType<CustomUICommand>();
		}
	}
}
