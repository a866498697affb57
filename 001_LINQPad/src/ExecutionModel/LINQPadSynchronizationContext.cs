namespace LINQPad.ExecutionModel;

/// <summary>
/// The synchronization context of a query's thread: it hands the work to the context of the host (the WinForms
/// or WPF message loop, when there is one), and counts the asynchronous operations that have not yet completed.
/// </summary>
class LINQPadSynchronizationContext : SynchronizationContext
{
	int _pendingOperations;

	/// <summary>The context that runs the work; null to run it on the thread pool.</summary>
	public SynchronizationContext Host { get; }

	public LINQPadSynchronizationContext (SynchronizationContext host) => Host = host;

	public int PendingOperations => Volatile.Read (ref _pendingOperations);

	public override void Post (SendOrPostCallback d, object state)
	{
		if (Host != null) Host.Post (d, state);
		else base.Post (d, state);
	}

	public override void Send (SendOrPostCallback d, object state)
	{
		if (Host != null) Host.Send (d, state);
		else base.Send (d, state);
	}

	public override void OperationStarted () => Interlocked.Increment (ref _pendingOperations);
	public override void OperationCompleted () => Interlocked.Decrement (ref _pendingOperations);

	public override SynchronizationContext CreateCopy () => new LINQPadSynchronizationContext (Host);
}
