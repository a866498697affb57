// Prints its managed thread id, then keeps its main thread in BlockOnMainThread (a blocking wait, as a
// frozen UI thread would be) until stdin closes or 30 s pass.
using System.Runtime.CompilerServices;

Console.WriteLine ("ready " + Environment.CurrentManagedThreadId);
Console.Out.Flush();
var stop = DateTime.UtcNow.AddSeconds (30);
_ = Task.Run (() => { Console.In.ReadToEnd(); stop = DateTime.MinValue; });
while (DateTime.UtcNow < stop) Busy.BlockOnMainThread();

static class Busy
{
	static readonly object _gate = new ();

	[MethodImpl (MethodImplOptions.NoInlining)]
	public static void BlockOnMainThread ()
	{
		lock (_gate) Monitor.Wait (_gate, 50);
	}
}
