using LINQPad.AI;

namespace LINQPad.Copilot;

/// <summary>
/// The Copilot assembly's entry object (loaded by CopilotLoader in LINQPad.Runtime.Compilation into its
/// own load context; it lives here so that the type is the same on both sides).
/// </summary>
public interface ICopilot
{
	/// <summary>The Copilot CLI program that the client runs.</summary>
	string NativeRuntimePath { get; }

	IChatClient GetChatClient (AIProvider provider);

	Task<CopilotAuthStatus> GetAuthStatusAsync (AIProvider provider);

	/// <summary>The premium-request quota, or null when the service reports none.</summary>
	Task<CopilotQuotaInfo> GetQuotaAsync (AIProvider provider);

	/// <summary>The provider's models, by ID.</summary>
	Task<AIModel[]> GetModelsAsync (AIProvider provider);

	/// <summary>The names of the models, as a test of the connection.</summary>
	Task<string[]> TestAsync (AIProvider provider);

	/// <summary>Writes a session-events file offline and returns the rule violations found (empty if none).</summary>
	List<string> SmokeTestWriteSessionEventsFile ();
}
