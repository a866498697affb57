/*
 * Calls the Objective-C runtime through libobjc to raise macOS windows. Each call looks up a
 * selector by name and sends it with objc_msgSend; there is one overload for no argument and one
 * for a single pointer argument, used here for a nil sender. OrderFront sends
 * makeKeyAndOrderFront: to a given window. BringMainWindowToFront gets the shared NSApplication's
 * main window and sends it orderFront:.
 */
using System.Runtime.InteropServices;

namespace LINQPad.UI
{
	internal class MacUtil
	{
		[DllImport("/usr/lib/libobjc.dylib")]
		private static extern nint objc_getClass(string className);

		[DllImport("/usr/lib/libobjc.dylib")]
		private static extern nint sel_registerName(string selectorName);

		[DllImport("/usr/lib/libobjc.dylib")]
		private static extern nint objc_msgSend(nint receiver, nint selector);

		[DllImport("/usr/lib/libobjc.dylib")]
		private static extern nint objc_msgSend(nint receiver, nint selector, nint sender);
		
		public static void OrderFront(nint windowHandle)
		{
			var makeKeyAndOrderFront = sel_registerName("makeKeyAndOrderFront:");
			objc_msgSend(windowHandle, makeKeyAndOrderFront, nint.Zero);
		}

		public static void BringMainWindowToFront()
		{
			var nsApp = objc_getClass("NSApplication");
			var sharedApplication = sel_registerName("sharedApplication");
			var appRef = objc_msgSend(nsApp, sharedApplication);

			var mainWindow = sel_registerName("mainWindow");
			var mainWindowPtr = objc_msgSend(appRef, mainWindow);

			var orderFront = sel_registerName("orderFront:");
			objc_msgSend(mainWindowPtr, orderFront, nint.Zero);
		}
	}
}
