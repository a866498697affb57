/*
 * Wraps a method found through debugger metadata so it can be invoked inside the debuggee by a
 * func-eval. It keeps the target value for instance calls and an optional closed generic declaring
 * type. Eval gets the function from the module by metadata token. For a parameterless, non-generic
 * call whose metadata names a backing field, it reads that field straight from the target.
 * Otherwise it boxes simple value-type targets and calls the function with the target prepended to
 * the arguments. A failed box, a missing eval or a timeout gives null.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Debugging.CorDebug;
using Microsoft.Debugging.CorMetadata;
using Microsoft.Debugging.MdbgEngine;
using ICSharpCode.NRefactory.MetaData;
using System.Runtime.InteropServices;

namespace LINQPad.ExecutionModel.Debugging
{


// For static: MethodInfo + declaring type
// Type reference for reified generic methods
// For instance method: target object + method

class ClosedMethod
{
	public readonly MDbgValue MValue;
	public readonly MethodInfo Method;
	public readonly CorType ClosedDeclaringType;
	public readonly bool IsAccessible;

	MetadataMethodInfo MetadataMethodInfo => Method as MetadataMethodInfo;
	DebugMethodInfo DebugMethodInfo => Method as DebugMethodInfo;
	CorModule CorModule => MetadataMethodInfo != null ? MetadataMethodInfo.CorModule : DebugMethodInfo.DebugModule.CorModule;

	public ClosedMethod(MDbgValue mValue, MetadataMethodInfo method, CorType closedDeclaringType = null, bool? isAccessible = null)
		: this(mValue, (MethodInfo)method, closedDeclaringType)
	{
		// Callers may override accessibility; otherwise it follows the method's public flag.
		IsAccessible = isAccessible ?? method.IsPublic;
	}

	public ClosedMethod(MDbgValue mValue, DebugMethodInfo method, CorType closedDeclaringType = null)
		: this(mValue, (MethodInfo)method, closedDeclaringType)
	{
		IsAccessible = method.IsPublic;
	}

	public int FuncEvalTimeout = 5000;
	ClosedMethod(MDbgValue mValue, MethodInfo method, CorType closedDeclaringType)
	{
		// Instance methods need a non-null target, since Eval prepends it as the first calling
		// argument.
		if (!method.IsStatic && (mValue == null || mValue.IsNull))
			throw new InvalidOperationException("Null reference error");

		MValue = mValue;
		Method = method;
		ClosedDeclaringType = closedDeclaringType;
	}

	public CorFunction GetCorFunction()
	{
		try
		{
			return CorModule.GetFunctionFromToken(Method.MetadataToken);
		}
		catch (COMException)
		{
			// A COM failure while resolving the token yields null, which Eval turns into an
			// exception.
			return null;
		}
	}

	public CorType[] GetTypeParameters()
	{
		if (ClosedDeclaringType != null)
			return ClosedDeclaringType.TypeParameters.Cast<CorType>().ToArray();
		else
			return new CorType[0];
	}

	public async Task<CorValue> Eval(DebugProcess debugProcess, CancellationToken cancelToken, params CorValue[] args)
	{
		// Methods of types with thread affinity are refused on the bespoke func-eval thread unless
		// the active thread currently holds an exception.
		if (Method.DeclaringType != null && DebugProcess.DoesTypeHaveThreadAffinity(Method.DeclaringType.FullName)
			&& debugProcess.FuncEvalThread == debugProcess.BespokeFuncEvalThread
			&& (debugProcess.ActiveThread == null
			|| debugProcess.ActiveThread.MDbgThread.CurrentException == null))
		{
			throw new DebuggerUnsafePointException();
		}

		var funcToken = GetCorFunction();

		if (funcToken == null)
			throw new Exception("Cannot obtain function token");

		if (args == null)
			args = new CorValue[0];

		CorType[] typeParams = GetTypeParameters();

		if (typeParams.Length == 0 && args.Length == 0
			&& Method.GetParameters().Length == 0)
		{
			uint backingToken = 0;

			if (MetadataMethodInfo != null)
			{
				// The lookup result is cached on the metadata object, where 0 records that no
				// backing field was found or the lookup failed.
				if (!MetadataMethodInfo.BackingFieldToken.HasValue)
				{
					try
					{
						MetadataMethodInfo.BackingFieldToken = DebugMethodInfo.GetBackingFieldToken(funcToken) ?? 0;
					}
					catch (COMException)
					{
						MetadataMethodInfo.BackingFieldToken = 0;
					}
				}

				backingToken = MetadataMethodInfo.BackingFieldToken.Value;
			}
			else
				backingToken = DebugMethodInfo.BackingFieldToken;

			if (backingToken != 0)
			{
				var fld = Method.DeclaringType
					.GetFields()
					.FirstOrDefault(f => f.MetadataToken == backingToken);

				if (fld != null && MValue != null)
					return MValue.GetField(fld.Name)?.CorValue;
			}
		}

		CorValue cv = null;

		if (MValue != null)
		{
			cv = MValue.CorValue;

			// Simple value types are boxed before being passed; a failed box returns null.
			if (cv.Type.IsSimpleValueType())
				cv = await cv.Box(debugProcess, cancelToken);

			if (cv == null)
				return null;
		}

		using (var eval = debugProcess.CreateEval("Method: " + Method.Name, cancelToken))
		{
			if (eval == null)
				return null;

			CorValue[] callingArgs;

			if (Method.IsStatic)
				callingArgs = args;
			else
				callingArgs = args.Prepend(cv).ToArray();

			eval.CorEval.CallParameterizedFunction(funcToken, typeParams, callingArgs);

			// If the eval does not complete within FuncEvalTimeout (5000 by default), null is
			// returned.
			if (!await eval.Await(FuncEvalTimeout))
				return null;

			return eval.CorEval.Result;
		}
	}

	public override string ToString()
	{
		return Method.Name;
	}
}


}
