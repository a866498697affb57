using LINQPad.Threading;
using Xunit;

namespace LINQPad.Runtime.Tests;

public class AsyncLockTests
{
	[Fact]
	public async Task Holders_enter_one_at_a_time_in_arrival_order()
	{
		var asyncLock = new AsyncLock();
		var order = new List<int>();
		var release = new TaskCompletionSource();
		// Entered on its own flow: tasks started from a holder's flow share its hold.
		var first = Task.Run(async () => { using (await asyncLock.EnterAsync()) await release.Task; });

		var waiters = Enumerable.Range(1, 5).Select(i => Task.Run(async () =>
		{
			await Task.Delay(i * 50);
			using (await asyncLock.EnterAsync())
			{
				lock (order) order.Add(i);
				await Task.Delay(5);
				lock (order) order.Add(-i);
			}
		})).ToArray();

		await Task.Delay(400);
		Assert.Empty(order);
		release.SetResult();
		await Task.WhenAll(waiters.Append(first));
		Assert.Equal([1, -1, 2, -2, 3, -3, 4, -4, 5, -5], order);
	}

	[Fact]
	public async Task Wait_gives_up_the_lock_until_Pulse()
	{
		var asyncLock = new AsyncLock();
		var steps = new List<string>();
		var waiter = Task.Run(async () =>
		{
			using (await asyncLock.EnterAsync())
			{
				steps.Add("wait");
				await asyncLock.WaitAsync();
				steps.Add("woken");
			}
		});
		await Task.Delay(100);
		using (await asyncLock.EnterAsync())
		{
			Assert.True(asyncLock.HaveLock);
			steps.Add("pulse");
			asyncLock.Pulse();
			// Re-entry on the same flow does not queue behind itself.
			using (await asyncLock.EnterAsync()) steps.Add("nested");
		}
		await waiter;
		Assert.Equal(["wait", "pulse", "nested", "woken"], steps);
		Assert.False(asyncLock.HaveLock);
		await Assert.ThrowsAsync<InvalidOperationException>(() => asyncLock.WaitAsync());
	}
}
