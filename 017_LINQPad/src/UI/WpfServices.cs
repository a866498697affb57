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
	}
}
