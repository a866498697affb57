// Stands in for MDbg's engine (namespace Microsoft.Debugging.MdbgEngine): attaching to a process, its threads,
// frames, functions, breakpoints and values. The engine drives the runtime's debugging services, which are not
// rebuilt: MDbgEngine.Attach gives the process, whose breakpoint set takes breakpoints by file and line, but every
// request that reaches the runtime (binding a breakpoint, stopping, threads, modules …) reports that no debugging
// engine is available, so no thread or frame is ever made here. MDbgValue can also be made by the program itself
// (a named value, or an error text with no value).
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Debugging.CorDebug;
using Microsoft.Debugging.CorMetadata;

namespace Microsoft.Debugging.MdbgEngine
{
	public class MDbgException : Exception
	{
		public MDbgException (string message) : base (message) { }
	}

	public class MDbgValueException : MDbgException
	{
		public MDbgValueException (string message) : base (message) { }
	}

	public class MDbgOptions
	{
		public bool StopOnException { get; set; }
		public bool StopOnExceptionEnhanced { get; set; }
		public bool StopOnUnhandledException { get; set; }
		/// <summary>Stop (with a CrossThreadStopReason) when another thread needs to run while one thread is held for an evaluation.</summary>
		public bool StopOnCrossThreadEvents { get; set; }
	}

	public class MDbgEngine
	{
		public const string NoEngineMessage = "No debugging engine is available: the runtime's managed debugging services are not part of this build.";

		/// <summary>What every request to the (absent) debugging engine fails with.</summary>
		public static MDbgException EngineUnavailable () => new (NoEngineMessage);

		public MDbgOptions Options { get; } = new ();

		/// <summary>Attaches to a running .NET process (by its ID) through the runtime's debugging services (which its requests then reach).</summary>
		public MDbgProcess Attach (int processId) => new ();
	}

	public class MDbgProcess
	{
		internal MDbgProcess () { }
		public CorProcess CorProcess => throw MDbgEngine.EngineUnavailable ();
		public MDbgThreadCollection Threads => throw MDbgEngine.EngineUnavailable ();
		public MDbgModuleCollection Modules => throw MDbgEngine.EngineUnavailable ();
		public MDbgBreakpointCollection Breakpoints { get; } = new ();
		public IEnumerable<MDbgDebuggerVar> DebuggerVars => throw MDbgEngine.EngineUnavailable ();
		/// <summary>Why the process last stopped (a *StopReason object).</summary>
		public object StopReason => throw MDbgEngine.EngineUnavailable ();
		public bool IsRunning => throw MDbgEngine.EngineUnavailable ();
		public void Go () => throw MDbgEngine.EngineUnavailable ();
		public void AsyncStop () => throw MDbgEngine.EngineUnavailable ();
		public void Detach () => throw MDbgEngine.EngineUnavailable ();
		public MDbgFunction ResolveFunctionName (MDbgModule module, string className, string functionName) => throw MDbgEngine.EngineUnavailable ();
	}

	public class MDbgModuleCollection : IEnumerable<MDbgModule>
	{
		internal MDbgModuleCollection () { }
		public IEnumerator<MDbgModule> GetEnumerator () => throw MDbgEngine.EngineUnavailable ();
		IEnumerator IEnumerable.GetEnumerator () => GetEnumerator ();
		public MDbgModule Lookup (CorModule module) => throw MDbgEngine.EngineUnavailable ();
		public MDbgModule Lookup (string assemblyName) => throw MDbgEngine.EngineUnavailable ();
	}

	public class MDbgModule
	{
		internal MDbgModule () { }
		public CorModule CorModule => throw MDbgEngine.EngineUnavailable ();
		public CorMetadataImport Importer => throw MDbgEngine.EngineUnavailable ();
	}

	public class MDbgThreadCollection : IEnumerable<MDbgThread>
	{
		internal MDbgThreadCollection () { }
		public MDbgThread Active { get => throw MDbgEngine.EngineUnavailable (); set => throw MDbgEngine.EngineUnavailable (); }
		public bool HaveActive => throw MDbgEngine.EngineUnavailable ();
		public void InvalidateAllStacks () => throw MDbgEngine.EngineUnavailable ();
		public IEnumerator<MDbgThread> GetEnumerator () => throw MDbgEngine.EngineUnavailable ();
		IEnumerator IEnumerable.GetEnumerator () => GetEnumerator ();
	}

	public class MDbgThread
	{
		internal MDbgThread () { }
		public int Id => throw MDbgEngine.EngineUnavailable ();
		public CorThread CorThread => throw MDbgEngine.EngineUnavailable ();
		public bool HaveCurrentFrame => throw MDbgEngine.EngineUnavailable ();
		public MDbgFrame CurrentFrame => throw MDbgEngine.EngineUnavailable ();
		/// <summary>The exception the thread is throwing, or null.</summary>
		public MDbgValue CurrentException => throw MDbgEngine.EngineUnavailable ();
		public IEnumerable<MDbgFrame> Frames => throw MDbgEngine.EngineUnavailable ();
		public void InvalidateStackWalker () => throw MDbgEngine.EngineUnavailable ();
	}

