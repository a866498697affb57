using System.Xml.Linq;

namespace LINQPad;

/// <summary>
/// The program's password store: passwords saved by name (connections' logins, Util.GetPassword's, a browser's
/// cookies). The program has no encryption of its own for them: they are kept in Passwords.xml in the local data
/// folder, a file that only the user may read (on Unix).
/// </summary>
public class PasswordManager
{
	public static PasswordManager Instance { get; } = new();

	public static string FilePath => Path.Combine (SpecialFolders.LocalUserDataLINQPad, "Passwords.xml");

	readonly object _lock = new();

	XElement Load () => File.Exists (FilePath) ? XElement.Load (FilePath) : new XElement ("Passwords");

	XElement Find (XElement root, string name) => root.Elements ("Password").FirstOrDefault (e => string.Equals ((string) e.Attribute ("Name"), name, StringComparison.OrdinalIgnoreCase));

	public bool HasPassword (string name) => GetPassword (name) != null;

	/// <summary>The password saved under the name (names ignore case); null if none.</summary>
	public string GetPassword (string name)
	{
		lock (_lock) return (string) Find (Load(), name);
	}

	/// <summary>Saves the password under the name; null deletes it.</summary>
	public void SetPassword (string name, string password)
	{
		lock (_lock)
		{
			var root = Load();
			Find (root, name)?.Remove();
			if (password != null) root.Add (new XElement ("Password", new XAttribute ("Name", name), password));
			Directory.CreateDirectory (Path.GetDirectoryName (FilePath));
			var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
			if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
			using var file = new FileStream (FilePath, options);
			root.Save (file);
		}
	}
}
