namespace LINQPad;

/// <summary>
/// The My Scripts folder: a 'scripts' folder beside the program (portable deployment) takes precedence; else the
/// folder that the user chose, whose path is the text of CustomPathSourceFile; else the default folder
/// (Documents\LINQPad Queries when it exists, else Documents\LINQPad Scripts; ~/LINQPad/Scripts on Unix).
/// </summary>
internal static class QueryFolder
{
	public static string CustomPathSourceFile => Path.Combine (SpecialFolders.UserDataLINQPad, "querypath.txt");

	static string ExeBasedFolder => Path.Combine (AppContext.BaseDirectory, "scripts");
	public static bool IsQueryFolderExeBased => Directory.Exists (ExeBasedFolder);

	public static string DefaultQueryFolder => GetDefaultQueryFolder ();

	public static string GetDefaultQueryFolder ()
	{
		if (IsQueryFolderExeBased) return ExeBasedFolder;
		var custom = UtilCore.Try (() => File.Exists (CustomPathSourceFile) ? File.ReadAllText (CustomPathSourceFile).Trim () : null);
		if (!string.IsNullOrEmpty (custom)) return custom;
		if (GlobalConstants.IsUnix) return Path.Combine (SpecialFolders.MyDocuments, "LINQPad", "Scripts");
		var queries = Path.Combine (SpecialFolders.MyDocuments, "LINQPad Queries");
		return Directory.Exists (queries) ? queries : Path.Combine (SpecialFolders.MyDocuments, "LINQPad Scripts");
	}
}
