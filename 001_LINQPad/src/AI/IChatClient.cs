using LINQPad.SumTypes;

namespace LINQPad.AI;

/// <summary>A provider's chat: streams the reply to a transcript as messages, or an error.</summary>
public interface IChatClient
{
	/// <summary>Each streamed item is either a message or an error; thinking, log and toolCompletion may be null.</summary>
	IAsyncEnumerable<Either<ChatMessage, ResponseError>> GetChatStream (AIModel model, ChatInput input, CancellationToken cancelToken = default,
		IProgress<ThinkingProgress> thinking = null, AILog log = null, IProgress<ToolCompletion> toolCompletion = null);
}
