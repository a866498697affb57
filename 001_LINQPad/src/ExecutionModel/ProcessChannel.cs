using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LINQPad.ExecutionModel;

/// <summary>
/// The channel between the program (the host) and a query process: messages as lines of JSON over two streams (the
/// query process's standard input and output). Either side can hand the other an object (as a <see cref="Proxy{T}"/>):
/// the object stays where it is, under an ID, and the other side calls its interface's methods through the channel.
/// Messages that are not calls or their results go to <see cref="MessageReceived"/>.
/// </summary>
class ProcessChannel
{
	readonly StreamReader _reader;
	readonly Stream _output;
	readonly object _sendLock = new ();
	readonly ConcurrentDictionary<int, TaskCompletionSource<Message>> _pendingCalls = new ();
	readonly ConcurrentDictionary<int, (object Target, Type Interface)> _objects = new ();
	static int _lastID;
	static readonly JsonSerializerOptions _messageOptions = new () { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault };

	public readonly JsonSerializerOptions JsonOptions;

	/// <summary>A message that is not a call or its result (read on the channel's thread).</summary>
	public event Action<Message> MessageReceived;

	/// <summary>Raised once, when the other side has gone away (its end of the streams closed).</summary>
	public event Action Closed;

	public bool IsClosed { get; private set; }

	public ProcessChannel (Stream input, Stream output)
	{
		_reader = new StreamReader (input, new UTF8Encoding (false));
		_output = output;
		JsonOptions = new JsonSerializerOptions { Converters = { new ProxyConverterFactory (this), new TypeConverter () } };
	}

	/// <summary>Reads messages until the other side goes away; calls on this side's objects run on the thread pool.</summary>
	public void ReceiveLoop ()
	{
		try
		{
			while (_reader.ReadLine () is string line)
			{
				Message message;
				// A line that isn't a message (something that wrote to the stream past the channel) is skipped.
				try { message = JsonSerializer.Deserialize<Message> (line); }
				catch (JsonException) { continue; }
				if (message == null) continue;
				switch (message.Kind)
				{
					case "call": Task.Run (() => Send (Invoke (message))); break;
					case "result": if (_pendingCalls.TryRemove (message.ID, out var call)) call.SetResult (message); break;
					case "release": _objects.TryRemove (message.ObjectID, out _); break;
					default: MessageReceived?.Invoke (message); break;
				}
			}
		}
		catch (IOException) { }
		catch (ObjectDisposedException) { }
		finally
		{
			IsClosed = true;
			foreach (var id in _pendingCalls.Keys)
				if (_pendingCalls.TryRemove (id, out var call))
					call.TrySetException (new NoDomainException ());
			Closed?.Invoke ();
		}
	}

	/// <summary>Sends a message whose Data is the value given, written as JSON.</summary>
	public void Send (string kind, object data) => Send (new Message { Kind = kind, Data = ToJson (data, data?.GetType () ?? typeof (object)) });

	public void Send (Message message)
	{
		var line = JsonSerializer.SerializeToUtf8Bytes (message, _messageOptions);
		lock (_sendLock)
		{
			if (IsClosed) return;
			try
			{
				_output.Write (line);
				_output.WriteByte ((byte)'\n');
				_output.Flush ();
			}
			catch (IOException) { }
			catch (ObjectDisposedException) { }
		}
	}

	public JsonElement ToJson (object value, Type type) => JsonSerializer.SerializeToElement (value, type, JsonOptions);

	public T FromJson<T> (JsonElement? json) => json is { } j ? j.Deserialize<T> (JsonOptions) : default;

	/// <summary>Puts an object in the table that the other side calls into; returns its ID.</summary>
	public int Register (object target, Type asInterface, int id)
	{
		_objects[id] = (target, asInterface);
		return id;
	}

	public static int NewID () => Interlocked.Increment (ref _lastID);

	/// <summary>Takes an object out of the table of this side, or (remote) tells the other side to take it out of its table.</summary>
	public void Release (int objectID, bool remote)
	{
		if (remote) Send (new Message { Kind = "release", ObjectID = objectID });
		else _objects.TryRemove (objectID, out _);
	}

