/*
 * A live view of one dataflow block (what DataflowBridge dumps): its heading and, refreshed five times a
 * second, its state (running, completed, faulted or canceled, from the block's Completion task) and the counts
 * of messages waiting at its input and output (the InputCount / OutputCount that most blocks have). It stops
 * refreshing when the block has completed or when Cancel is called.
 */
using System.Reflection;
using System.Threading.Tasks.Dataflow;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace LINQPad.UI
{
	class BlockWatcher : Border
	{
		readonly object _block;
		readonly TextBlock _state = new TextBlock { Margin = new Thickness (4, 0, 4, 4) };
		readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds (200) };
		readonly PropertyInfo _inputCount, _outputCount;

		public BlockWatcher (object block, string heading)
		{
			_block = block;
			_inputCount = block.GetType ().GetProperty ("InputCount", typeof (int));
			_outputCount = block.GetType ().GetProperty ("OutputCount", typeof (int));

			Margin = new Thickness (2);
			BorderThickness = new Thickness (1);
			BorderBrush = System.Windows.Media.Brushes.Gray;
			Child = new StackPanel ().AddChildren (
				new TextBlock { Text = heading, FontWeight = FontWeights.Bold, Margin = new Thickness (4, 4, 4, 2) },
				_state);

			Refresh ();
			_timer.Tick += (s, e) => Refresh ();
			_timer.Start ();
		}

		public bool IsCanceled { get; private set; }

		/// <summary>Stops watching the block (the block itself runs on).</summary>
		public void Cancel ()
		{
			IsCanceled = true;
			if (CheckAccess ()) _timer.Stop ();
			else Dispatcher.InvokeAsync (_timer.Stop);
		}

		void Refresh ()
		{
			var completion = (_block as IDataflowBlock)?.Completion;
			var state = completion == null ? "" :
				completion.IsFaulted ? "Faulted: " + completion.Exception?.GetBaseException ().Message :
				completion.IsCanceled ? "Canceled" :
				completion.IsCompleted ? "Completed" : "Running";

			var counts = new List<string> ();
			if (_inputCount != null) counts.Add ("input: " + _inputCount.GetValue (_block));
			if (_outputCount != null) counts.Add ("output: " + _outputCount.GetValue (_block));
			_state.Text = string.Join ("   ", new[] { state }.Concat (counts).Where (s => s.Length > 0));

			if (completion?.IsCompleted == true) _timer.Stop ();
		}
	}
}
