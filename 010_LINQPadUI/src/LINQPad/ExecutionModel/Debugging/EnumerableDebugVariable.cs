/*
 * Meta node named "Results View" whose value is set once, at construction, to an
 * EnumerableDebugValue over the given debuggee value and refresh delegate.
 */
#nullable enable

using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Debugging.MdbgEngine;

namespace LINQPad.ExecutionModel.Debugging;

internal class EnumerableDebugVariable : SyncDebugVariable
{
	public override byte TypeSortKey
	{
		get { return 2; }
	}

	public override string InstanceSortKey
	{
		get { return Name; }
	}

	public EnumerableDebugVariable(DebugProcess debugProcess, MDbgValue mValue, Func<CancellationToken, Task<MDbgValue?>> refreshFunc) :
		base(debugProcess, "Results View")
	{
		// IsMeta marks the node as a synthetic grouping rather than a real member.
		IsMeta = true;
		SetDebugValue(new EnumerableDebugValue(debugProcess, this, mValue, refreshFunc));
	}
}
