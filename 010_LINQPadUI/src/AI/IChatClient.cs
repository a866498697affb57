/*
 * Defines a single streaming chat call: given a model and input, each streamed item is either a
 * ChatMessage or a ResponseError.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using LINQPad.SumTypes;
using LINQPad;

namespace LINQPad.UI.AI;

interface IChatClient
{
	/// <summary>
	/// Cancellation, thinking progress and logging are optional parameters.
	/// </summary>
	IAsyncEnumerable<Either<ChatMessage, ResponseError>> GetChatStream(
		AIModel           model,
		ChatInput         input,
		CancellationToken cancelToken  = default,
		IProgress<ThinkingProgress> thinking = null,
		AILog             log          = null);
}
