using System.Xml.Linq;

namespace LINQPad.UI.SchemaTreeInternal;

/// <summary>
/// The connections of the explorer. Those that the user chose to remember (Repository.Persist) are kept in Connections.xml
/// in the user's data folder, each in the form that a query file's header holds its connection (Repository.ToXElement), and
/// are loaded at start. Their passwords (and a connection string to be kept encrypted) are kept by the password store
/// (PasswordManager), under the connection's ID.
/// </summary>
static class ConnectionStore
{
	/// <summary>The explorer's connections, in the order they were added.</summary>
	public static readonly List<Repository> Repositories = new();

	static string FilePath => Path.Combine (SpecialFolders.UserDataLINQPad, "Connections.xml");

	/// <summary>Reads the connection groups and the remembered connections, with their passwords (the explorer does so at start).</summary>
	public static void LoadFromDisk()
	{
		ConnectionGroup.LoadFromDisk();
		Repositories.Clear();
		if (!File.Exists (FilePath)) return;
		foreach (var element in Retry.LocalFileIO (() => XElement.Load (FilePath), 3).Elements ("Connection"))
			try
			{
				var repository = Repository.FromXElement (element);
				repository.Persist = true;
				repository.DatabaseInfo.Password = PasswordManager.Instance.GetPassword (SecretName (repository, "Password")) ?? "";
				if (repository.DatabaseInfo.EncryptCustomCxString) repository.DatabaseInfo.CustomCxString = PasswordManager.Instance.GetPassword (SecretName (repository, "CustomCxString")) ?? "";
				Add (repository, false);
			}
			catch (DisplayToUserException ex) { Log.Write (ex.Message); }
	}

	/// <summary>Adds a connection to the explorer's; with save, the file of remembered connections is written.</summary>
	public static void Add (Repository repository, bool save = true)
	{
		repository.SortOrder = Repositories.Count;
		// A driver that saves a changed password changes the connection.
		repository.PasswordSaved = _ => SaveToDisk (repository);
		Repositories.Add (repository);
		if (save) SaveToDisk (repository);
	}

	/// <summary>
	/// Writes the remembered connections, and the passwords of changed (added, or its driver saved one) to the password store.
	/// The others' are there already, and a password that was asked for and not to be saved stays out.
	/// </summary>
	public static void SaveToDisk (Repository changed)
	{
		var remembered = Repositories.Where (r => r.Persist).ToArray();
		if (changed is { Persist: true } r)
		{
			if (!string.IsNullOrEmpty (r.DatabaseInfo.Password)) PasswordManager.Instance.SetPassword (SecretName (r, "Password"), r.DatabaseInfo.Password);
			if (r.DatabaseInfo.EncryptCustomCxString) PasswordManager.Instance.SetPassword (SecretName (r, "CustomCxString"), r.DatabaseInfo.CustomCxString);
		}
		var doc = new XElement ("Connections", remembered.Select (r => r.ToXElement()));
		Directory.CreateDirectory (SpecialFolders.UserDataLINQPad);
		Retry.LocalFileIO (() => doc.Save (FilePath), 3);
	}

	static string SecretName (Repository repository, string setting) => ".connection:" + repository.ID + " " + setting;
}
