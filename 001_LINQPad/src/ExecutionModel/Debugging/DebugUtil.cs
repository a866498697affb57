using System.Collections;
using LINQPad.ExecutionModel.Serialization;

namespace LINQPad.ExecutionModel.Debugging;

/// <summary>
/// What the debugger calls inside the query process (by name, through an evaluation), and how the process's channel
/// to the host is laid so that the debugger can run evaluations while the process is stopped.
/// </summary>
public static class DebugUtil
{
	/// <summary>
	/// True when the channel's threads hold no locks (the mutex-free pipes): the debugger may then let those threads
	/// run during an evaluation while it holds the query's threads.
	/// </summary>
	public static bool IsIpcDebuggerSafe { get; set; } = true;

	/// <summary>The in-end of the query process's channel over that stream.</summary>
	public static Stream CreateInPipe (Stream input) => IsIpcDebuggerSafe ? new MutexFreeInPipe (input) : new DotNetInPipe (input);

	/// <summary>The out-end of the query process's channel over that stream.</summary>
	public static Stream CreateOutPipe (Stream output) => IsIpcDebuggerSafe ? new MutexFreeOutPipe (output) : new DotNetOutPipe (output);

	/// <summary>The items of a sequence (the debugger's "Results View"), at most 10,000 of them.</summary>
	public static object[] ToArray (IEnumerable sequence) => sequence.Cast<object> ().Take (10000).ToArray ();

	/// <summary>
	/// The text of a value that the debugger shows. On a thread other than the one that runs the query, a value whose
	/// type belongs to a thread (WPF, Windows Forms) shows its type name rather than run its ToString there.
	/// </summary>
	public static string ToString (object value, bool onOtherThread)
	{
		if (value == null) return null;
		var type = value.GetType ();
		if (onOtherThread && HasThreadAffinity (type)) return "{" + type.FullName + "}";
		return value.ToString ();
	}

	static bool HasThreadAffinity (Type type)
	{
		for (; type != null; type = type.BaseType)
			if (type.FullName is "System.Windows.Threading.DispatcherObject" or "System.Windows.Forms.Control") return true;
		return false;
	}
}
