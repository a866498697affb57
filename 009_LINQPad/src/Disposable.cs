/*
 * Gathers cleanup actions into one combined delegate and runs them on disposal, newest first,
 * clearing them so they run once.
 */
using System;

namespace LINQPad
{
	class Disposable : IDisposable
	{
		Action _onDispose;

		public static Disposable Create (Action onDispose = null) { return new Disposable (onDispose); }
		
		/// <summary>
		/// The new action is combined in front, so it runs before the ones added earlier.
		/// </summary>
		public void Add (Action a) => _onDispose = a + _onDispose;
		
		public T Add <T> (T disposable) where T : IDisposable
		{
			Add (() => disposable.Dispose());
			return disposable;
		}

		Disposable (Action onDispose) { _onDispose = onDispose; }
		
		public void Dispose()
		{
			Action a;
			
			// Taking and nulling under the lock means a repeated Dispose finds nothing left to
			// run.
			lock (this) { a = _onDispose; _onDispose = null; }
			
			a?.Invoke();
		}
	}
}
