// Offline smoke test for SessionEventsWriter. Writes synthetic "plain turn", "tools turn" and
// "interaction grouping" scenarios to a temp folder and validates the resulting events.jsonl.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using LINQPad;
using LINQPad.AI;

namespace LINQPad.Copilot;

/// <summary>
/// Each scenario builds a message list and writes it through SessionEventsWriter.WriteFile into its
/// own session under the shared temp folder. It then reparses the file and adds one text line per
/// mismatch to the shared error list; a mismatch is never thrown.
/// </summary>
class CopilotChatClientSmokeTester
{
	// Runs all scenarios, returns a list of violations (empty if OK). The scenarios share
	// one temp folder under %TEMP%, each with its own session id.
	internal static List<string> Run()
	{
		// Collects violations from every scenario; a scenario that finds problems keeps checking
		// rather than stopping, so one call reports all mismatches together.
		var errors = new List<string>();
		string tempFolder = null;
		
		try
		{
			// The first 8 hex digits of a GUID give each run its own folder, so concurrent or
			// leftover runs don't collide.
			tempFolder = Path.Combine(Path.GetTempPath(), $"LINQPad-SmokeTest-{Guid.NewGuid().ToString("N").Substring(0, 8)}");

			// If a scenario throws (for example GetProperty on a missing property), the later
			// scenarios are skipped, and the exception leaves Run after the finally block deletes
			// the folder.
			SmokeTestPlain(tempFolder, errors);
			SmokeTestWithTools(tempFolder, errors);
			SmokeTestInteractionGrouping(tempFolder, errors);
		}
		finally
		{
			// Deletion failures are swallowed so that a locked file can't replace the collected
			// errors with an exception.
			if (tempFolder != null)
				try { Directory.Delete(tempFolder, recursive: true); } catch { }
		}

		return errors;
	}

	static void SmokeTestPlain(string tempFolder, List<string> errors)
	{
		var messages = new List<ChatMessage> {
			new ChatMessage(RoleKind.User, "Hello, how are you?"),
			new ChatMessage(RoleKind.Assistant, "I'm doing well! How can I help you today?"),
			new ChatMessage(RoleKind.User, "Tell me about C#"),
			new ChatMessage(RoleKind.Assistant, "C# is a modern, object-oriented language.\nIt supports generics, LINQ, and async/await.")
		};

		string sessionId = $"Plain-{Guid.NewGuid().ToString("N").Substring(0, 8)}";

		// WriteAndParse returns null only when events.jsonl is absent; it has already recorded
		// that error, so the scenario just stops.
		var parsed = WriteAndParse(tempFolder, sessionId, "gpt-4o", messages, errors);
		if (parsed == null) return;

		// Two user/assistant pairs give 1 + 2 + 2 * 3 = 9 events, since each text-only assistant
		// reply becomes a turn_start, an assistant.message and a turn_end.
		int expectedEvents = 1 /*session.start*/ + 2 /*user.message*/ + 2 * 3; // turn_start + assistant.message + turn_end per assistant message
		if (parsed.All.Count != expectedEvents)
			errors.Add($"[plain] expected {expectedEvents} events, got {parsed.All.Count}");
		if (ParsedSessionEvents.TypeOf(parsed.All[0]) != "session.start")
			errors.Add("[plain] first event is not session.start");

		// user.message mirrors ChatMessage order
		var userEvents = parsed.OfType("user.message").ToList();
		var expectedUserTexts = messages.Where(m => m.Role == RoleKind.User).Select(m => m.Text).ToList();
		// Events are matched to source messages by position, so this relies on the writer emitting
		// user messages in list order.
		for (int i = 0; i < userEvents.Count; i++)
		{
			var data = ParsedSessionEvents.DataOf(userEvents[i]).GetProperty("content");
			if (data.GetString() != expectedUserTexts[i])
				errors.Add($"[plain] user.message[{i}] content mismatch");
		}

		var assistantEvents = parsed.OfType("assistant.message").ToList();
		var expectedAssistantTexts = messages.Where(m => m.Role == RoleKind.Assistant).Select(m => m.Text).ToList();
		if (assistantEvents.Count != expectedAssistantTexts.Count)
			errors.Add($"[plain] expected {expectedAssistantTexts.Count} assistant.message events, got {assistantEvents.Count}");
		for (int i = 0; i < assistantEvents.Count && i < expectedAssistantTexts.Count; i++)
		{
			var data = ParsedSessionEvents.DataOf(assistantEvents[i]);
			var content = data.GetProperty("content");
			if (content.GetString() != expectedAssistantTexts[i])
				errors.Add($"[plain] assistant.message[{i}] content mismatch");
			// Plain text replies are written as final answers: the phase property must exist and
			// equal final_answer.
			if (!data.TryGetProperty("phase", out var phase) || phase.GetString() != "final_answer")
				errors.Add($"[plain] assistant.message[{i}] phase should be 'final_answer'");
		}
	}

