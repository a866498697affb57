namespace LINQPad.Threading;

/// <summary>
/// A value, or nothing when the user cancelled getting it (e.g. a password prompt). default is the
/// cancelled result; a value converts to and from a Cancellable implicitly.
/// </summary>
public readonly struct Cancellable<T>
{
	readonly T _value;

	public bool IsCancelled { get; }

	public Cancellable (T value)
	{
		_value = value;
		IsCancelled = false;
	}

	Cancellable (bool cancelled)
	{
		_value = default;
		IsCancelled = cancelled;
	}

	public static Cancellable<T> Cancelled => new Cancellable<T> (true);

	/// <summary>The value; default(T) when cancelled.</summary>
	public T Value => _value;

	public static implicit operator Cancellable<T> (T value) => new Cancellable<T> (value);
	public static implicit operator T (Cancellable<T> c) => c._value;

	public override string ToString () => IsCancelled ? "(cancelled)" : _value?.ToString ();
}
