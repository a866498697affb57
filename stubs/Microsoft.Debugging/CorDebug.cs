// Stands in for MDbg's CorDebug wrappers (namespace Microsoft.Debugging.CorDebug) over the runtime's ICorDebug
// objects: values, types, classes, modules, functions, evaluations, threads, frames and the process. Each wraps a
// raw object that only the runtime's debugging engine hands out; that engine is not rebuilt, so no such object is
// ever made here (the constructors are internal) and what would ask the engine fails with EngineUnavailable.
using System;
using System.Collections;
using ClrDebug;
using Microsoft.Debugging.MdbgEngine;

namespace Microsoft.Debugging.CorDebug
{
	public class CorValue
	{
		internal CorValue (ICorDebugValue raw) => Raw = raw;

		/// <summary>The runtime's own value object, which callers test for the interfaces it has.</summary>
		public ICorDebugValue Raw { get; }
		public CorElementType Type => throw MDbgEngine.EngineUnavailable ();
		public CorType ExactType => throw MDbgEngine.EngineUnavailable ();
		public bool IsNullReference => Raw is ICorDebugReferenceValue && CastToReferenceValue ().IsNull;

		public CorValue Dereference () => throw MDbgEngine.EngineUnavailable ();
		public CorValue Unbox () => throw MDbgEngine.EngineUnavailable ();
		public object GetPrimitiveValue () => throw MDbgEngine.EngineUnavailable ();
		public CorObjectValue CastToObjectValue () => throw MDbgEngine.EngineUnavailable ();
		public CorReferenceValue CastToReferenceValue () => throw MDbgEngine.EngineUnavailable ();
		public CorGenericValue CastToGenericValue () => throw MDbgEngine.EngineUnavailable ();
		public CorArrayValue CastToArrayValue () => throw MDbgEngine.EngineUnavailable ();
		public CorStringValue CastToStringValue () => throw MDbgEngine.EngineUnavailable ();
		public CorHeapValue CastToHeapValue () => throw MDbgEngine.EngineUnavailable ();
	}

	public class CorObjectValue : CorValue
	{
		internal CorObjectValue (ICorDebugValue raw) : base (raw) { }
		public CorClass Class => throw MDbgEngine.EngineUnavailable ();
		public bool IsValueClass => throw MDbgEngine.EngineUnavailable ();
		public CorValue GetFieldValue (CorClass managedClass, int fieldToken) => throw MDbgEngine.EngineUnavailable ();
	}

	public class CorReferenceValue : CorValue
	{
		internal CorReferenceValue (ICorDebugValue raw) : base (raw) { }
		public new bool IsNull => throw MDbgEngine.EngineUnavailable ();
		public ulong Value => throw MDbgEngine.EngineUnavailable ();
		public new CorValue Dereference () => throw MDbgEngine.EngineUnavailable ();
	}

	public class CorHeapValue : CorValue
	{
		internal CorHeapValue (ICorDebugValue raw) : base (raw) { }
		public CorHandleValue CreateHandle (CorDebugHandleType type) => throw MDbgEngine.EngineUnavailable ();
	}

	public class CorHandleValue : CorReferenceValue
	{
		internal CorHandleValue (ICorDebugValue raw) : base (raw) { }
	}

	public class CorGenericValue : CorValue
	{
		internal CorGenericValue (ICorDebugValue raw) : base (raw) { }
		public object GetValue () => throw MDbgEngine.EngineUnavailable ();
		public byte[] GetValueAsByteArray () => throw MDbgEngine.EngineUnavailable ();
		public void SetValueAsByteArray (byte[] value) => throw MDbgEngine.EngineUnavailable ();
		public void SetValue (object value) => throw MDbgEngine.EngineUnavailable ();
	}

