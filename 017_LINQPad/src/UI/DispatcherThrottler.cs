/*
 * Hands updates from producer threads to a UI dispatcher, either by a blocking invoke or by
 * queuing them for a 50 ms timer that drains them on that dispatcher. Run stores work under a
 * lock, and Tick swaps it out, runs it and retunes the batch size from the measured cost per
 * action. A final action stops the timer and runs last.
 */
using System;
using System.Diagnostics;
using System.Windows.Threading;

namespace LINQPad.UI
{
	class DispatcherThrottler
	{
		public DispatcherThrottler(ThrottlingMode throttlingMode)
		{
			_throttlingMode = throttlingMode;
		}

		readonly object _locker = new object();
		Action _finalAction;
		Action _action;
		DispatcherTimer _timer;
		readonly ThrottlingMode _throttlingMode;

		private int _batchSize = 1000;

		public void Run(Dispatcher dispatcher, Action todo, bool isFinal, CancelToken cancelToken, System.Threading.Thread subscribingThread)
		{
			// Sychronous?
			if (_throttlingMode == ThrottlingMode.Synchronous)
			{
				dispatcher.Invoke(todo, DispatcherPriority.Background);

				// This might seem like a bad idea, but we need to delay to avoid race-condition on UI thread
				System.Threading.Thread.Sleep(10);

				return;
			}

			// Ignore if terminated
			if (cancelToken?.IsCancellationRequested == true)
			{
				_timer?.Stop();

				// Only the subscribing thread gets OperationCanceledException; other threads just
				// drop the update.
				if (subscribingThread == System.Threading.Thread.CurrentThread)
					cancelToken.ThrowIfCancelRequested();

				return;
			}

			lock (_locker)
			if (_timer == null)
			{
				// The timer is created on the first call and tied to that call's dispatcher; later
				// dispatcher arguments are ignored.
				_timer = new DispatcherTimer(TimeSpan.FromMilliseconds(50), DispatcherPriority.Normal, Tick, dispatcher);
				_timer.Start();
			}

			bool waitForBatchToFinish = false;

			lock (_locker)
			{
				if (isFinal)
					_finalAction = todo;
				else
				{
					if (_throttlingMode == ThrottlingMode.BoundedPCQueue)
					{
						// BoundedPCQueue chains every update into one multicast delegate and makes
						// the producer sleep 1 ms once it exceeds the batch size; other modes keep
						// only the latest update.
						_action += todo;

						if (_action.GetInvocationList().Length > _batchSize)
							waitForBatchToFinish = true;
					}
					else
						_action = todo;
				}
			}

			if (waitForBatchToFinish)
				System.Threading.Thread.Sleep(1);
		}

		void Tick(Object sender, EventArgs e)
		{
			Action a, final;

			lock (_locker)
			{
				a = _action;
				final = _finalAction;
				_action = null;
				_finalAction = null;
			}

			if (final != null)
				_timer.Stop();

			if (a != null)
			{
				var sw = System.Diagnostics.Stopwatch.StartNew();
				a();
				sw.Stop();

				var timePerAction = sw.Elapsed.TotalMilliseconds / a.GetInvocationList().Length;

				// Ensure boundary, 0.005 to 2.5ms
				if (timePerAction < 0.005)
					timePerAction = 0.005;
				if (timePerAction > 2.5)
					timePerAction = 2.5;

				lock (_locker)
				{
					// This targets about 25 ms of work per tick: 0.01 ms per action gives 2500,
					// and the clamps keep the size between 10 and 5000.
					_batchSize = Convert.ToInt32(25 / timePerAction);
				}
			}

			if (final != null)
				final();
		}
	}

	class CancelToken
	{
		private readonly object _locker = new object();

		private bool _cancelRequest;

		public bool IsCancellationRequested
		{
			get
			{
				lock (_locker)
					return _cancelRequest;
			}
		}

		public void ThrowIfCancelRequested()
		{
			if (IsCancellationRequested)
				throw new OperationCanceledException();
		}

		public void Cancel()
		{
			lock (_locker)
				_cancelRequest = true;
		}
	}
}
