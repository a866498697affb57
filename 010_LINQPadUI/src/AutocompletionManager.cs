namespace LINQPad.UI;

/// <summary>
/// The licence side of autocompletion and the AI features. There is no licence here: the edition
/// is the free one, which has neither.
/// </summary>
internal static class AutocompletionManager
{
	/// <summary>The editions that a licence can give, as numbers comparable with MainForm.Edition.</summary>
	public static class RegistrationStatus
	{
		public const int Pro = (int)AppEdition.Pro;
		public const int Developer = (int)AppEdition.Developer;
	}

	/// <summary>True when a licence turns the AI features off; without a licence nothing does.</summary>
	public static bool DisableAI => false;

	/// <summary>The expression that a quick-info tip offers to watch in the debugger; a new tip clears it.</summary>
	public static string CurrentWatchExpr { get; set; }

	/// <summary>The options dialog's power-tick character.</summary>
	public static char PowerTickCharacter { get; set; } = UserOptions.Instance.PowerTickCharacter;
}
