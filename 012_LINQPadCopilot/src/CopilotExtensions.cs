/*
 * Adapts Copilot failures and AI tool calls for the host. EnhanceCopilotErrors awaits a task and,
 * when any exception in the chain matches a known policy or sign-in message, rethrows it as an
 * EnhancedCopilotException with extra guidance. LoggingAIFunction and SafeAIFunction forward name,
 * schema and metadata to a wrapped AIFunction and intercept only the invocation. The first logs
 * arguments, then the result or error; the second checks a ToolCallLedger entry before running,
 * optionally runs the call through a marshaling delegate, and turns any exception into an error
 * string result.
 */
using GitHub.Copilot;
using LINQPad;
using LINQPad.AI;
using LINQPad.Controls;
using Microsoft.Extensions.AI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

namespace LINQPad.Copilot;

static class CopilotExtensions
{
	/// <summary>Converts GitHub Copilot error messages to a more informative form.</summary>
	public static async Task<T> EnhanceCopilotErrors<T>(this Task<T> task)
	{
		// If GetCopilotEnhancedMessage returns null the exception filter fails, the catch is
		// skipped and the original exception propagates unchanged; otherwise the original is kept
		// as the InnerException of the new one.
		try
		{
			return await task.ConfigureAwait(false);
		}
		catch (Exception ex) when (GetCopilotEnhancedMessage(ex) is string enhancedMessage)
		{
			throw new EnhancedCopilotException(enhancedMessage, ex);
		}
	}

	public static string? GetCopilotEnhancedMessage(this Exception ex)
	{
		// Walks from the outer exception inward and returns the first hint found. For example, an
		// AggregateException wrapping an "authenticate" error yields the inner message plus the
		// sign-in hint. The policy test comes first, so a message matching both gets the policy
		// hint; null means no level matched.
		while (ex != null)
		{
			// A Copilot error that mentions "organization policy" suggests an inaccessible Copilot Extensions policy.

			if (ex.Message.Contains("organization policy", StringComparison.OrdinalIgnoreCase)
				|| ex.Message.Contains("not authorized to use this Copilot feature", StringComparison.OrdinalIgnoreCase))
			{
				return $"{ex.Message}\n\nYour GitHub organization or enterprise admin needs to enable the Copilot Extensions policy. This is separate from the Copilot seat that enables completions and chat in VS Code / Visual Studio.";
			}
			if (ex.Message.Contains("authenticate", StringComparison.OrdinalIgnoreCase))
			{
				return $"{ex.Message}\n\nSign in to GitHub Copilot via AI > AI Settings.";
			}
			
			// The loop ends once the innermost exception, whose InnerException is null, has been
			// checked.
			ex = ex.InnerException!;
		}

		return null;
	}

}

/// <summary>Thrown when the Copilot driver can't connect to GitHub Copilot, with a more informative error message.</summary>
[Serializable]
class EnhancedCopilotException : Exception
{
	public EnhancedCopilotException(string msg, Exception inner) : base(msg, inner) { }
}




/// <summary>
/// Decorates an AIFunction so that every invocation is logged to the AI log.
/// </summary>
class LoggingAIFunction : AIFunction
{
	readonly AIFunction _inner;
	readonly AILog _log;

	public LoggingAIFunction(AIFunction inner, AILog log) => (_inner, _log) = (inner, log);

	public override string Name                                    => _inner.Name;
	public override string Description                             => _inner.Description;
	public override JsonElement                   JsonSchema       => _inner.JsonSchema;
	public override JsonElement?                  ReturnJsonSchema => _inner.ReturnJsonSchema;
	public override System.Reflection.MethodInfo? UnderlyingMethod => _inner.UnderlyingMethod;
	public override JsonSerializerOptions         JsonSerializerOptions => _inner.JsonSerializerOptions;
	public override IReadOnlyDictionary<string, object?> AdditionalProperties => _inner.AdditionalProperties;

