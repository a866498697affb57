namespace LINQPad;

/// <summary>
/// The program's log: LogCore's file, with exceptions written in full.
/// </summary>
internal class Log : LogCore
{
	public static void Write(Exception ex, string context = null) => Write((context == null ? "" : context + ": ") + ex);
	public static void Write(Exception ex, string context, string customLogFile) => Write((context == null ? "" : context + ": ") + ex, customLogFile);
}
