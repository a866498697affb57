using LINQPad.RemoteGrid;

namespace LINQPad.ExecutionModel;

/// <summary>
/// An object that one side of a query process's channel hands the other: made from a local object (by conversion from
/// T), it marshals as the object's ID, and the other side gets a proxy that runs Eval/Run against the object through
/// the channel (the object's interface, T or the one that <see cref="IMarshalAs"/> names). A call on a proxy of a
/// process that has ended fails with <see cref="NoDomainException"/>, and on a disconnected object with
/// ObjectDisposedException.
/// </summary>
public class Proxy<T> where T : class
{
	readonly T _local;
	readonly bool _remote;
	ProcessChannel _channel;
	T _remoteTarget;
	bool _disconnected;

	/// <summary>The object's ID on its side of the channel.</summary>
	public int ObjectID { get; }

	public Proxy (T local)
	{
		_local = local;
		ObjectID = ProcessChannel.NewID ();
	}

	internal Proxy (ProcessChannel channel, int objectID)
	{
		_channel = channel;
		_remote = true;
		ObjectID = objectID;
	}

	public static implicit operator Proxy<T> (T value) => value == null ? null : new Proxy<T> (value);

	/// <summary>Runs func against the object (where it lives) and gives its result.</summary>
	public Task<R> Eval<R> (Func<T, R> func)
	{
		if (_remote) return Task.Run (() => func (RemoteTarget));
		try
		{
			return Task.FromResult (func (_local));
		}
		catch (Exception ex)
		{
			return Task.FromException<R> (ex);
		}
	}

	public Task Run (Action<T> action) => Eval<object> (target =>
	{
		action (target);
		return null;
	});

	/// <summary>Ends the other side's access to the object (for a local object), or lets the object's side release it.</summary>
	public void Disconnect ()
	{
		_disconnected = true;
		_channel?.Release (ObjectID, _remote);
	}

	/// <summary>Puts the local object in the channel's table (so that the other side can call it), giving its ID.</summary>
	internal int MarshalTo (ProcessChannel channel)
	{
		if (_remote) throw new InvalidOperationException ("A proxy of a remote object can't be handed on.");
		_channel = channel;
		return channel.Register (_local, _local is IMarshalAs m ? m.MarshalAs : typeof (T), ObjectID);
	}

	/// <summary>Calls a method of T on the remote object, through the channel, and waits for its result.</summary>
	internal object Call (string method, params object[] args)
	{
		if (_disconnected) throw new ObjectDisposedException (typeof (T).Name);
		return _channel.Call (ObjectID, typeof (T).GetMethod (method), args);
	}

	/// <summary>Stands for the remote object: each call on it goes through <see cref="Call"/>.</summary>
	T RemoteTarget => _remoteTarget ??= (T)(this switch
	{
		Proxy<IGridServer> server => (object)new RemoteGridServer (server),
		Proxy<IGridClient> client => new RemoteGridClient (client),
		_ => throw new NotSupportedException ("No remote calls for " + typeof (T))
	});
}
