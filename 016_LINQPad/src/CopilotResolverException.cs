/*
 * An ApplicationException that also carries a flag saying whether package restoration is required.
 */
namespace LINQPad;

class CopilotResolverException (string message, bool packageRestorationRequired) : ApplicationException (message)
{
	/// <summary>
	/// Copied from the constructor parameter so catch blocks can read it.
	/// </summary>
	public readonly bool RestorationRequired = packageRestorationRequired;
}
