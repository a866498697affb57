/*
 * Shows a property's value by running its getter in the debuggee. The display name drops the first
 * four characters of the method name, so "get_Count" becomes "Count". When the process has stopped
 * again since the method was last resolved, the method is refreshed before it is evaluated. The
 * result is wrapped in a DebugValue whose refresh re-runs this evaluation.
 */
#nullable enable

using System;
using System.Threading;
using System.Threading.Tasks;
using ClrDebug;

namespace LINQPad.ExecutionModel.Debugging;

internal class PropertyDebugVariable : AsyncDebugVariable
{
	ClosedMethod? _method;
	readonly Func<CancellationToken, Task<ClosedMethod?>> _refreshFunc;

	int _lastStopCount;
	bool _inFuncEval = false;

	public override byte TypeSortKey => 1;
	public override string InstanceSortKey => Name;

	public PropertyDebugVariable(DebugProcess debugProcess, ClosedMethod method, Func<CancellationToken, Task<ClosedMethod?>> refreshFunc) :
		base(debugProcess, method.Method.Name.Substring(4))
	{
		_method = method;
		_refreshFunc = refreshFunc;

		_lastStopCount = _debugProcess.TotalStopCount;
	}

	protected override async Task<DebugValue?> GetValueCore(CancellationToken cancelToken)
	{
		// Guards against re-entry while this property's getter is still being evaluated; the flag
		// is reset in the finally block.
		if (_inFuncEval)
			throw new InvalidOperationException("Already in FuncEval");

		_inFuncEval = true;

		try
		{
			if (cancelToken.IsCancellationRequested)
				return null;

			if (_debugProcess.FuncEvalThread == null)
				return Error("No FuncEval thread");

			if (_debugProcess.TotalStopCount != _lastStopCount)
			{
				// The stop count is recorded once the refresh succeeds. A refresh that fails or is
				// cancelled is therefore retried on the next call.
				var stopCount = _debugProcess.TotalStopCount;
				var newMethod = await _refreshFunc(cancelToken);

				if (cancelToken.IsCancellationRequested)
					return null;

				if (newMethod == null || newMethod.Method == null)
					return Error("Method no longer exists");
				else
				{
					_method = newMethod;
					_lastStopCount = stopCount;
				}
			}

			// TimedOut is cleared before each attempt, so an earlier timeout does not persist
			// after a successful evaluation.
			TimedOut = false;

			Microsoft.Debugging.CorDebug.CorValue? result;
			try
			{
				result = await _method.Eval(_debugProcess, cancelToken);
			}
			catch (Exception ex)
			{
				if (ex is TimeoutException)
				{
					// A cross-thread timeout is not flagged as TimedOut. Its message is shown as
					// the value instead of an error.
					TimedOut = !(ex is CrossThreadTimeoutException);
					return new DebugValue(_debugProcess, this, ex.Message);
				}

				// An unsafe-point failure is rethrown so the caller can handle it; every other
				// failure becomes an Error value.
				if (ex is DebuggerUnsafePointException)
					throw;

				return Error(ex.Message);
			}

			if (result == null)
				return null;

			var mv = new Microsoft.Debugging.MdbgEngine.MDbgValue(_debugProcess.Process, result);

			return DebugValue.Create(_debugProcess, this, mv, ct => GetValueCore(ct));
		}
		finally
		{
			_inFuncEval = false;
		}
	}
}
