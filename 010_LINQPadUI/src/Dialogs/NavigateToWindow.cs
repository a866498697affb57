namespace LINQPad.UI.Dialogs;

/// <summary>
/// The "navigate to" search over queries and commands. Its images, by the keys that
/// MyQueries.FileNode gives file kinds, also go on the recently-used entries of the File menu.
/// </summary>
internal partial class NavigateToWindow
{
	public static readonly Dictionary<string, ImageSource> Images = new();

	public static void PopulateImages()
	{
		if (Images.Count > 0) return;
		Images["Query"] = WpfImages.Search;
	}

	/// <summary>After the key bindings change. The search over commands (with their shortcuts) isn't here, so it keeps no list to clear.</summary>
	public static void ClearCommandCache() { }
}
