using System.Windows;

namespace LINQPad.UI
{
	static class WindowExtensions
	{
		/// <summary>
		/// Shows the window modally. With setOwner, a window without an owner is owned by the application's
		/// active window (so it stays in front of it and centres on it).
		/// </summary>
		public static bool? ShowDialog (this Window window, bool setOwner)
		{
			if (setOwner && window.Owner == null && Application.Current != null && Application.Current.Dispatcher.CheckAccess ())
			{
				var owner = Application.Current.Windows.OfType<Window> ().FirstOrDefault (w => w.IsActive && w != window && w.IsVisible)
					?? (Application.Current.MainWindow is { IsVisible: true } main && main != window ? main : null);
				if (owner != null) window.Owner = owner;
			}
			return window.ShowDialog ();
		}

		/// <summary>Shows the file dialog modally; with setOwner, owned by the application's active window (or its main window).</summary>
		public static bool? ShowDialog (this Microsoft.Win32.CommonDialog dialog, bool setOwner)
		{
			var owner = setOwner ? Application.Current?.Windows.OfType<Window> ().FirstOrDefault (w => w.IsActive) ?? Application.Current?.MainWindow : null;
			return owner != null ? dialog.ShowDialog (owner) : dialog.ShowDialog ();
		}

		/// <summary>Runs show (which shows a dialog) on the application's UI thread and returns its result.</summary>
		public static T ShowDialogThreadSafe<T> (Func<T> show, bool threadSafe = false) => ShowDialogThreadSafe (null, show, threadSafe);

		/// <summary>
		/// Runs show (which shows a dialog) on the owner's UI thread, or the application's, and returns its
		/// result. Without any UI thread, a threadSafe dialog runs on a new STA thread of its own; otherwise it
		/// runs on the calling thread.
		/// </summary>
		public static T ShowDialogThreadSafe<T> (this Window owner, Func<T> show, bool threadSafe = false)
		{
			var dispatcher = owner?.Dispatcher ?? Application.Current?.Dispatcher;
			if (dispatcher != null)
				return dispatcher.CheckAccess () ? show () : dispatcher.Invoke (show);

			if (!threadSafe || Thread.CurrentThread.GetApartmentState () == ApartmentState.STA)
				return show ();

			T result = default;
			Exception error = null;
			var thread = new Thread (() =>
			{
				try { result = show (); }
				catch (Exception ex) { error = ex; }
			});
			thread.SetApartmentState (ApartmentState.STA);
			thread.Start ();
			thread.Join ();
			if (error != null) throw new InvalidOperationException (error.Message, error);
			return result;
		}

		/// <summary>Runs func with the window's Topmost switched off (so other windows it opens can come in front), then restores it.</summary>
		public static T WithTopmostSuspended<T> (this Window window, Func<T> func)
		{
			bool topmost = window.Topmost;
			if (topmost) window.Topmost = false;
			try
			{
				return func ();
			}
			finally
			{
				if (topmost) window.Topmost = true;
			}
		}
	}
}
