namespace LINQPad.AI;

/// <summary>
/// A log of one AI exchange: headed values, in order, with their time, and the exchanges that were logged whole
/// (model, heading and messages). The callback, when given, sees each headed value as it is logged.
/// </summary>
public class AILog
{
	readonly List<(DateTime Time, string Heading, object Value)> _entries = new();
	readonly Action<string, object> _onLog;

	/// <summary>The exchanges added, in order.</summary>
	public List<AILogItem> Items { get; } = new();

	/// <summary>When an exchange was last added.</summary>
	public DateTime LastSave { get; set; }

	public AILog (Action<string, object> onLog = null) => _onLog = onLog;

	public void Log (string heading, object value)
	{
		lock (_entries) _entries.Add ((DateTime.Now, heading, value));
		_onLog?.Invoke (heading, value);
	}

	public void Add (AILogItem item)
	{
		lock (Items) Items.Add (item);
	}
}

/// <summary>One logged exchange: the model (and how long it took), what it was for, and the messages sent and received.</summary>
public record AILogItem (string Model, string Heading, IEnumerable<ChatMessage> Messages);
