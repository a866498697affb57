namespace LINQPad;

/// <summary>
/// The GUI application's lifetime as its windows see it: DelayExit keeps the application running, even once its last
/// window has closed, until the token is disposed (e.g. while an error report is still being sent).
/// </summary>
static class UILoader
{
	static int _delays;
	static ShutdownMode _shutdownMode;

	public static IDisposable DelayExit()
	{
		var app = Application.Current;
		if (app == null) return new Token (null);
		if (_delays++ == 0)
		{
			_shutdownMode = app.ShutdownMode;
			app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
		}
		return new Token (app);
	}

	sealed class Token (Application app) : IDisposable
	{
		bool _disposed;

		public void Dispose()
		{
			if (app == null || _disposed) return;
			_disposed = true;
			if (--_delays > 0) return;
			app.ShutdownMode = _shutdownMode;
			// The exit that was held back: the last window (or the main window) closed meanwhile.
			if (_shutdownMode == ShutdownMode.OnLastWindowClose && app.Windows.Count == 0
				|| _shutdownMode == ShutdownMode.OnMainWindowClose && app.MainWindow is not { IsLoaded: true })
				app.Shutdown();
		}
	}
}
