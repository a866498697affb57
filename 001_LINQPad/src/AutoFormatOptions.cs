namespace LINQPad;

/// <summary>
/// How the editor formats C# as the user types (the options dialog's code-formatting page), kept in
/// AutoFormattingOptions.xml in the settings folder. The dialog's check boxes store whether a setting differs from
/// the box's default.
/// </summary>
internal class AutoFormatOptions : SerializableOptions
{
	public static AutoFormatOptions Instance { get; } = Load<AutoFormatOptions> ();

	protected override string FilePath => Path.Combine (LocalUserOptions.Instance.GetSettingsFolder (), "AutoFormattingOptions.xml");

	/// <summary>Reads the options again from the settings folder.</summary>
	public static void Refresh () => Instance.Read ();

	public bool InsertSpaceAfterMethodName, NoSpaceAfterControlFlowStatements;
	public bool OpenBraceSameLineForTypes, OpenBraceSameLineForMethods, OpenBraceSameLineForOtherBlocks, ElseCatchFinallySameLine;
	public bool NoAutoInsertClosingBrace, NoAutoInsertClosingParen, NoAutoFormatOnEndBlock, NoAutoFormatOnPaste;
}
