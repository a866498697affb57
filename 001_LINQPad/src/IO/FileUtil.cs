using System.Diagnostics;

namespace LINQPad.IO
{
	static class FileUtil
	{
		/// <summary>Opens a file:/// URI (a link in the output) with the program that the shell has for the file.</summary>
		public static void OpenFileUri (string uri)
		{
			var path = new Uri (uri).LocalPath;
			Process.Start (new ProcessStartInfo (path) { UseShellExecute = true });
		}

		/// <summary>Shows the file in the system's file browser (selected, where the browser can select it).</summary>
		public static void OpenExplorerWithSelectedFile (string path)
		{
			var psi = OperatingSystem.IsWindows () ? new ProcessStartInfo ("explorer.exe", "/select,\"" + path + "\"")
				: OperatingSystem.IsMacOS () ? new ProcessStartInfo ("open", ["-R", path])
				: new ProcessStartInfo ("xdg-open", [Path.GetDirectoryName (path)]);
			Process.Start (psi)?.Dispose ();
		}
	}
}