	public class MDbgFrame
	{
		internal MDbgFrame () { }
		public CorFrame CorFrame => throw MDbgEngine.EngineUnavailable ();
		public MDbgFunction Function => throw MDbgEngine.EngineUnavailable ();
		public MDbgFrame NextUp => throw MDbgEngine.EngineUnavailable ();
		public bool IsManaged => throw MDbgEngine.EngineUnavailable ();
		public bool IsInfoOnly => throw MDbgEngine.EngineUnavailable ();
		public MDbgSourcePosition SourcePosition => throw MDbgEngine.EngineUnavailable ();
		/// <summary>Namespace.Type.Method of the frame's function.</summary>
		public string GetFullName () => throw MDbgEngine.EngineUnavailable ();
	}

	public class MDbgFunction
	{
		internal MDbgFunction () { }
		public CorFunction CorFunction => throw MDbgEngine.EngineUnavailable ();
		public MetadataMethodInfo MethodInfo => throw MDbgEngine.EngineUnavailable ();
		public MDbgValue[] GetArguments (MDbgFrame frame) => throw MDbgEngine.EngineUnavailable ();
		public MDbgValue[] GetActiveLocalVars (MDbgFrame frame) => throw MDbgEngine.EngineUnavailable ();
	}

	public class MDbgSourcePosition
	{
		internal MDbgSourcePosition () { }
		public uint IP { get; internal set; }
		public string Path { get; internal set; }
		public int StartLine { get; internal set; }
		public int StartColumn { get; internal set; }
		public int EndLine { get; internal set; }
		public int EndColumn { get; internal set; }
	}

	/// <summary>The process's breakpoints: each is added, then bound to the code at its line through the engine.</summary>
	public class MDbgBreakpointCollection : IEnumerable<MDbgBreakpoint>
	{
		readonly List<MDbgBreakpoint> _breakpoints = new ();
		internal MDbgBreakpointCollection () { }

		/// <summary>A breakpoint at the line (1-based) of the source file.</summary>
		public MDbgBreakpoint CreateBreakpoint (string fileName, int lineNumber)
		{
			var breakpoint = new MDbgBreakpoint (fileName, lineNumber);
			_breakpoints.Add (breakpoint);
			throw MDbgEngine.EngineUnavailable ();
		}

		public IEnumerator<MDbgBreakpoint> GetEnumerator () => _breakpoints.GetEnumerator ();
		IEnumerator IEnumerable.GetEnumerator () => GetEnumerator ();
	}

	public class MDbgBreakpoint
	{
		internal MDbgBreakpoint (string fileName, int lineNumber) => (FileName, LineNumber) = (fileName, lineNumber);
		public string FileName { get; }
		public int LineNumber { get; }
		public bool Enabled { get => throw MDbgEngine.EngineUnavailable (); set => throw MDbgEngine.EngineUnavailable (); }
		public bool IsBound => throw MDbgEngine.EngineUnavailable ();
	}

	/// <summary>A debugger variable such as $ex (the current exception) or $thread.</summary>
	public class MDbgDebuggerVar
	{
		internal MDbgDebuggerVar () { }
		public string Name { get; internal set; }
		public CorValue CorValue { get; internal set; }
		public CorValue Value => CorValue;
	}

	public class CrossThreadStopReason { internal CrossThreadStopReason () { } }
	public class AsyncStopStopReason { internal AsyncStopStopReason () { } }
	public class EvalCompleteStopReason
	{
		internal EvalCompleteStopReason () { }
		public CorEval Eval { get; internal set; }
	}

	/// <summary>
	/// A named value of the debuggee, or (with no value) an error text in its place. What the value holds is read
	/// through the debugging engine.
	/// </summary>
	public class MDbgValue
	{
		public MDbgValue (MDbgProcess process, CorValue value) : this (process, null, value) { }
		public MDbgValue (MDbgProcess process, string name, CorValue value) : this (process, name, value, null) { }
		public MDbgValue (MDbgProcess process, string name, CorValue value, string errorMessage)
		{
			Process = process;
			Name = name;
			CorValue = value;
			ErrorMessage = errorMessage;
		}

		public MDbgProcess Process { get; }
		public string Name { get; }
		public CorValue CorValue { get; }
		/// <summary>The text shown in place of a value that could not be had; null for a real value.</summary>
		public string ErrorMessage { get; }

		/// <summary>No value, or a null reference.</summary>
		public bool IsNull => CorValue == null || CorValue.IsNullReference;
		public bool IsComplexType => CorValue != null && CorValue.Type is ClrDebug.CorElementType.Class or ClrDebug.CorElementType.ValueType;
		public bool IsArrayType => CorValue != null && CorValue.Type is ClrDebug.CorElementType.Array or ClrDebug.CorElementType.SZArray;
		public string TypeName => CorValue == null ? null : throw MDbgEngine.EngineUnavailable ();

		public MDbgValue Dereference () => CorValue == null ? this : throw MDbgEngine.EngineUnavailable ();
		public MDbgValue Unbox () => CorValue == null ? this : throw MDbgEngine.EngineUnavailable ();
		public MDbgValue[] GetFields () => throw MDbgEngine.EngineUnavailable ();
		public MDbgValue GetField (string name) => throw MDbgEngine.EngineUnavailable ();
		public string InternalGetEnumString (CorObjectValue value, MetadataType type) => throw MDbgEngine.EngineUnavailable ();
	}
}
