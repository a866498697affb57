namespace LINQPad.Threading;

/// <summary>
/// Groups rapid triggers (typing, repeated file-change events): each WaitAsync waits the given delay
/// and answers true only for the latest call, so the work after it runs once, after the triggers stop.
/// </summary>
public class Debouncer
{
	readonly int _delayMilliseconds;
	int _generation;

	public Debouncer (int delayMilliseconds) => _delayMilliseconds = delayMilliseconds;

	/// <summary>True when no later call came in during the delay; false when this call was superseded.</summary>
	public async Task<bool> WaitAsync ()
	{
		int generation = Interlocked.Increment (ref _generation);
		await Task.Delay (_delayMilliseconds);
		return generation == Volatile.Read (ref _generation);
	}

	/// <summary>As WaitAsync, which resumes on the caller's synchronization context (the UI thread).</summary>
	public Task<bool> WaitBSync () => WaitAsync ();
}
