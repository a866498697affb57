namespace LINQPad;

/// <summary>Options of this machine's user (from the environment until the options dialog sets them).</summary>
internal class LocalUserOptions
{
	public static LocalUserOptions Instance { get; } = new ();

	/// <summary>The lowest / highest Copilot CLI version to use, or null for the one the SDK asks for.</summary>
	public string CopilotCliMinVersion { get; set; } = Environment.GetEnvironmentVariable ("LINQPAD_COPILOT_CLI_MIN");
	public string CopilotCliMaxVersion { get; set; } = Environment.GetEnvironmentVariable ("LINQPAD_COPILOT_CLI_MAX");
	/// <summary>The npm registry to download the Copilot tools from, or null for npm's settings.</summary>
	public string CopilotNpmRegistry { get; set; } = Environment.GetEnvironmentVariable ("LINQPAD_COPILOT_NPM_REGISTRY");
}
