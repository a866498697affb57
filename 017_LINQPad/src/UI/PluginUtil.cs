/*
 * Decides and adjusts where a plugin's top-level windows sit in the Win32 z-order relative to a
 * host window. Windows are compared by handle and by owning process id. Each z-order walk is
 * capped at 1000 steps.
 */
using System;
using System.Collections.Generic;

namespace LINQPad.UI {
	class PluginUtil {
		public static bool IsPluginJustInFront (IntPtr pluginHandle, IntPtr parentHandle)
		{
			Native.GetWindowThreadProcessId (parentHandle, out var hostPid);
			Native.GetWindowThreadProcessId (pluginHandle, out var plugPid);

			var hwnd = pluginHandle;

			// Walks upward from the plugin. Meeting the parent on the way up means the parent is
			// above the plugin, so the answer is false.
			for (var i = 0; i < 1000; i++)
			{
				hwnd = Native.GetWindow (hwnd, 3);   // GW_HWNDPREV
				if (hwnd == IntPtr.Zero)
				{
					// See if plugin starts with an unbroken stream of zero-or-more plugin windows to plugin window host
					hwnd = pluginHandle;
					
					for (var j = 0 ; j < 1000 ; j++)
					{
						hwnd = Native.GetWindow (hwnd, 2);   // GW_HWNDNEXT
                        
						if (hwnd == parentHandle)
							return true;
						
						Native.GetWindowThreadProcessId (hwnd, out var pid);
						
						// Any visible window from a third process between the plugin and the
						// parent breaks the run.
						if (pid != hostPid && pid != plugPid && Native.IsWindowVisible (hwnd)) 
							return false;
					}
					
					return false;
				}
				
				if (hwnd == parentHandle) return false;
			}
			
			return false;
		}


		public static void PutPluginBehind (IntPtr pluginHandle, IntPtr target)
		{
			// Collects every top-level window of the plugin's UI thread.
			var threadId = Native.GetWindowThreadProcessId (pluginHandle, out var pid);
			var windows  = new List <IntPtr>();

			var winDel = new Native.EnumThreadDelegate((hwnd, lParam) => { windows.Add (hwnd); return true; });

			Native.EnumThreadWindows (threadId, winDel, IntPtr.Zero);

			foreach (var win in windows)
			{
				try
				{
                    Native.SetWindowPos (win, target, 0, 0, 0, 0, Native.SetWindowPosFlags.SWP_NOMOVE|Native.SetWindowPosFlags.SWP_NOSIZE|Native.SetWindowPosFlags.SWP_NOACTIVATE);
					// Each window goes just under the previous one, so the windows stack below the
					// target in enumeration order. A failed move leaves the target unchanged.
					target = win;
				}
				catch {}
			}

			// Keeps the callback delegate reachable until the native enumeration has finished with
			// it.
			GC.KeepAlive (winDel);
		}
	}
}
