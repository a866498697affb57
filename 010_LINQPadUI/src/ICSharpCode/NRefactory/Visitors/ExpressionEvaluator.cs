#nullable enable

using ClrDebug;
using ICSharpCode.NRefactory.Ast;
using Expression = ICSharpCode.NRefactory.Ast.Expression;
using ICSharpCode.NRefactory.MetaData;
using LINQPad;
using LINQPad.ExecutionModel.Debugging;
using Microsoft.Debugging.CorDebug;
using Microsoft.Debugging.MdbgEngine;

namespace ICSharpCode.NRefactory.Visitors;

/// <summary>A value of the debuggee with the application domain it lives in (the "this" of an evaluation).</summary>
internal class TypedValue (DebugAppDomain? appDomain, MDbgValue value)
{
	public readonly DebugAppDomain? AppDomain = appDomain;
	public readonly MDbgValue Value = value;
}

/// <summary>
/// Evaluates a C# expression (a watch, or the debugger's own "this.ToArray()") against the paused debuggee: locals,
/// arguments and "this" of a frame, fields, properties and methods of values, static members of types named in
/// full or through the query's namespaces, array items, literals, and the unary and binary operators on primitive
/// values (worked out here, then made a value of the debuggee).
/// </summary>
internal static class ExpressionEvaluator
{
	/// <summary>The expression's syntax tree; throws with the parser's messages when the text is not one expression.</summary>
	public static INode Parse (string code, SupportedLanguage language)
	{
		using var parser = ParserFactory.CreateParser (language, new StringReader (code));
		var expression = parser.ParseExpression ();
		if (expression == null) throw new FormatException ("Invalid expression: " + parser.Errors.ErrorOutput);
		return expression;
	}

	/// <summary>frame: whose locals the names mean (null: the active frame); thisValue: what "this" means, if not the frame's.</summary>
	public static MDbgValue Evaluate (INode code, DebugProcess debugProcess, string[] namespaces, CancellationToken cancelToken, DebugFrame? frame = null, TypedValue? thisValue = null)
	{
		var evaluator = new Evaluator (debugProcess, namespaces, cancelToken, frame ?? debugProcess.ActiveThread?.ActiveFrame, thisValue);
		return evaluator.ToDebuggee (evaluator.Eval ((Expression)code));
	}

	class Evaluator (DebugProcess process, string[] namespaces, CancellationToken cancelToken, DebugFrame? frame, TypedValue? thisValue)
	{
		/// <summary>An MDbgValue, a DebugType (a type's name, before a static member), or a primitive .NET value.</summary>
		public object? Eval (Expression e)
		{
			cancelToken.ThrowIfCancellationRequested ();
			return e switch
			{
				PrimitiveExpression p => p.Value,
				ParenthesizedExpression p => Eval (p.Expression),
				ThisReferenceExpression => thisValue?.Value ?? frame?.FindLocal ("this") ?? throw new InvalidOperationException ("'this' is not available here"),
				IdentifierExpression id => (object?)frame?.FindLocal (id.Identifier) ?? DebugType.Find (process, id.Identifier, namespaces)
					?? throw new InvalidOperationException ($"The name '{id.Identifier}' does not exist in the current context"),
				MemberReferenceExpression m => GetMember (Eval (m.TargetObject), m.MemberName),
				InvocationExpression { TargetObject: MemberReferenceExpression m } inv => Call (Eval (m.TargetObject), m.MemberName, inv.Arguments.Select (Eval).ToArray ()),
				IndexerExpression ix => Index (Eval (ix.TargetObject), ix.Indexes.Select (Eval).ToArray ()),
				UnaryOperatorExpression u => Unary (u.Op, ToPrimitive (Eval (u.Expression))),
				BinaryOperatorExpression b => Binary (b.Op, ToPrimitive (Eval (b.Left)), ToPrimitive (Eval (b.Right))),
				_ => throw new NotSupportedException ("Cannot evaluate " + e)
			};
		}

		object GetMember (object? target, string name)
		{
			if (target is DebugType type)
			{
				var field = type.GetStaticField (name);
				if (field != null) return new MDbgValue (process.Process, name, type.CorType.GetStaticFieldValue (field.MetadataToken, frame?.MDbgFrame?.CorFrame));
				return Call (type, "get_" + name, []);
			}
			var value = AsValue (target, name);
			return (object?)Util.Try (() => value.GetField (name)) ?? Call (value, "get_" + name, []);
		}