	protected override async ValueTask<object?> InvokeCoreAsync (AIFunctionArguments arguments, CancellationToken cancellationToken)
	{
		string argsText;
		try
		{
			// Formatting calls each value's ToString, which may throw; a failure there only
			// degrades the log line and never blocks the call.
			argsText = string.Join (", ", arguments.Select (a => $"{a.Key}={a.Value}"));
		}
		catch
		{
			argsText = "(unable to serialize)";
		}

		// The call is logged before invoking, so a tool that hangs or fails still leaves its
		// arguments in the log.
		_log.Log   (Name + " call", argsText);
		try
		{
			var result = await _inner.InvokeAsync (arguments, cancellationToken).ConfigureAwait (false);
			_log.Log (Name + " result", result);
			return result;
		}
		catch (Exception ex)
		{
			// Only the innermost message is logged; the bare throw rethrows the original exception
			// with its stack intact.
			_log.Log (Name + " error", ex.GetBaseException().Message);
			throw;
		}
	}
}

/// <summary>
/// Wraps LINQPad built-in tool invocation so exceptions are returned to SDK as tool results.
/// This prevents a tool exception from aborting the full session and causing all pending
/// tool calls in the batch to be cancelled.
/// </summary>
class SafeAIFunction : AIFunction
{
	readonly AIFunction _inner;
	readonly Func<Func<Task<object?>>, Task<object?>>? _marshaler;
	readonly ToolCallLedger? _ledger;
	readonly bool _needsApproval;

	public SafeAIFunction (AIFunction inner, Func<Func<Task<object?>>, Task<object?>>? marshaler = null, ToolCallLedger? ledger = null, bool needsApproval = false)
	{
		this._inner = inner;
		this._marshaler = marshaler;
		this._ledger = ledger;
		this._needsApproval = needsApproval;
	}

	public override string Name => _inner.Name;
	public override string Description => _inner.Description;
	public override JsonElement JsonSchema => _inner.JsonSchema;
	public override JsonElement? ReturnJsonSchema => _inner.ReturnJsonSchema;
	public override System.Reflection.MethodInfo? UnderlyingMethod => _inner.UnderlyingMethod;
	public override JsonSerializerOptions JsonSerializerOptions => _inner.JsonSerializerOptions;
	public override IReadOnlyDictionary<string, object?> AdditionalProperties => _inner.AdditionalProperties;

	protected override async ValueTask<object?> InvokeCoreAsync (AIFunctionArguments arguments, CancellationToken cancellationToken)
	{
		try
		{
			// With a ledger, the entry recorded for this call (keyed by its tool call id) gives the
			// approval outcome. Without a ledger, client-side approval is off - run as ever.
			if (_ledger != null)
			{
				// The tool call id comes from a ToolInvocation stored in the argument context;
				// without one, callId is null and Consume is called with null.
				string? callId =
					arguments.Context != null && arguments.Context.TryGetValue (typeof (ToolInvocation), out var invocation)
					&& invocation is ToolInvocation ti ? ti.ToolCallId : null;

				var outcome = _ledger.Consume (callId);
				// Checks run in order: an input error wins over a denial, and a denial wins over a
				// missing record.
				if (outcome?.InputError is {} inputError)
					return "Error: " + inputError;
				if (outcome is { Approved: false })
					return "Error: The user denied this tool call.";
				// A tool that needs approval but has no entry is refused instead of silently running unapproved.
				if (outcome is null && _needsApproval)
					return "Error: This tool call has no approval record (the approval step may have been skipped or superseded). Please retry the call.";
			}

			// Run through the marshaling helper when the caller supplied one, else invoke directly.
			if (_marshaler is null)
				return await _inner.InvokeAsync (arguments, cancellationToken).ConfigureAwait (false);

			// The lambda defers the invocation so the marshaler decides where and when it runs,
			// and AsTask adapts the ValueTask to the Task it expects. Because this sits inside the
			// try, failures in the marshaler are caught too.
			return await _marshaler (() => _inner.InvokeAsync (arguments, cancellationToken).AsTask()).ConfigureAwait (false);
		}
		catch (Exception ex)
		{
			// Every failure, including those from the ledger lookup and the marshaler, becomes a
			// string starting with "Error: ", the same prefix the refusal results use.
			return "Error: " + ToolFault.Classify (ex, true);
		}
	}
}
