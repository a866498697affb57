#nullable enable

using Microsoft.Debugging.MdbgEngine;

namespace LINQPad.ExecutionModel.Debugging;

/// <summary>A thread of the paused query process: its frames (read again after each stop) and the frame the user looks at.</summary>
internal class DebugThread
{
	readonly DebugProcess _debugProcess;
	MDbgFrame[]? _rawFrames;
	DebugFrame[]? _stack;
	int _stopCount = -1;
	DebugFrame? _activeFrame;

	public readonly MDbgThread MDbgThread;
	public readonly string Name;

	public DebugThread (DebugProcess debugProcess, MDbgThread mThread, string? name = null)
	{
		_debugProcess = debugProcess;
		MDbgThread = mThread;
		Name = name ?? "Thread " + mThread.Id;
	}

	/// <summary>The query process keeps no thread of its own for evaluations: they run on the thread the user looks at.</summary>
	public bool IsBespokeFuncEval => false;

	/// <summary>A thread of the program's channel to the host, not of the query.</summary>
	public bool IsInfrastructure => Stack.Any (f => f.IsThreadPurelyForLINQPadInfrastructure);

	/// <summary>The engine's frames, top first, as of the last stop.</summary>
	public MDbgFrame[] RawFrames
	{
		get
		{
			Refresh ();
			return _rawFrames!;
		}
	}

	public DebugFrame[] Stack
	{
		get
		{
			Refresh ();
			return _stack ??= _rawFrames!.Select ((f, i) => new DebugFrame (_debugProcess, this, f, i, _rawFrames!.Length - i - 1)).ToArray ();
		}
	}

	/// <summary>The frame the user chose, else the topmost frame of the query's own code, else the top frame.</summary>
	public DebugFrame? ActiveFrame => _activeFrame is { } f && Stack.Contains (f) ? f
		: Stack.FirstOrDefault (f => f.SourcePosition?.IsUserCode == true) ?? Stack.FirstOrDefault ();

	public Task SetActiveFrameSafe (DebugFrame frame)
	{
		DebugProcess.AssertSafe ();
		_activeFrame = frame;
		frame.InvalidateVariables ();
		return Task.CompletedTask;
	}

	void Refresh ()
	{
		if (_stopCount == _debugProcess.TotalStopCount) return;
		_stopCount = _debugProcess.TotalStopCount;
		_rawFrames = MDbgThread.Frames.ToArray ();
		_stack = null;
	}

	public override string ToString () => Name;
}
