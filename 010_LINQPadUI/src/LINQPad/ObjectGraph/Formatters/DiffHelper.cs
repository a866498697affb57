using DiffPlex;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;

namespace LINQPad.ObjectGraph.Formatters;

/// <summary>Line differences between two texts (DiffPlex's inline model: unchanged, deleted and inserted lines in order).</summary>
static class DiffHelper
{
	/// <summary>Texts with more lines than this are not compared line by line.</summary>
	const int MaxLines = 20000;

	/// <summary>
	/// The lines of both texts in order, each marked unchanged, deleted or inserted. isFullDiff is true when the texts
	/// are the same (the diff is complete as it is: nothing to change). compareLines comes back false, with null
	/// pieces, when the texts are too big to compare line by line.
	/// </summary>
	public static List<DiffPiece> BuildDiff (string oldText, string newText, ref bool compareLines, out bool isFullDiff)
	{
		isFullDiff = oldText == newText;
		if (isFullDiff) return new();
		if (!compareLines || oldText.Count (c => c == '\n') > MaxLines || newText.Count (c => c == '\n') > MaxLines)
		{
			compareLines = false;
			return null;
		}
		return new InlineDiffBuilder (new Differ()).BuildDiffModel (oldText.Replace ("\r\n", "\n"), newText.Replace ("\r\n", "\n"), false).Lines;
	}
}
