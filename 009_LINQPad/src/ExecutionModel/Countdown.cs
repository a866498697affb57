/*
 * Counts pending work up and down under a lock; Wait blocks until the count reaches zero or below,
 * and Add wakes all waiters then.
 */
using System.Threading;

namespace LINQPad.ExecutionModel
{
	internal class Countdown
	{
		private object _locker = new object ();
		private int _value;

		public void Increment () { Add (1); }
		public void Decrement () { Add (-1); }

		public void Add (int amount)
		{
			lock (_locker)
			{
				_value += amount;
				if (_value <= 0) Monitor.PulseAll (_locker);
			}
		}

		public void Wait ()
		{
			Thread.MemoryBarrier ();
			// Returns without taking the lock when the count is already at or below zero.
			if (_value <= 0) return;
			lock (_locker) while (_value > 0) Monitor.Wait (_locker);
		}
	}
}