	public class CorArrayValue : CorValue
	{
		internal CorArrayValue (ICorDebugValue raw) : base (raw) { }
		public int[] GetDimensions () => throw MDbgEngine.EngineUnavailable ();
		public CorValue GetElementAtPosition (int position) => throw MDbgEngine.EngineUnavailable ();
	}

	public class CorStringValue : CorValue
	{
		internal CorStringValue (ICorDebugValue raw) : base (raw) { }
		public string String => throw MDbgEngine.EngineUnavailable ();
	}

	public class CorType
	{
		internal CorType () { }
		public IEnumerable TypeParameters => throw MDbgEngine.EngineUnavailable ();
		public CorType Base => throw MDbgEngine.EngineUnavailable ();
		public CorClass Class => throw MDbgEngine.EngineUnavailable ();
		public CorValue GetStaticFieldValue (int fieldToken, CorFrame frame) => throw MDbgEngine.EngineUnavailable ();
	}

	public class CorClass
	{
		internal CorClass () { }
		public CorModule Module => throw MDbgEngine.EngineUnavailable ();
		public int Token => throw MDbgEngine.EngineUnavailable ();
		public CorType GetParameterizedType (CorElementType elementType, CorType[] typeArguments) => throw MDbgEngine.EngineUnavailable ();
	}

	public class CorModule
	{
		internal CorModule () { }
		public CorAssembly Assembly => throw MDbgEngine.EngineUnavailable ();
		public CorFunction GetFunctionFromToken (int methodToken) => throw MDbgEngine.EngineUnavailable ();
		public CorClass GetClassFromToken (int typeToken) => throw MDbgEngine.EngineUnavailable ();
	}

	public class CorAssembly
	{
		internal CorAssembly () { }
		public string Name => throw MDbgEngine.EngineUnavailable ();
		public CorAppDomain AppDomain => throw MDbgEngine.EngineUnavailable ();
	}

	public class CorAppDomain
	{
		internal CorAppDomain () { }
	}

	public class CorFunction
	{
		internal CorFunction () { }
		public CorModule Module => throw MDbgEngine.EngineUnavailable ();
		/// <summary>The function's IL body.</summary>
		public byte[] GetILCode () => throw MDbgEngine.EngineUnavailable ();
	}

	public class CorEval
	{
		internal CorEval () { }
		public CorValue Result => throw MDbgEngine.EngineUnavailable ();
		public void CallFunction (CorFunction function, CorValue[] args) => throw MDbgEngine.EngineUnavailable ();
		public void CallParameterizedFunction (CorFunction function, CorType[] typeArgs, CorValue[] args) => throw MDbgEngine.EngineUnavailable ();
		public void NewParameterizedObjectNoConstructor (CorClass managedClass, CorType[] typeArgs) => throw MDbgEngine.EngineUnavailable ();
		public CorValue CreateValue (CorElementType type, CorClass managedClass) => throw MDbgEngine.EngineUnavailable ();
		public void Abort () => throw MDbgEngine.EngineUnavailable ();
		public void RudeAbort () => throw MDbgEngine.EngineUnavailable ();
	}

	public class CorThread
	{
		internal CorThread () { }
		public CorDebugThreadState DebugState { get => throw MDbgEngine.EngineUnavailable (); set => throw MDbgEngine.EngineUnavailable (); }
		public bool IsAtSafePoint => throw MDbgEngine.EngineUnavailable ();
		public CorEval CreateEval () => throw MDbgEngine.EngineUnavailable ();
	}

	public class CorFrame
	{
		internal CorFrame () { }
		public bool? IsParent => throw MDbgEngine.EngineUnavailable ();
		public bool? IsChild => throw MDbgEngine.EngineUnavailable ();
		public bool? IsUnwinding => throw MDbgEngine.EngineUnavailable ();
	}

	public class CorProcess
	{
		internal CorProcess () { }
		public void SetAllThreadsDebugState (CorDebugThreadState state, CorThread exceptThisThread) => throw MDbgEngine.EngineUnavailable ();
	}
}