		object Call (object? target, string name, object?[] args)
		{
			var method = target is DebugType type
				? type.GetMethods ().Where (m => m.IsStatic && m.Name == name && m.GetParameters ().Length == args.Length).Select (m => new ClosedMethod (null, m, type.CorType)).FirstOrDefault ()
				: AsValue (target, name).GetMethods ().FirstOrDefault (m => !m.Method.IsStatic && m.Method.Name == name && m.Method.GetParameters ().Length == args.Length);
			if (method == null) throw new InvalidOperationException ($"No member '{name.Replace ("get_", "")}' that takes {args.Length} argument(s)");
			var corArgs = args.Select (a => ToDebuggee (a).CorValue).ToArray ();
			// The evaluation awaits the debuggee's stop events: it runs off this thread's synchronization context.
			var result = Task.Run (() => method.Eval (process, cancelToken, corArgs)).GetAwaiter ().GetResult ()
				?? throw new TimeoutException ("The evaluation of " + name + " did not complete");
			return new MDbgValue (process.Process, name, result);
		}

		object Index (object? target, object?[] indexes)
		{
			var value = AsValue (target, "[]");
			if (value.IsArrayType && indexes is [var i]) return value.GetArrayElement (Convert.ToInt32 (ToPrimitive (i)));
			return Call (value, "get_Item", indexes);
		}

		MDbgValue AsValue (object? target, string member) => target as MDbgValue
			?? throw new InvalidOperationException ($"'{member}' needs an object of the debuggee, not the value {target ?? "null"}");

		/// <summary>A number, bool, char or string read out of the debuggee (or the literal it already is).</summary>
		object? ToPrimitive (object? value)
		{
			if (value is not MDbgValue mv) return value is DebugType t ? throw new InvalidOperationException (t.FullName + " is a type") : value;
			if (mv.ErrorMessage != null) throw new InvalidOperationException (mv.ErrorMessage);
			if (mv.IsNull) return null;
			mv = mv.Dereference ().Unbox ();
			var type = mv.CorValue.Type;
			if (type == CorElementType.String) return mv.CorValue.CastToStringValue ().String;
			if (type.IsSimpleValueType ()) return mv.CorValue.CastToGenericValue ().GetValue ();
			throw new InvalidOperationException ("An operator needs a primitive value, not " + mv.TypeName);
		}

		static object Unary (UnaryOperatorType op, object? v)
		{
			dynamic d = v ?? throw new InvalidOperationException ("Operator on null");
			return op switch { UnaryOperatorType.Minus => -d, UnaryOperatorType.Plus => +d, UnaryOperatorType.Not => !d, _ => ~d };
		}

		/// <summary>C#'s own operators, through the runtime binder (so 1 + 2.5 is 3.5, "a" + 1 is "a1").</summary>
		static object Binary (BinaryOperatorType op, object? l, object? r)
		{
			dynamic a = l!, b = r!;
			return op switch
			{
				BinaryOperatorType.Add => a + b,
				BinaryOperatorType.Subtract => a - b,
				BinaryOperatorType.Multiply => a * b,
				BinaryOperatorType.Divide => a / b,
				BinaryOperatorType.Modulus => a % b,
				BinaryOperatorType.Equality => Equals (l, r) || l != null && r != null && a == b,
				BinaryOperatorType.InEquality => !(Equals (l, r) || l != null && r != null && a == b),
				BinaryOperatorType.LessThan => a < b,
				BinaryOperatorType.LessThanOrEqual => a <= b,
				BinaryOperatorType.GreaterThan => a > b,
				BinaryOperatorType.GreaterThanOrEqual => a >= b,
				BinaryOperatorType.LogicalAnd => a && b,
				BinaryOperatorType.LogicalOr => a || b,
				BinaryOperatorType.BitwiseAnd => a & b,
				BinaryOperatorType.BitwiseOr => a | b,
				_ => a ^ b
			};
		}

		/// <summary>The result as a value of the debuggee (a primitive result is made there as a literal).</summary>
		public MDbgValue ToDebuggee (object? result)
		{
			if (result is MDbgValue mv) return mv;
			if (result is DebugType t) throw new InvalidOperationException (t.FullName + " is a type, not a value");
			if (result == null) return new MDbgValue (process.Process, "null", null);
			var elementType = DebugType.ManagedTypeToCorElementType (result.GetType ())
				?? throw new NotSupportedException ("Cannot pass a " + result.GetType ().Name + " to the debuggee");
			if (elementType == CorElementType.String) throw new NotSupportedException ("String literals are not passed to the debuggee");
			return new MDbgValue (process.Process, result.ToString (), process.CreateLiteral (elementType, result));
		}
	}
}
