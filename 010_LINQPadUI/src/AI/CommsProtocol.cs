/*
 * Enumerates four communication protocol choices, with OpenAI split into separate chat and
 * responses variants.
 */
namespace LINQPad.UI.AI;

enum CommsProtocol
{
    OpenRouter,
    OpenAIChat,
    OpenAIResponses,
    Anthropic,
}
