using System.Windows.Forms;

namespace LINQPad.UI
{
	/// <summary>WinForms helpers of the query process's UI thread.</summary>
	static class WinFormsServices
	{
		/// <summary>
		/// Runs an action on the WinForms message loop of the calling thread, after intervalMs milliseconds and
		/// then again every intervalMs until it has run the given number of times; the timer is then disposed.
		/// With the defaults it runs once, as soon as the messages already queued have been handled.
		/// </summary>
		public static void RunOnWinFormsTimer (Action action, int intervalMs = 1, int times = 1)
		{
			if (action == null || times < 1) return;

			var timer = new System.Windows.Forms.Timer { Interval = Math.Max (1, intervalMs) };
			int left = times;
			timer.Tick += (sender, args) =>
			{
				if (--left <= 0)
				{
					timer.Stop ();
					timer.Dispose ();
				}
				action ();
			};
			timer.Start ();
		}
	}
}
