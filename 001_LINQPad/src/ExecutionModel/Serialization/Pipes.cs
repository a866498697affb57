using System.Collections.Concurrent;

namespace LINQPad.ExecutionModel.Serialization;

/// <summary>
/// One end of the query process's channel to the host, over a stream (e.g. the process's standard input or output).
/// The debugger knows the frames of these types (by their names) as the channel's, not the query's: a thread that
/// waits in an in-pipe serves only the channel, and one inside an out-pipe must not be stopped for other threads.
/// </summary>
abstract class ChannelPipe (Stream inner) : Stream
{
	protected readonly Stream Inner = inner;
	public override bool CanSeek => false;
	public override long Length => throw new NotSupportedException ();
	public override long Position { get => throw new NotSupportedException (); set => throw new NotSupportedException (); }
	public override long Seek (long offset, SeekOrigin origin) => throw new NotSupportedException ();
	public override void SetLength (long value) => throw new NotSupportedException ();
	public override bool CanRead => false;
	public override bool CanWrite => false;
	public override int Read (byte[] buffer, int offset, int count) => throw new NotSupportedException ();
	public override void Write (byte[] buffer, int offset, int count) => throw new NotSupportedException ();
	public override void Flush () { }
	protected override void Dispose (bool disposing)
	{
		if (disposing) Inner.Dispose ();
		base.Dispose (disposing);
	}
}

/// <summary>Reads what the host sends, on the caller's thread.</summary>
class DotNetInPipe (Stream inner) : ChannelPipe (inner)
{
	public override bool CanRead => true;
	public override int Read (byte[] buffer, int offset, int count) => Inner.Read (buffer, offset, count);
}

/// <summary>The in-pipe used with <see cref="MutexFreeOutPipe"/> (reading takes no lock of the channel's).</summary>
class MutexFreeInPipe (Stream inner) : DotNetInPipe (inner)
{
}

/// <summary>Writes to the host on the caller's thread, one write at a time (under a lock).</summary>
class DotNetOutPipe (Stream inner) : ChannelPipe (inner)
{
	readonly object _lock = new ();
	public override bool CanWrite => true;

	public override void Write (byte[] buffer, int offset, int count)
	{
		lock (_lock)
		{
			Inner.Write (buffer, offset, count);
			Inner.Flush ();
		}
	}
}

/// <summary>
/// Writes to the host from a thread of its own: a writer only queues its bytes, so no thread holds a lock of the
/// channel's while the debugger keeps it stopped (and an evaluation that writes output does not wait for it).
/// </summary>
class MutexFreeOutPipe : ChannelPipe
{
	readonly ConcurrentQueue<byte[]> _queue = new ();
	readonly SemaphoreSlim _queued = new (0);

	public MutexFreeOutPipe (Stream inner) : base (inner) =>
		new Thread (WriteLoop) { IsBackground = true, Name = nameof (MutexFreeOutPipe) }.Start ();

	public override bool CanWrite => true;

	public override void Write (byte[] buffer, int offset, int count)
	{
		_queue.Enqueue (buffer.AsSpan (offset, count).ToArray ());
		_queued.Release ();
	}

	void WriteLoop ()
	{
		try
		{
			while (true)
			{
				_queued.Wait ();
				if (_queue.TryDequeue (out var bytes)) { Inner.Write (bytes); Inner.Flush (); }
			}
		}
		catch (IOException) { }
		catch (ObjectDisposedException) { }
	}
}
