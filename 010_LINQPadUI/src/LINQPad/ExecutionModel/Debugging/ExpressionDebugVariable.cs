/*
 * Evaluates the variable's name as a C# expression against the paused debuggee. The expression is
 * parsed with NRefactory and scanned by HasSideEffectsVisitor. It is then evaluated with the
 * namespaces imported by the query's last compilation, and the result is wrapped in a DebugValue
 * whose refresh re-runs the whole evaluation.
 */
#nullable enable

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ICSharpCode.NRefactory;
using ICSharpCode.NRefactory.Ast;
using ICSharpCode.NRefactory.Visitors;
using Microsoft.Debugging.MdbgEngine;

namespace LINQPad.ExecutionModel.Debugging;

internal class ExpressionDebugVariable : AsyncDebugVariable
{
	/// <summary>
	/// When true, evaluation errors become an "Error - ..." value; when false they propagate to the
	/// caller.
	/// </summary>
	readonly bool _catchErrors;

	public override byte TypeSortKey => 1;
	public override string InstanceSortKey => "";

	public ExpressionDebugVariable(DebugProcess debugProcess, string expression, bool catchErrors)
		 : base(debugProcess, expression)
	{
		_catchErrors = catchErrors;
	}

	protected override async Task<DebugValue?> GetValueCore(CancellationToken cancelToken)
	{
		if (cancelToken.IsCancellationRequested || string.IsNullOrWhiteSpace(Name))
			return null;

		// Diagnostic mode allows evaluation to go ahead without a FuncEval thread.
		if (_debugProcess.FuncEvalThread == null && !_debugProcess.IsDiagnosticMode)
			return Error("No FuncEval thread");

		var namespaces = _debugProcess.Query.LastRunCompiler.ImportedNamespaces.ToArray();

		try
		{
			var node = ExpressionEvaluator.Parse(Name, ICSharpCode.NRefactory.SupportedLanguage.CSharp);

			var sideVisitor = new HasSideEffectsVisitor();
			node.AcceptVisitor(sideVisitor, null);
			// HasSideEffects is set from the parsed tree before evaluation, so it is known even if
			// evaluation later throws.
			HasSideEffects = sideVisitor.HasSideEffects;

			var result = ExpressionEvaluator.Evaluate(node, _debugProcess, namespaces, cancelToken);

			return DebugValue.Create(_debugProcess, this, result, ct => GetValueCore(ct));
		}
		catch (OperationCanceledException)
		{
			return null;
		}
		catch (Exception ex)
		{
			// Timeouts are flagged before the catchErrors decision, so TimedOut is set whether or
			// not the exception is rethrown.
			if (ex is TimeoutException) TimedOut = true;

			if (!_catchErrors) throw;

			return new DebugValue(_debugProcess, this, "Error - " + ex.Message);
		}
	}
}

/// <summary>
/// Sets HasSideEffects when the tree contains any invocation expression; no other node kind sets
/// it.
/// </summary>
internal class HasSideEffectsVisitor : AbstractAstVisitor
{
	public bool HasSideEffects { get; private set; }

	public override object VisitInvocationExpression(InvocationExpression invocationExpression, object data)
	{
		HasSideEffects = true;
		return base.VisitInvocationExpression(invocationExpression, data);
	}
}
