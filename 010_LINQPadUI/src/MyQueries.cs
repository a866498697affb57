namespace LINQPad.UI;

/// <summary>The My Queries tree: the user's query files.</summary>
internal partial class MyQueries
{
	internal partial class FileNode
	{
		/// <summary>The image key of a file kind: "Query" for query files (.linq), else null.</summary>
		public static string GetImageKeyFromFileExtension (string extension)
			=> string.Equals (extension, ".linq", StringComparison.OrdinalIgnoreCase) ? "Query" : null;
	}
}
