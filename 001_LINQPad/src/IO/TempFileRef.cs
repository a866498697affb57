namespace LINQPad.IO;

/// <summary>A file in the program's temp folder, deleted when asked (or on dispose).</summary>
public class TempFileRef : IDisposable
{
	public readonly string FullPath;

	TempFileRef (string fullPath) => FullPath = fullPath;

	const string _chars = "abcdefghijklmnopqrstuvwxyz0123456789";

	/// <summary>A random name of n lower-case letters and digits.</summary>
	public static string GetRandomName (int length) =>
		new string (Enumerable.Range (0, length).Select (_ => _chars[Random.Shared.Next (_chars.Length)]).ToArray());

	/// <summary>A new, unused path in the temp folder: prefix, a random part, and the extension.</summary>
	public static TempFileRef GetRandom (string prefix, string extension)
	{
		Directory.CreateDirectory (Settings.TempFolder);
		string path;
		do path = Path.Combine (Settings.TempFolder, prefix + "_" + GetRandomName (8) + extension);
		while (File.Exists (path));
		return new TempFileRef (path);
	}

	public void DeleteNow () => Util.Try (() => { if (File.Exists (FullPath)) File.Delete (FullPath); });

	public void Dispose () => DeleteNow();
}
