/*
 * Forwards NuGet warnings and errors to the LINQPad log, ignoring lower levels, and breaks into an
 * attached debugger when Break is set.
 */
using NuGet.Common;
using System.Diagnostics;
using System.Threading.Tasks;

class NuGetLogger : LoggerBase
{
	public static bool Break = LINQPad.Log.DevMachine;
	
	public override void Log (ILogMessage message)
	{
		if (message.Level == LogLevel.Warning || message.Level == LogLevel.Error)
		{
			LINQPad.Log.Write ($"NuGet.Log: {message.FormatWithCode()}");
			if (Break && Debugger.IsAttached) Debugger.Break();
		}
	}

	public override Task LogAsync (ILogMessage message)
	{
		Log (message);
		// Logging finishes synchronously, so an already completed task is returned.
		return Task.FromResult (0);
	}
}
