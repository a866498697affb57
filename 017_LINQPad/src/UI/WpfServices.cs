using System.Windows;
using System.Windows.Threading;

namespace LINQPad.UI
{
	/// <summary>
	/// WPF services of the UI process.
	/// </summary>
	static class WpfServices
	{
		static readonly Lazy<Task> _uiPostInitCompleteTask = new (() =>
			Application.Current?.Dispatcher is { } dispatcher
				// Once the dispatcher reaches idle, the start-up work queued on it (windows, layout) is done.
				? dispatcher.InvokeAsync (() => { }, DispatcherPriority.ApplicationIdle).Task
				: Task.CompletedTask);

		/// <summary>Completes when the application's start-up work on the UI thread is done (at once without a WPF application).</summary>
		public static Task UiPostInitCompleteTask => _uiPostInitCompleteTask.Value;
		public static bool IsUiPostInitComplete => UiPostInitCompleteTask.IsCompleted;

		/// <summary>Shows a WPF window, or an element in an output panel titled heading (default "WPF"); false for anything else.</summary>
		public static bool DumpWpfElement (object element, string heading)
		{
			if (element is Window window)
				window.Show ();
			else if (element is UIElement uiElement)
				PanelManager.DisplayWpfElement (uiElement, heading ?? "WPF");
			else
				return false;
			return true;
		}

		/// <summary>Ends the message loop of this thread's dispatcher (if the thread has one).</summary>
		public static void ShutdownCurrentDispatcher () => Dispatcher.FromThread (Thread.CurrentThread)?.InvokeShutdown ();
	}
}
