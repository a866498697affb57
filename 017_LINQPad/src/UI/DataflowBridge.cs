/*
 * Shows a live BlockWatcher for a dataflow block in a "Dataflow" output panel, titled with the
 * block's type name when no heading is given. The watcher is canceled when the panel closes or
 * when the script ends canceled. Any failure while building the view is logged and reported as
 * false.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks.Dataflow;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LINQPad.UI
{
	class DataflowBridge
	{
		public static bool Dump (object block, string heading)
		{
			if (block == null) return false;

			if (string.IsNullOrEmpty (heading))
				heading = TypeUtil.FormatTypeName (block.GetType());

			try
			{
				var watcher = new BlockWatcher (block, heading);
				var panel = PanelManager.StackWpfElement (watcher, "Dataflow");

				// Under the dark theme the container gets a black background.
				if (panel.GetWpfElement() is ScrollableStackContainer container && Util.IsDarkThemeEnabled)
					container.Background = Brushes.Black;

				panel.ScriptEnded += (sender, args) =>
				{
					if (panel.IsScriptCanceled)
						watcher.Cancel();
				};

				panel.PanelClosed += (sender, args) =>
				{
					watcher.Cancel();
				};

				return true;
			}
			catch (Exception ex)
			{
				Log.Write (ex, "Dataflow Dump");
				return false;
			}
		}
	}
}
