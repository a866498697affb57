using System.Diagnostics;

namespace LINQPad;

internal class LogCore
{
	/// <summary>
	/// Static initialization reads SpecialFolders first, e.g.
	/// &lt;LocalUserDataLINQPad&gt;/Logs.LINQPad9.
	/// </summary>
	public static readonly string LogsFolder = System.IO.Path.Combine(SpecialFolders.LocalUserDataLINQPad, $"Logs.LINQPad{AppVersion.MajorVersion}");
	public static readonly string LogFile = System.IO.Path.Combine(LogsFolder, "log.txt");

	/// <summary>
	/// Only the marker file's existence matters; the result is cached after the first check.
	/// </summary>
	public static bool DevMachine => (_devMachine ??= File.Exists(Path.Combine(SpecialFolders.LocalUserDataLINQPad, "devmachine")));
	static bool? _devMachine;
	
	/// <summary>
	/// Prefixes each entry, e.g. "9.11.10 (X64)".
	/// </summary>
	protected static string VersionInfo => "9.11.10 (" + Processor.Running.ID.ToUpperInvariant() + ")";

	//////
	
	/// <summary>The messages that this process wrote to the log file.</summary>
	protected static readonly System.Text.StringBuilder SessionLog = new();

	static string Unixify(string s) => GlobalConstants.IsUnix ? s.Replace("\r\n", "\n") : s;
	
	public static void BreakIfDev(string reason = null)
	{
		if (!DevMachine)
			return;

		// With no reason given, the caller's next four named frames form it; StackTrace(1) skips
		// this method, and the length filter drops entries reduced to ".".
		reason ??= string.Join(", ", new StackTrace(1).GetFrames()
						.Select(x => x?.GetMethod()?.DeclaringType?.Name + "." + x?.GetMethod()?.Name)
						.Where(s => s is {Length: > 1})
						.Take(4)
				);

		// On Mac, we can't wait for the debugger to attach, because the debugger lives over in Windows
		// So we write out a file with the PID, and wait for the Windows debugger to launch us
		if (GlobalConstants.IsMac && !Debugger.IsAttached)
		{
			if (GlobalConstants.IsMac)
				Process.Start("tput", "bel");
			
			var path = Environment.GetFolderPath(GlobalConstants.IsMac ?  Environment.SpecialFolder.UserProfile : Environment.SpecialFolder.LocalApplicationData);
			var breakPath = Path.Combine(path, "break.txt");
			var resumePath = Path.Combine(path, "resume.txt");
			
			// The break file holds the process ID then the reason; polling every 100 ms ends when
			// a debugger attaches or resume.txt holds this process ID.
			File.WriteAllText(breakPath, Environment.ProcessId + " " + reason);
			while (!Debugger.IsAttached)
			{
				if (File.Exists(resumePath) && File.ReadAllText(resumePath) is { } resumeText && int.TryParse(resumeText, out var pid) && pid == Environment.ProcessId)
				{
					// Deleted so that a later break in this process waits again.
					File.Delete(resumePath);
					return;
				}

				Thread.Sleep(100);
			}
		}
		else
		{
			Debugger.Launch();
		}

		// Reached on every path except the resume-file return.
		Debugger.Break();
	}
	
	public static void Write(string msg, string customLogFile = null)
	{
		// Null messages are dropped, and any write failure is swallowed, so logging never throws.
		if (msg is null) return;
		if (customLogFile is null)
			lock (SessionLog) SessionLog.Append(msg.Trim()).Append(GlobalConstants.NewLine).Append(GlobalConstants.NewLine);
		try
		{
			// Allow relative paths to be relative to the log folder
			if (customLogFile is not null && !Path.IsPathRooted(customLogFile))
				customLogFile = Path.Combine(LogsFolder, customLogFile);

			if (!Directory.Exists(LogsFolder))
			{
				try
				{
					Directory.CreateDirectory(LogsFolder);
				}
				catch
				{
					return;
				}
			}
			
			// Each entry ends with a blank line; on Unix, CRLFs in the message become LF.
			File.AppendAllText(customLogFile ?? LogFile,
				VersionInfo + " "
				+ DateTime.Now.ToString("o") + " "
				+ Unixify(msg.Trim()) + GlobalConstants.NewLine
				+ GlobalConstants.NewLine);
		}
		catch {}
	}
}
