/*
 * Meta node that groups members of a debuggee object under a caller-chosen label. Its value is a
 * ComplexDebugValue over the same object, filtered by the optional public and static flags. The
 * type sort key is supplied by the caller and instances sort by label.
 */
#nullable enable

using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using ClrDebug;
using Microsoft.Debugging.MdbgEngine;

namespace LINQPad.ExecutionModel.Debugging;

internal class MemberAccessGroupDebugVariable : SyncDebugVariable
{
	private readonly byte _typeSortKey;

	public override byte TypeSortKey
	{
		get { return _typeSortKey; }
	}

	public override string InstanceSortKey
	{
		get { return Name; }
	}

	public MemberAccessGroupDebugVariable(DebugProcess debugProcess, MDbgValue mValue, Func<CancellationToken, Task<MDbgValue>> refreshFunc, string text, byte typeSortKey, bool? includePublic = null, bool? includeStatic = null)
		: base(debugProcess, text)
	{
		_typeSortKey = typeSortKey;

		IsMeta = true;
		SetDebugValue(new ComplexDebugValue(debugProcess, this, mValue, refreshFunc, includePublic, includeStatic));
	}
}