	/// <summary>Calls a method on an object of the other side and waits for the result.</summary>
	public object Call (int objectID, MethodInfo method, object[] args)
	{
		if (IsClosed) throw new NoDomainException ();
		var parameters = method.GetParameters ();
		var message = new Message
		{
			Kind = "call", ID = NewID (), ObjectID = objectID, Name = method.Name,
			Data = ToJson (parameters.Select ((p, i) => ToJson (args[i], p.ParameterType)).ToArray (), typeof (JsonElement[]))
		};
		var pending = new TaskCompletionSource<Message> (TaskCreationOptions.RunContinuationsAsynchronously);
		_pendingCalls[message.ID] = pending;
		Send (message);
		if (IsClosed && _pendingCalls.TryRemove (message.ID, out _)) throw new NoDomainException ();
		var result = pending.Task.GetAwaiter ().GetResult ();
		if (result.Error != null)
			throw result.Name == nameof (ObjectDisposedException) ? new ObjectDisposedException (method.DeclaringType.Name, result.Error) : new Exception (result.Error);
		return method.ReturnType == typeof (void) ? null : result.Data?.Deserialize (method.ReturnType, JsonOptions);
	}

	/// <summary>Runs a call of the other side on an object of this side and gives the message of its result.</summary>
	Message Invoke (Message call)
	{
		var result = new Message { Kind = "result", ID = call.ID };
		try
		{
			if (!_objects.TryGetValue (call.ObjectID, out var entry))
				throw new ObjectDisposedException (call.Name, "The object has been disconnected.");
			var method = entry.Interface.GetMethod (call.Name);
			var json = FromJson<JsonElement[]> (call.Data);
			var args = method.GetParameters ().Select ((p, i) => json[i].Deserialize (p.ParameterType, JsonOptions)).ToArray ();
			var value = method.Invoke (entry.Target, args);
			if (method.ReturnType != typeof (void)) result.Data = ToJson (value, method.ReturnType);
		}
		catch (Exception ex)
		{
			var inner = ex is TargetInvocationException { InnerException: { } ie } ? ie : ex;
			result.Error = inner.Message;
			result.Name = inner.GetType ().Name;
		}
		return result;
	}

	/// <summary>One message: a call (Name, ObjectID, Data = the arguments), its result (Data or Error), or another kind with its Data.</summary>
	public class Message
	{
		public string Kind { get; set; }
		public int ID { get; set; }
		public int ObjectID { get; set; }
		public string Name { get; set; }
		public JsonElement? Data { get; set; }
		public string Error { get; set; }
	}

	/// <summary>Writes a proxy as the ID of its object (putting a local object in this side's table) and reads it back as a proxy of the other side's object.</summary>
	class ProxyConverterFactory (ProcessChannel channel) : JsonConverterFactory
	{
		public override bool CanConvert (Type type) => type.IsGenericType && type.GetGenericTypeDefinition () == typeof (Proxy<>);

		public override JsonConverter CreateConverter (Type type, JsonSerializerOptions options) =>
			(JsonConverter)Activator.CreateInstance (typeof (ProxyConverter<>).MakeGenericType (type.GetGenericArguments ()), channel);
	}

	class ProxyConverter<T> (ProcessChannel channel) : JsonConverter<Proxy<T>> where T : class
	{
		public override Proxy<T> Read (ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) => new Proxy<T> (channel, reader.GetInt32 ());

		public override void Write (Utf8JsonWriter writer, Proxy<T> proxy, JsonSerializerOptions options) => writer.WriteNumberValue (proxy.MarshalTo (channel));
	}

	/// <summary>A type goes by its assembly-qualified name; one that this side can't load reads as object.</summary>
	class TypeConverter : JsonConverter<Type>
	{
		public override Type Read (ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
			Type.GetType (reader.GetString (), false) ?? typeof (object);

		public override void Write (Utf8JsonWriter writer, Type type, JsonSerializerOptions options) => writer.WriteStringValue (type.AssemblyQualifiedName);
	}
}
