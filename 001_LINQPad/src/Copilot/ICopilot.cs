namespace LINQPad.Copilot;

/// <summary>
/// The Copilot assembly's entry object (loaded by CopilotLoader in LINQPad.Runtime.Compilation into its
/// own load context; it lives here so that the type is the same on both sides). Only the member that the
/// host calls so far.
/// </summary>
public interface ICopilot
{
	/// <summary>Writes a session-events file offline and returns the rule violations found (empty if none).</summary>
	List<string> SmokeTestWriteSessionEventsFile ();
}
