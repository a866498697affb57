namespace LINQPad.Internal;

/// <summary>
/// An exception that is part of normal operation (e.g. the debugger's "not at a safe point"): it tells the user
/// something, and is not an issue of the program to keep in the log.
/// </summary>
interface INonTrackedException
{
}
