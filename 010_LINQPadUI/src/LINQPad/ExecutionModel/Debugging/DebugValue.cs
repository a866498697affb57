#nullable enable

using Microsoft.Debugging.MdbgEngine;

namespace LINQPad.ExecutionModel.Debugging;

/// <summary>
/// The value of a debugger variable: a value of the debuggee (read again through the refresh function once the
/// process has stopped since), or a text in its place (an error, a timeout). The subclasses give the members of
/// objects, the items of arrays and sequences.
/// </summary>
internal class DebugValue
{
	protected readonly DebugProcess _debugProcess;
	protected readonly Func<CancellationToken, Task<MDbgValue?>>? _refreshFunc;
	MDbgValue? _mValue;
	int _stopCount;

	public readonly DebugVariable Variable;
	/// <summary>What is shown instead of a value (an error or a message); null for a value.</summary>
	public readonly string? Text;

	public bool InError { get; protected set; }
	public bool IsArray { get; protected set; }
	public bool IsComplex { get; protected set; }
	public string? TypeName { get; protected set; }

	internal MDbgValue? MValue => _mValue;

	public DebugValue (DebugProcess debugProcess, DebugVariable variable, MDbgValue? mValue, Func<CancellationToken, Task<MDbgValue?>>? refreshFunc)
	{
		_debugProcess = debugProcess;
		Variable = variable;
		_mValue = mValue;
		_refreshFunc = refreshFunc;
		_stopCount = debugProcess.TotalStopCount;
		PopulateEagerProps (mValue, false);
	}

	public DebugValue (DebugProcess debugProcess, DebugVariable variable, string text)
	{
		_debugProcess = debugProcess;
		Variable = variable;
		Text = text;
		InError = true;
	}

	public static DebugValue Create (DebugProcess debugProcess, DebugVariable variable, MDbgValue mValue, Func<CancellationToken, Task<MDbgValue?>> refreshFunc)
	{
		if (mValue.ErrorMessage != null || mValue.IsNull) return new DebugValue (debugProcess, variable, mValue, refreshFunc);
		if (mValue.IsArrayType) return new ArrayDebugValue (debugProcess, variable, mValue, refreshFunc!);
		if (IsSpanOrMemory (mValue.TypeName)) return new SpanOrMemoryDebugValue (debugProcess, variable, mValue, refreshFunc!);
		if (mValue.IsComplexType) return new ComplexDebugValue (debugProcess, variable, mValue, refreshFunc!);
		return new DebugValue (debugProcess, variable, mValue, refreshFunc);
	}

	/// <summary>A value that is read again by evaluating its variable again (a property, an expression).</summary>
	public static DebugValue Create (DebugProcess debugProcess, DebugVariable variable, MDbgValue mValue, Func<CancellationToken, Task<DebugValue?>> refreshFunc) =>
		Create (debugProcess, variable, mValue, async ct => (await refreshFunc (ct))?.MValue);

	/// <summary>System.Span`1, ReadOnlySpan`1, Memory`1, ReadOnlyMemory`1: shown by their items (through ToArray).</summary>
	static bool IsSpanOrMemory (string? typeName) =>
		typeName != null && typeName.StripTypeParamNumbers ().Split ('<')[0] is "System.Span" or "System.ReadOnlySpan" or "System.Memory" or "System.ReadOnlyMemory";

	/// <summary>The value as of the process's current stop (null if it can't be had again).</summary>
	protected async Task<MDbgValue?> GetMValue (CancellationToken ct)
	{
		if (_stopCount != _debugProcess.TotalStopCount && _refreshFunc != null)
		{
			_stopCount = _debugProcess.TotalStopCount;
			_mValue = await _refreshFunc (ct);
			ClearCache ();
			PopulateEagerProps (_mValue, true);
		}
		return _mValue;
	}

	protected virtual void ClearCache () { }

	/// <summary>The properties that are known without evaluating anything in the debuggee.</summary>
	protected virtual void PopulateEagerProps (MDbgValue? mValue, bool update)
	{
		InError = mValue?.ErrorMessage != null;
		IsArray = mValue != null && !mValue.IsNull && mValue.IsArrayType;
		IsComplex = mValue != null && !mValue.IsNull && mValue.IsComplexType;
		TypeName = mValue == null || mValue.CorValue == null ? null : mValue.TypeName;
	}

	protected virtual Task<DebugVariable[]?> GetSubItems (CancellationToken cancelToken) => Task.FromResult<DebugVariable[]?> ([]);

	/// <summary>The members or items to show under the value.</summary>
	public Task<DebugVariable[]?> GetSubItemsSafe (CancellationToken cancelToken)
	{
		DebugProcess.AssertSafe ();
		return _debugProcess.EvalOnDebugger ("GetSubItems", (DebugVariable[]?)null, ct =>
		{
			var cts = CancellationTokenSource.CreateLinkedTokenSource (ct, cancelToken);
			var task = GetSubItems (cts.Token);
			task.ContinueWith (_ => cts.Dispose (), TaskScheduler.Default);
			return task;
		});
	}

	/// <summary>The value as text (its ToString in the debuggee where it has one).</summary>
	public Task<string?> GetTextSafe (CancellationToken cancelToken)
	{
		DebugProcess.AssertSafe ();
		if (Text != null) return Task.FromResult<string?> (Text);
		return _debugProcess.EvalOnDebugger ("GetText", (string?)null, async ct =>
		{
			using var cts = CancellationTokenSource.CreateLinkedTokenSource (ct, cancelToken);
			return await GetMValue (ct) is { } mv ? await mv.GetPrettyString (_debugProcess, cts.Token).DebuggerUnsafeErrorToText () : null;
		});
	}

	public override string ToString () => Variable.Name + " = " + (Text ?? TypeName);
}
