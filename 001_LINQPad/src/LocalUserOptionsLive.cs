namespace LINQPad;

/// <summary>
/// Options of this machine's user that take effect at once: each change is saved at once, to
/// LocalUserOptionsLive.xml in the local data folder.
/// </summary>
internal class LocalUserOptionsLive : SerializableOptions
{
	public static LocalUserOptionsLive Instance { get; } = Load<LocalUserOptionsLive> ();

	protected override string FilePath => Path.Combine (SpecialFolders.LocalUserDataLINQPad, "LocalUserOptionsLive.xml");

	/// <summary>Compilation output does not go to a Windows Dev Drive.</summary>
	public bool DisableDevDrive { get; set { field = value; SaveChange (); } }
	/// <summary>No update is offered before this day; null when updates are not deferred.</summary>
	public DateTime? DisableUpdatesUntil { get; set { field = value; SaveChange (); } }
	/// <summary>Results show in the retail Edge browser rather than WebView2.</summary>
	public bool UseRetailEdge { get; set { field = value; SaveChange (); } }
}
