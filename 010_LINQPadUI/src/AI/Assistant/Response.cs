/*
 * Represents one chat response as its ordered message panels. It finds the neighbouring responses
 * by indexing the chat panel's Responses array with ResponseIndex.
 */
namespace LINQPad.UI.AI.Assistant;

record Response(IChatPanel ChatPanel, int ResponseIndex, IMessagePanel[] Messages, int DiffCount)
{
	public IMessagePanel FirstMessage => Messages.First();
	public IMessagePanel LastMessage => Messages.Last();

	public Response? PreviousResponse => ResponseIndex > 0 ? ChatPanel.Responses[ResponseIndex - 1] : null;
	public Response? NextResponse => ResponseIndex < ChatPanel.Responses.Length - 1 ? ChatPanel.Responses[ResponseIndex + 1] : null;
}
