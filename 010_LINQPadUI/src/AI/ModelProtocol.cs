/*
 * Names two protocol families, OpenAI and Anthropic, fewer choices than CommsProtocol offers.
 */
namespace LINQPad.UI.AI;

enum ModelProtocol
{
	OpenAI,
	Anthropic,
}
