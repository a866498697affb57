namespace LINQPad;

/// <summary>
/// An error whose message is shown to the user as it is, without a stack trace.
/// </summary>
public class DisplayToUserException : Exception
{
	public DisplayToUserException (string message) : base (message) { }
	public DisplayToUserException (string message, Exception innerException) : base (message, innerException) { }
}
