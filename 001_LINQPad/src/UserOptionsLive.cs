namespace LINQPad;

/// <summary>The user's options that take effect at once (read from the environment until the options dialog sets them).</summary>
internal class UserOptionsLive
{
	public static UserOptionsLive Instance { get; } = new ();

	/// <summary>Compile with the compilers' preview language features.</summary>
	public bool UseLatestRoslynFeatures { get; set; } = Environment.GetEnvironmentVariable ("LINQPAD_PREVIEW_LANGUAGE") == "1";

	/// <summary>The user has seen the hint next to the Edit button of a result grid (shown once).</summary>
	public bool ExplorerEditButtonSeen { get; set; }
}
