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
	}
}
