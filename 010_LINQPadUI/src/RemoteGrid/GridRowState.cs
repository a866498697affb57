namespace LINQPad.UI.RemoteGrid;

/// <summary>Represents the state of a grid row in the UI</summary>
enum GridRowState
{
	/// <summary>
	/// These are plain values, not flags, so a row cannot be Edited and Error at once.
	/// </summary>
	Normal, Edited, Error
}
