/*
 * Wraps one stack frame from the MDbg debugging engine. The constructor records the frame's name,
 * parameter names, source position and infrastructure flags once; the underlying frame and its
 * locals are cached and loaded lazily. Cached data is tied to the process's TotalStopCount. When
 * the process has stopped again since the cache was filled, Validate re-fetches the raw frame by
 * its position counted from the bottom of the stack and drops the cached locals. GetLocalsSafe
 * builds the variable list on the debugger through EvalOnDebugger.
 */
using Microsoft.Debugging.CorDebug;
using Microsoft.Debugging.MdbgEngine;

using LINQPad.ExecutionModel.Serialization;
using LINQPad.Internal;

namespace LINQPad.ExecutionModel.Debugging;

/// <summary>
/// Thrown with a fixed default message when the debugged thread is not at a safe point.
/// </summary>
internal class DebuggerUnsafePointException : Exception, INonTrackedException
{
	public const string DefaultMessage = "(Thread not at safe point; try stepping)";

	public DebuggerUnsafePointException() : base(DefaultMessage) { }
}

internal class DebugFrame
{
	readonly DebugProcess _debugProcess;
	Task<DebugVariable[]>? _locals;
	MDbgValue[]? _mLocals;
	MDbgFrame? _mFrame;
	/// <summary>
	/// TotalStopCount at the time the cached frame and locals were taken; Validate and
	/// GetLocalsSafe compare against it.
	/// </summary>
	int _lastStopCount;

	public readonly DebugThread DebugThread;
	public readonly string FunctionName;        // Namespace.Type.Method; only null if function is null
	public readonly string? Parameters;
	public readonly bool IsInfoOnly, IsManaged;
	public readonly bool IsThreadPurelyForLINQPadInfrastructure;     // stack frame doesn't represent user code (but merely debugger server infrastructure)
	public readonly bool ShouldIgnoreCrossThreadNotifications;   // must not expose first chance exceptions etc.
	public readonly SourcePosition? SourcePosition;
	public readonly int IndexFromTop, IndexFromBottom;
	public readonly bool? IsParent, IsChild, IsUnwinding;

	internal MDbgFrame? MDbgFrame
	{
		get
		{
			Validate();
			return _mFrame;
		}
	}

	MDbgValue[]? MLocals
	{
		get
		{
			Validate();
			
			// Builds the list only once per stop, since Validate resets _mLocals to null after the
			// process stops again.
			if (_mFrame != null && _mLocals == null && _mFrame.Function is not null)
			{
				var args    = TryGetMDbgValues(() => _mFrame.Function.GetArguments(MDbgFrame!).ExpandTransparentIdentifiersAndClosures(), "arguments");
				var locals  = TryGetMDbgValues(() => _mFrame.Function.GetActiveLocalVars(MDbgFrame!).ExpandTransparentIdentifiersAndClosures(), "locals");
				// Adds debugger variables except $thread; $ex is kept only when it holds a
				// non-null reference.
				var exVar   = _debugProcess.Process.DebuggerVars.Where(v => v.Name != "$thread").Where(v => v.Name != "$ex" || (v.CorValue is not null && v.CorValue.CastToReferenceValue() is not null && !v.CorValue.CastToReferenceValue().IsNull)).Select(v => new MDbgValue(_debugProcess.Process, v.Name, v.Value, null));
				
				// Locals come first, then arguments, then debugger variables, and
				// compiler-generated names are removed. Grouping keeps the first entry per name,
				// so a local named x hides an argument also named x.
				_mLocals = locals.Concat(args).Concat(exVar).Where(v => !v.Name.IsCompilerGeneratedIdentifier()).GroupBy(v => v.Name).Select(v => v.First()).ToArray();
			}

			return _mLocals;

			IEnumerable<MDbgValue> TryGetMDbgValues(Func<IEnumerable<MDbgValue>> func, string description)
			{
				try
				{
					return func();
				}
				catch (Exception e)
				{
					// A failure becomes a single "(Error)" entry instead of an exception, so the
					// other category of values still appears.
					return [new MDbgValue(_debugProcess.Process, "(Error)", null, "Unable to get " + description + ": " + e.GetBaseException().Message)];
				}
			}
		}
	}

	// Ensure info wasn't stale
	void Validate()
	{
		if (DebugThread == null || _debugProcess.TotalStopCount == _lastStopCount) return;

		_lastStopCount = _debugProcess.TotalStopCount;
		var c = DebugThread.RawFrames;
		// Counts from the bottom of RawFrames: with 5 frames and IndexFromBottom 1 this takes
		// c[3]. If the stack now has too few frames, the frame becomes null.
		_mFrame = c != null && c.Length > IndexFromBottom ? c[c.Length - IndexFromBottom - 1] : null;
		_mLocals = null;
		_locals = null;
	}

	public bool IsActiveFrame => DebugThread?.ActiveFrame == this;

