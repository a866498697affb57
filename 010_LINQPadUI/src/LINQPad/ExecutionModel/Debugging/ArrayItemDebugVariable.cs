/*
 * Represents one element of a debuggee array as an asynchronously loaded debug variable. Its name
 * is built from the element's indexes, for example "[1,2]". Its value comes from a refresh
 * delegate supplied by the caller, and that delegate is also handed on to the resulting
 * DebugValue.
 */
#nullable enable

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Debugging.MdbgEngine;

namespace LINQPad.ExecutionModel.Debugging;

internal class ArrayItemDebugVariable : AsyncDebugVariable
{
	public readonly int[] ChildArrayIndexes;
	readonly Func<CancellationToken, Task<MDbgValue?>> _refreshFunc;

	public override byte TypeSortKey => 1;

	/// <summary>
	/// Each index is padded to ten characters so that string ordering matches numeric ordering: [2]
	/// gives "         2" and [10] gives "        10", so [2] sorts before [10].
	/// </summary>
	public override string InstanceSortKey => string.Concat(ChildArrayIndexes.Select(i => i.ToString().PadLeft(10)));

	public ArrayItemDebugVariable(DebugProcess debugProcess, Func<CancellationToken, Task<MDbgValue?>> refreshFunc, params int[] childArrayIndexes) :
		base(debugProcess, "[" + string.Join(',', childArrayIndexes.Select(i => i.ToString())) + "]")
	{
		ChildArrayIndexes = childArrayIndexes;
		_refreshFunc = refreshFunc;
	}

	protected override async Task<DebugValue?> GetValueCore(CancellationToken cancelToken)
	{
		var mValue = await _refreshFunc(cancelToken).OnCancellation(null);
		// If the refresh delegate yields no debuggee value, the variable has no DebugValue.
		if (mValue == null) return null;
		return DebugValue.Create(_debugProcess, this, mValue, _refreshFunc);
	}
}
