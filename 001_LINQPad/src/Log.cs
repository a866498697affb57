namespace LINQPad;

/// <summary>
/// The program's log: LogCore's file, with exceptions written in full; and the trace categories that the
/// LINQPAD_TRACE environment variable switches on (names separated by commas, or * for all), written to trace.txt
/// beside the log.
/// </summary>
internal class Log : LogCore
{
	static readonly string[] _traceCategories = (Environment.GetEnvironmentVariable ("LINQPAD_TRACE") ?? "").Split (',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

	public static bool IsTraceActive (string category) => _traceCategories.Contains ("*") || _traceCategories.Contains (category, StringComparer.OrdinalIgnoreCase);

	/// <summary>Writes the message (made only when the category is on) to trace.txt.</summary>
	public static void Trace (string category, Func<string> message)
	{
		if (IsTraceActive (category)) Write (category + ": " + message (), "trace.txt");
	}

	/// <summary>Waits are not cut short while a debugger is attached to the program (it may be stopped at a breakpoint).</summary>
	public static bool DisableTimeouts => System.Diagnostics.Debugger.IsAttached;

	/// <summary>What this process wrote to the log so far (to go with an error report); clear empties it.</summary>
	public static string GetPrecursorIssues (bool clear)
	{
		lock (SessionLog)
		{
			var issues = SessionLog.ToString ();
			if (clear) SessionLog.Clear ();
			return issues;
		}
	}

	public static void Write(Exception ex, string component = null) => Write((component == null ? "" : component + ": ") + ex);
	public static void Write(Exception ex, string context, string customLogFile) => Write((context == null ? "" : context + ": ") + ex, customLogFile);

	/// <summary>Records a step of execution (the calling file and member, and the message) to the trace listeners.</summary>
	public static void TraceExecution(string message = null, [System.Runtime.CompilerServices.CallerMemberName] string member = null, [System.Runtime.CompilerServices.CallerFilePath] string file = null) =>
		System.Diagnostics.Trace.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {Path.GetFileNameWithoutExtension(file)}.{member}{(message == null ? "" : ": " + message)}", "Execution");
}
