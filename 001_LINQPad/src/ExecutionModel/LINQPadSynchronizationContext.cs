namespace LINQPad.ExecutionModel;

/// <summary>
/// The synchronization context of a query's thread: it hands the work to the context of the host (the WinForms
/// or WPF message loop, when there is one).
/// </summary>
class LINQPadSynchronizationContext : SynchronizationContext
{
	/// <summary>The context that runs the work; null to run it on the thread pool.</summary>
	public SynchronizationContext Host { get; }

	public LINQPadSynchronizationContext (SynchronizationContext host) => Host = host;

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

	public override SynchronizationContext CreateCopy () => new LINQPadSynchronizationContext (Host);
}