	internal DebugFrame(DebugProcess debugProcess, DebugThread? debugThread, MDbgFrame frame, int indexFromTop, int indexFromBottom)
	{
		// The thread may be null; Validate, IsActiveFrame and MakeActiveSafe all check for that.
		DebugThread = debugThread!;
		_debugProcess = debugProcess;
		_lastStopCount = debugProcess.TotalStopCount;
		_mFrame = frame;
		IndexFromTop = indexFromTop;
		IndexFromBottom = indexFromBottom;
		IsParent = frame.CorFrame?.IsParent;
		IsChild = frame.CorFrame?.IsChild;
		IsUnwinding = frame.CorFrame?.IsUnwinding;
		FunctionName = frame.GetFullName();

		if (frame.Function is { MethodInfo: not null })
		{
			try
			{
				Parameters = String.Join(", ", frame.Function.MethodInfo.GetParameters().Select(p => p.Name));
			}
			catch
			{
				// Usually only if function is from assembly compiled with older version of the runtime
			}
		}

		IsInfoOnly = frame.IsInfoOnly;
		IsManaged = frame.IsManaged;

		// Gives unmanaged info-only frames a readable name when the engine supplies none.
		if (IsInfoOnly && FunctionName == null && !frame.IsManaged)
			FunctionName = "(Unmanaged code)";

		if (frame.SourcePosition is MDbgSourcePosition mdbgpos)
		{
			var spath = debugProcess.IsSourceFilePath(mdbgpos.Path);
			var lineOffset = spath ? _debugProcess.LineOffset : 0;
			
			// Converts to zero-based lines and columns and removes LineOffset only for paths the
			// process recognises as source files. For example, StartLine 12 with LineOffset 5
			// becomes 6.
			SourcePosition = new SourcePosition{ IP = mdbgpos.IP, StartLine = mdbgpos.StartLine - 1 - lineOffset, StartColumn = mdbgpos.StartColumn - 1, EndLine = mdbgpos.EndLine - 1  - lineOffset, EndColumn = mdbgpos.EndColumn - 1, IsUserCode = spath, Path = mdbgpos.Path };
		}

		// Infrastructure flags are only computed for frames outside user code; user-code frames
		// keep both flags false.
		if (FunctionName != null && SourcePosition?.IsUserCode != true)
		{
			var serverType = typeof(ExecutionModel.Server).FullName;

			// Exclude server infrastructure methods for server-run processes
			IsThreadPurelyForLINQPadInfrastructure = FunctionName == serverType + ".GetAsyncTaskTrackingInfo" ||
			                                         FunctionName == serverType + ".GetStackTraces" ||
			                                         FunctionName.StartsWith(typeof(MutexFreeInPipe).FullName!) ||
			                                         FunctionName.StartsWith(typeof(DotNetInPipe).FullName!);

			ShouldIgnoreCrossThreadNotifications = IsThreadPurelyForLINQPadInfrastructure ||
			                                       FunctionName.StartsWith(typeof(MutexFreeOutPipe).FullName!) ||
			                                       FunctionName.StartsWith(typeof(DotNetOutPipe).FullName!) ||
			                                       (FunctionName.StartsWith("LINQPad") && FunctionName.EndsWith(".DisposeAsync"));
		}
	}

	/// <summary>
	/// Error placeholder: only FunctionName is set, and every other field keeps its default.
	/// </summary>
	internal DebugFrame(string errorMessage)
	{
		this.FunctionName = "(Error - " + errorMessage + ")";
	}

	public Task MakeActiveSafe() => DebugThread == null ? Task.CompletedTask : DebugThread.SetActiveFrameSafe(this);
	
	public Task<DebugVariable[]> GetLocalsSafe()
	{
		DebugProcess.AssertSafe();
		// Rebuilds when nothing is cached or the process has stopped since. Each value re-resolves
		// by name through FindLocal when it is asked for its data.
		if (_locals == null || _debugProcess.TotalStopCount != _lastStopCount)
			_locals = _debugProcess.EvalOnDebugger("PopulateLocals", (DebugVariable[])null!, _ => MLocals?.Select(mv => (DebugVariable)new DefaultDebugVariable(_debugProcess, mv, _ => Task.FromResult(FindLocal(mv.Name)))).ToArray())!;
		return _locals;
	}

	internal MDbgValue? FindLocal(string name) => MLocals?.FirstOrDefault(v => v.Name == name);
	/// <summary>
	/// The index follows the combined order of locals, then arguments, then debugger variables.
	/// </summary>
	internal MDbgValue? FindLocal(int index) => MLocals?[index];

	public ExpressionDebugVariable CreateExpressionVariable(string expression, bool catchErrors) => new(_debugProcess, expression, catchErrors);

	internal void InvalidateVariables() => _locals = null;

	/// <summary>
	/// Appends the instruction pointer in hex when it is nonzero, so an IP of 26 gives " 0x1A".
	/// </summary>
	public override string ToString() => (FunctionName ?? "(DebugFrame)") + (SourcePosition is not null and not { IP: 0 } ? " 0x" + SourcePosition.IP.ToString("X2") : "");
}

// File position has been trimmed appropriately for user code
class SourcePosition
{
	public uint IP;
	public string Path;
	public bool IsUserCode, IsTopmostUserCode;

	public int StartLine, StartColumn, EndLine, EndColumn;
}
