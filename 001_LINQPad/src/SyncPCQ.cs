using System.Collections.Concurrent;

namespace LINQPad;

/// <summary>
/// A synchronous producer/consumer queue: one worker thread (STA when asked, as the clipboard needs) runs the
/// queued actions one at a time, in order. Enqueue returns a task that completes when the action has run.
/// </summary>
class SyncPCQ : IDisposable
{
	readonly BlockingCollection<(Action Action, TaskCompletionSource Done)> _queue = new ();
	Thread _worker;

	public void Start (bool sta, string threadName)
	{
		if (_worker != null) throw new InvalidOperationException ("The queue has already started.");
		_worker = new Thread (Consume) { Name = threadName, IsBackground = true };
		if (sta) _worker.SetApartmentState (ApartmentState.STA);
		_worker.Start ();
	}

	public Task Enqueue (Action action)
	{
		var done = new TaskCompletionSource (TaskCreationOptions.RunContinuationsAsynchronously);
		_queue.Add ((action, done));
		return done.Task;
	}

	void Consume ()
	{
		foreach (var (action, done) in _queue.GetConsumingEnumerable ())
			try
			{
				action ();
				done.SetResult ();
			}
			catch (Exception ex)
			{
				done.SetException (ex);
			}
	}

	/// <summary>Ends the worker once the queued actions have run.</summary>
	public void Dispose () => _queue.CompleteAdding ();
}
