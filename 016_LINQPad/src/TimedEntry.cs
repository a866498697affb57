/*
 * Pairs a value with the UTC time it was created, so window bounds compared against Time must be
 * UTC too.
 */
namespace LINQPad;

internal class TimedEntry<T>
{
	public DateTime Time;
	public T Data;

	public TimedEntry(T data)
	{
		Data = data;
		Time = DateTime.UtcNow;
	}
}
