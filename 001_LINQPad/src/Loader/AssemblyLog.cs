/*
 * Appends diagnostic lines to a release assembly log in the temp folder, but only if that file
 * already exists, so logging is switched on by creating it.
 */
using System.Diagnostics;

namespace LINQPad.Loader;

internal class AssemblyLog
{
	internal static string LogFilePath = Path.Combine(Path.GetTempPath(), "LINQPad" + AppVersion.MajorVersion, "AssemblyLogRelease.txt");
	/// <summary>
	/// Read once when the type initializes, so a file created later has no effect in this process.
	/// </summary>
	internal static readonly bool EnableLogging = File.Exists(LogFilePath);

	internal static T Log<T>(Func<T> value, string msg, bool userContext = false)
	{
		Log(msg, userContext);
		return value();
	}
	
	internal static void Log(string msg, bool userContext = false)
	{
		if (!EnableLogging)
			return;
		
		string s;
		try
		{
			s = AppDomain.CurrentDomain.FriendlyName + " " + Process.GetCurrentProcess().Id + " " + Environment.Version.Major + "." + Environment.Version.Minor + (userContext ? " [user] " : " [internal] ") + msg + "\r\n";
		}
		catch (Exception oops)
		{
			// If building the prefix fails, the exception message is logged instead of the message
			// that was passed in.
			s = oops.Message;
		}
		
		// File.AppendAllText can fail transiently, so retry a few times
		for (int i = 0; i < 3; i++)
		{
			try
			{
				File.AppendAllText(LogFilePath, s);
			}
			catch
			{
				continue;
			}
			
			break;
		}
	}
}
