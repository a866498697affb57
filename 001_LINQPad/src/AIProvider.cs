using LINQPad.Copilot;

namespace LINQPad;

/// <summary>An AI provider that the user set up: which known provider it is, and its settings.</summary>
public class AIProvider
{
	public AIKnownProvider KnownProvider { get; }

	/// <summary>The GitHub Enterprise host for Copilot, or null for github.com.</summary>
	public string GitHubHost { get; set; }

	public AIProvider (AIKnownProvider knownProvider) => KnownProvider = knownProvider;

	/// <summary>
	/// Changes (by Equals) whenever a setting that the Copilot process starts with changes: the host and the
	/// stored sign-in token. A running process is restarted when it no longer matches.
	/// </summary>
	public object GetCopilotConfigVersionToken () => (GitHubHost, CopilotOAuth.GetStoredToken());
}

/// <summary>A kind of AI provider that the program knows.</summary>
public abstract class AIKnownProvider
{
	/// <summary>The effort levels of a model as the provider lists them (none when it takes no reasoning hints).</summary>
	public virtual SupportedEffortList GetSupportedEffortLevels (AIModel model) =>
		new (model is { SupportsReasoningHints: true } ? model.SupportedEffortLevels : null);

	/// <summary>GitHub Copilot, through the Copilot CLI.</summary>
	public sealed class CopilotProvider : AIKnownProvider
	{
		public static readonly CopilotProvider Instance = new();
	}
}
