using System.Reflection;

namespace LINQPad;

/// <summary>
/// An event's handler list that does not keep the handlers' objects alive: each handler is held as a weak
/// reference to its target plus its method. Target combines the handlers whose objects still live (null when
/// none), so raising the event is <c>weakDelegate.Target?.Invoke (…)</c>. Handlers of static methods are kept.
/// </summary>
public class WeakDelegate<T> where T : Delegate
{
	readonly List<(WeakReference Target, MethodInfo Method)> _handlers = new ();
	readonly object _lock = new ();

	public void Add (T handler)
	{
		if (handler == null) return;
		lock (_lock)
			foreach (var d in handler.GetInvocationList ())
				_handlers.Add ((d.Target == null ? null : new WeakReference (d.Target), d.Method));
	}

	public void Remove (T handler)
	{
		if (handler == null) return;
		lock (_lock)
			foreach (var d in handler.GetInvocationList ())
			{
				// Like removing from a multicast delegate: the last matching entry goes.
				int i = _handlers.FindLastIndex (h => h.Method == d.Method && (h.Target == null ? d.Target == null : ReferenceEquals (h.Target.Target, d.Target)));
				if (i >= 0) _handlers.RemoveAt (i);
			}
	}

	public T Target
	{
		get
		{
			Delegate result = null;
			lock (_lock)
			{
				_handlers.RemoveAll (h => h.Target != null && !h.Target.IsAlive);
				foreach (var (weakTarget, method) in _handlers)
				{
					object target = weakTarget?.Target;
					if (weakTarget != null && target == null) continue;
					result = Delegate.Combine (result, target == null ? Delegate.CreateDelegate (typeof (T), method) : Delegate.CreateDelegate (typeof (T), target, method));
				}
			}
			return (T) result;
		}
	}
}
