namespace LINQPad;

/// <summary>
/// The program's log: LogCore's file, with exceptions written in full.
/// </summary>
internal class Log : LogCore
{
	public static void Write(Exception ex, string context = null) => Write((context == null ? "" : context + ": ") + ex);
	public static void Write(Exception ex, string context, string customLogFile) => Write((context == null ? "" : context + ": ") + ex, customLogFile);

	/// <summary>Records a step of execution (the calling file and member, and the message) to the trace listeners.</summary>
	public static void TraceExecution(string message = null, [System.Runtime.CompilerServices.CallerMemberName] string member = null, [System.Runtime.CompilerServices.CallerFilePath] string file = null) =>
		System.Diagnostics.Trace.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {Path.GetFileNameWithoutExtension(file)}.{member}{(message == null ? "" : ": " + message)}", "Execution");
}