	static void SmokeTestWithTools(string tempFolder, List<string> errors)
	{
		var finalAssistantMessage = new ChatMessage(RoleKind.Assistant, "Here are your files.")
		{
			ToolCompletions = new[] {
				new ToolCompletion("tc_1", "list_files", new { path = "/foo" }, true, "file1.cs\nfile2.cs"),
				new ToolCompletion("tc_2", "read_file", new { path = "missing.cs" }, false, "not found")
			}
		};

		var messages = new List<ChatMessage> {
			new ChatMessage(RoleKind.User, "List then read"),
			finalAssistantMessage
		};

		string sessionId = $"Tools-{Guid.NewGuid().ToString("N").Substring(0, 8)}";
		string model = "gpt-4o";

		var parsed = WriteAndParse(tempFolder, sessionId, model, messages, errors);
		if (parsed == null) return;

		// Both completions sit on one assistant message, so each must become its own tool turn
		// ahead of the final text turn.
		int toolCount = finalAssistantMessage.ToolCompletions.Length;
		// session.start + user.message + 2 tool-invoking assistant turns + final assistant turn
		int expectedEvents = 2 + toolCount * 5 + 3;
		// With two tools this is 2 + 2 * 5 + 3 = 15, where each tool turn adds turn_start,
		// assistant.message, tool.execution_start, tool.execution_complete and turn_end.
		if (parsed.All.Count != expectedEvents)
			errors.Add($"[tools] expected {expectedEvents} events, got {parsed.All.Count}");

		var toolStarts = parsed.OfType("tool.execution_start").ToList();
		var toolEnds = parsed.OfType("tool.execution_complete").ToList();
		if (toolStarts.Count != toolCount) errors.Add($"[tools] expected {toolCount} tool.execution_start, got {toolStarts.Count}");
		if (toolEnds.Count != toolCount) errors.Add($"[tools] expected {toolCount} tool.execution_complete, got {toolEnds.Count}");

		// open-then-settle pairing: each tool's Start/End ids line up by index
		for (int i = 0; i < toolEnds.Count && i < finalAssistantMessage.ToolCompletions.Length; i++)
		{
			// The i-th start and complete events must carry the i-th ToolCompletion, so the writer
			// must keep the ToolCompletions order.
			var tool = finalAssistantMessage.ToolCompletions[i];
			var start = ParsedSessionEvents.DataOf(toolStarts[i]);
			var end = ParsedSessionEvents.DataOf(toolEnds[i]);

			if (start.GetProperty("toolName").GetString() != tool.ToolName)
				errors.Add($"[tools] start[{i}] toolName mismatch");
			if (start.GetProperty("toolCallId").GetString() != tool.ID)
				errors.Add($"[tools] start[{i}] toolCallId mismatch");

			if (end.GetProperty("success").GetBoolean() != tool.Success)
				errors.Add($"[tools] end[{i}] success mismatch");
			// The failing tool (success false) still has its text written as result.content, so
			// the error message survives into the history.
			if (end.GetProperty("result").GetProperty("content").GetString() != tool.Result)
				errors.Add($"[tools] end[{i}] result.content mismatch");
			// The model passed to WriteFile is copied onto every completion event, which is why
			// the scenario keeps it in a local.
			if (end.GetProperty("model").GetString() != model)
				errors.Add($"[tools] end[{i}] model mismatch");
		}

		var assistantEvents = parsed.OfType("assistant.message").ToList();
		if (assistantEvents.Count != 3) errors.Add($"[tools] expected 3 assistant.message events, got {assistantEvents.Count}");
		// The first two assistant messages are the tool-request turns, in tool order, with empty
		// content; the third is the final text.
		for (int i = 0; i < 2 && i < assistantEvents.Count; i++)
		{
			var data = ParsedSessionEvents.DataOf(assistantEvents[i]);
			var toolRequests = data.GetProperty("toolRequests");
			if (toolRequests.GetArrayLength() != 1)
				errors.Add($"[tools] tool-invoking assistant.message[{i}] should have exactly one toolRequest");
			if (ParsedSessionEvents.DataOf(assistantEvents[i]).TryGetProperty("phase", out _))
				errors.Add($"[tools] tool-invoking assistant.message[{i}] should not have phase");
		}
		if (assistantEvents.Count >= 3)
		{
			// The final text turn must carry an empty toolRequests array rather than omit the
			// property.
			var data = ParsedSessionEvents.DataOf(assistantEvents[2]);
			if (data.GetProperty("toolRequests").GetArrayLength() != 0)
				errors.Add("[tools] final assistant.message should have empty toolRequests");
			if (data.GetProperty("content").GetString() != finalAssistantMessage.Text)
				errors.Add($"[tools] final assistant.message content mismatch");
			if (!data.TryGetProperty("phase", out var phase) || phase.GetString() != "final_answer")
				errors.Add("[tools] final assistant.message should have phase=final_answer");
		}
	}

