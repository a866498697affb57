namespace LINQPad.UI.EditorTagging;

/// <summary>
/// Represents the position of a "diff".
/// </summary>
internal record DiffPos(
	int StartOffset,
	int InsertionLength,
	int InsertionLineCount);
