namespace LINQPad;

/// <summary>
/// The program that hosts the runtime: the GUI, or a command-line or query process.
/// </summary>
abstract class AppHost
{
	public static AppHost Instance { get; set; }

	/// <summary>True when the host runs queries without a user (the command-line runner).</summary>
	public virtual bool IsAutomated => false;
}

/// <summary>
/// The GUI as host.
/// </summary>
class GuiAppHost : AppHost
{
	/// <summary>Runs an action on the GUI thread.</summary>
	public Action<Action> PostToUIThread { get; set; }

	/// <summary>The edition that the user's licence gives (Free until a licence is checked).</summary>
	public AppEdition Edition { get; set; }
}

static class LPUtil
{
	/// <summary>The GUI's main window handle, for parenting dialogs.</summary>
	public static IntPtr HostWindowHandle { get; set; }
}