	// A user.message + the assistant turn it opens should share one interactionId.
	static void SmokeTestInteractionGrouping(string tempFolder, List<string> errors)
	{
		// Reads data.interactionId; an event without it throws, which ends the whole run.
		string InteractionOf(JsonElement e) => ParsedSessionEvents.DataOf(e).GetProperty("interactionId").GetString();

		var messages = new List<ChatMessage> {
			new ChatMessage(RoleKind.User, "Q1"),
			new ChatMessage(RoleKind.Assistant, "A1"),
			new ChatMessage(RoleKind.User, "Q2"),
			new ChatMessage(RoleKind.Assistant, "A2")
		};

		string sessionId = $"Grouping-{Guid.NewGuid().ToString("N").Substring(0, 8)}";

		var parsed = WriteAndParse(tempFolder, sessionId, "gpt-4o", messages, errors);
		if (parsed == null) return;

		var userEvents = parsed.OfType("user.message").ToList();
		var assistantEvents = parsed.OfType("assistant.message").ToList();
		// The pairing loop below indexes elements 0 and 1 directly, so a count mismatch returns
		// early instead.
		if (userEvents.Count != 2 || assistantEvents.Count != 2)
		{
			errors.Add($"[grouping] expected 2 user + 2 assistant messages, got {userEvents.Count}/{assistantEvents.Count}");
			return;
		}

		// Each user message pairs with the assistant reply that follows it
		for (int i = 0; i < 2; i++)
			if (InteractionOf(userEvents[i]) != InteractionOf(assistantEvents[i]))
				errors.Add($"[grouping] user/assistant pair {i} should share interactionId");

		// Different user messages start different interactions
		if (InteractionOf(userEvents[0]) == InteractionOf(userEvents[1]))
			errors.Add("[grouping] different user messages should have different interactionIds");
	}

	/// <summary>
	/// Writes one session and reloads it. The path rebuilt here must match the layout WriteFile
	/// uses: folder, then session-state, then session id, then events.jsonl.
	/// </summary>
	static ParsedSessionEvents WriteAndParse(string tempFolder, string sessionId, string model, List<ChatMessage> messages, List<string> errors)
	{
		SessionEventsWriter.WriteFile(tempFolder, sessionId, model, messages);

		string folder = Path.Combine(tempFolder, "session-state", sessionId);
		string path = Path.Combine(folder, "events.jsonl");

		if (!File.Exists(path))
		{
			errors.Add($"[{sessionId}] events.jsonl was not created");
			return null;
		}

		var parsed = new ParsedSessionEvents(path);
		// Structural problems are prefixed with the session id and recorded, but the parsed events
		// are still returned so the content checks run as well.
		errors.AddRange(parsed.ValidateStructure().Select(err => $"[{sessionId}] {err}"));

		return parsed;
	}
}
