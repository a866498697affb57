/*
 * Converts a saved chat into the CLI's events.jsonl log. WriteFile walks the history in order: a
 * session.start, one user.message per user entry, and for each assistant entry one tool turn per
 * ToolCompletion followed by a text turn. Each line is a JSON object whose parentId links to an
 * earlier event; the main chain runs through session.start, user messages, turn starts and turn
 * ends, while the events inside a turn hang off it. The instance holds the chain tail, the current
 * interaction id and the turn counter, so calls must come in conversation order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using LINQPad.AI;

namespace LINQPad.Copilot;

class SessionEventsWriter
{
	readonly StreamWriter _stream;
	/// <summary>
	/// All timestamps are this instant plus 100 ms per completed turn.
	/// </summary>
	readonly DateTime _startTime = DateTime.UtcNow;
	/// <summary>
	/// Tail of the main parent chain; it is null until session.start is written, which is why that
	/// first event has no parent.
	/// </summary>
	string? _lastEventId;
	/// <summary>
	/// Starts with a fresh id so that assistant turns written before any user message still carry
	/// one; each user message replaces it.
	/// </summary>
	string _interactionId = Guid.NewGuid().ToString();
	/// <summary>
	/// Shared by a turn's start and end events, then incremented, giving turns 0, 1, 2 and so on.
	/// </summary>
	int _turnId;

	// Synthesises a copilot session folder from a saved conversation, so the CLI can resume it.
	// The CLI stores its conversation history as events.jsonl under %USERPROFILE%\.copilot\session-state\{id},
	// and the SDK exposes no way to write that when creating a session. We pass the *history* portion
	// of the chat (everything before the latest message) and write a session whose "conversation so
	// far" matches that history, so resuming hands it back to the model as prior context.
	//
	// Top-level: { type, data, id, timestamp, parentId }.
	//
	// User message:      user.message
	//   { content, transformedContent, attachments[], interactionId }
	//
	// Assistant turn event split (group):
	//
	//   assistant.turn_start
	//     { turnId, interactionId }
	//
	//   assistant.message    - assistant text and/or tool request records
	//     { messageId, content, toolRequests[], interactionId, phase? }
	//
	//   tool.execution_start - tool execution starting
	//   { toolCallId, toolName, arguments }
	//
	//   tool.execution_complete - tool execution run completion marker
	//   { toolCallId, model, interactionId, success = true|false, result{ content, detailedContent } }
	//
	//   assistant.turn_end
	//   { turnId }

	public static void WriteFile (string? sessionId, string? model, List<ChatMessage> historyMessages) =>
		WriteFile (Copilot.SessionsFolder, sessionId, model, historyMessages);
	/// <summary>
	/// sessionsFolder and sessionId must be non-null, since Path.Combine throws on null.
	/// </summary>
	public static void WriteFile (string? sessionsFolder, string? sessionId, string? model, List<ChatMessage> historyMessages)
	{
		var sessionFolder = Path.Combine (sessionsFolder!, "session-state", sessionId!);
		Directory.CreateDirectory (sessionFolder);

		// append: false replaces any existing log rather than adding to it.
		using var stream   = new StreamWriter (Path.Combine (sessionFolder, "events.jsonl"), append: false, Encoding.UTF8);
		var        recorder = new SessionEventsWriter (stream);

		recorder.WriteSessionStart (sessionId!, model!);

		foreach (var message in historyMessages)
		{
			// Messages with any other role are skipped, and an assistant entry with no tools and
			// no text writes nothing.
			if (message.Role == RoleKind.User)
				recorder.WriteUserMessage (message.Text);

			else if (message.Role == RoleKind.Assistant)
			{
				// Each tool run stands as its own tool-request turn; the assistant's final text, if
				// any alongside them, rounds off as a text-only turn of its own.
				foreach (var tool in message.ToolCompletions ?? [])
					recorder.WriteAssistantToolTurn (tool, model);

				if (!string.IsNullOrEmpty (message.Text))
					recorder.WriteAssistantTextTurn (message.Text);
			}
		}
	}

	public SessionEventsWriter (StreamWriter stream)
	{
		_stream = stream;
	}

	public void WriteSessionStart (string sessionId, string model)
    {
	    Emit ("session.start", new
			    {
					sessionId, version = 1, producer = "linqpad", copilotVersion = Settings.CopilotResolvedCliVersion ?? "1.0.0", startTime = _startTime.ToString ("o"), selectedModel = model
				}, null, true
		    );
    }

    public void WriteUserMessage (string text)
    {
		_interactionId = Guid.NewGuid().ToString();

		Emit ("user.message",
		             new { content = text, transformedContent = text, attachments = new object[] {}, interactionId = _interactionId }
		     );
	 }

	public void WriteAssistantToolTurn (ToolCompletion tool, string? model)
	{
		// Inside the turn, assistant.message, tool.execution_start and tool.execution_complete
		// each name the previous event as parent. This gives the chain turn_start, then message,
		// then start, then complete, then turn_end.
		var turnStartId = EmitTurnStart();
	
		var assistantId = Emit ("assistant.message",
		                        new
		                        {
			                        messageId   = Guid.NewGuid().ToString(), content = "",
			                        toolRequests = new object[]
			                        {
				                        new { toolCallId = tool.ID, name = tool.ToolName, arguments = tool.Arguments ?? new { }, type = "function" }
			                        },
			                        interactionId = _interactionId
		                        }, parentId: turnStartId
		                       );

		var startId = Emit ("tool.execution_start",
		                    new { toolCallId = tool.ID, toolName = tool.ToolName, arguments = tool.Arguments ?? new { } }, parentId: assistantId
		                   );

		var emit = Emit ( "tool.execution_complete",
		                new
		                {
			                toolCallId = tool.ID, model = model, interactionId = _interactionId,
			                success = tool.Success,
			                result = new { content = tool.Result ?? "", detailedContent = tool.Result ?? "" },
		                }, parentId: startId
		               );

		EmitTurnEnd (emit);
	}

	public void WriteAssistantTextTurn (string text)
	{
		var turnStartId = EmitTurnStart();

		// Assistant chat-reply message — content plus `phase: "final_answer"`, no toolRequests.
		// This is the same shape the CLI emits for its regular text responses; we mirror it so the
		// CLI treats the history as authentic.
		var id = Emit ("assistant.message",
		               new { messageId = Guid.NewGuid().ToString(), content = text, toolRequests = new object[] { }, interactionId = _interactionId, phase = "final_answer" },
		               parentId: turnStartId
		              );

		EmitTurnEnd (id);
	}

	string EmitTurnStart()
	{
		return Emit (
		            "assistant.turn_start",
		                    new { turnId = _turnId.ToString(), interactionId = _interactionId }, parentId: null
		                   );
	}


	void EmitTurnEnd (string parentId)
	{
		// Remembered as parent so that the next user message or turn links after this turn rather
		// than into it; incrementing afterwards keeps start and end on the same turnId.
		Emit        ("assistant.turn_end", new { turnId = _turnId.ToString() }, parentId: parentId, true);
		_turnId++;
	}

	/// <summary>
	/// An explicit parentId attaches the event as a child without moving the chain tail. A null
	/// parentId links to the tail and makes this event the new tail, and rememberAsParent forces
	/// that move even with an explicit parent.
	/// </summary>
	string Emit (string type, object data, string? parentId = null, bool rememberAsParent = false)
	{
		var id = Guid.NewGuid().ToString();
		// Example: events in the third turn (turnId 2) are stamped start plus 200 ms; turn_end is
		// written before the increment, so it shares its turn's time.
		var timestamp = _startTime.AddMilliseconds(_turnId*100).ToString("o");
		var e = new
		        {
			        type, data, id, timestamp, parentId = parentId ?? _lastEventId
		        };

		_stream.WriteLine (JsonSerializer.Serialize (e));
		if (rememberAsParent || parentId == null)
			_lastEventId = id;

		return id;
	}
}
