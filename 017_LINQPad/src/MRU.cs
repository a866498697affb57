/*
 * A most-recently-used list of names (query paths, server names, folders, searches), newest first. Each list is
 * kept in a text file of its own under the user data folder, one name per line, and read on first use; with
 * UserOptions.NoMRUs set, the lists live in memory only. Names compare without regard to case, so re-using a
 * name moves it to the top instead of adding it twice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LINQPad;

class MRU
{
	public static readonly MRU QueryNames = new ("QueryNames");
	public static readonly MRU ServerNames = new ("ServerNames");
	public static readonly MRU AzureServerNames = new ("AzureServerNames");
	public static readonly MRU MyScriptLocations = new ("MyScriptLocations", 10);
	public static readonly MRU SettingsLocations = new ("SettingsLocations", 10);
	public static readonly MRU SnippetLocations = new ("SnippetLocations", 10);
	public static readonly MRU PluginLocations = new ("PluginLocations", 10);

	readonly string _name;
	readonly int _maxCount;
	List<string> _names;

	public MRU (string name, int maxCount = 20)
	{
		_name = name;
		_maxCount = maxCount;
	}

	string FilePath => Path.Combine (SpecialFolders.UserDataLINQPad, "MRU", _name + ".txt");

	List<string> Names
	{
		get
		{
			if (_names != null) return _names;
			_names = new List<string> ();
			if (!UserOptions.Instance.NoMRUs)
				try
				{
					if (File.Exists (FilePath))
						_names.AddRange (File.ReadAllLines (FilePath).Where (n => n.Trim ().Length > 0).Take (_maxCount));
				}
				catch (Exception ex)
				{
					Log.Write (ex, "MRU read " + _name);
				}
			return _names;
		}
	}

	/// <summary>The names, most recently used first.</summary>
	public string[] GetNames ()
	{
		lock (this) return Names.ToArray ();
	}

	/// <summary>Puts the name at the top of the list (dropping the oldest beyond the limit) and saves the list.</summary>
	public void RegisterUse (string name)
	{
		if (string.IsNullOrWhiteSpace (name)) return;
		lock (this)
		{
			Names.RemoveAll (n => string.Equals (n, name, StringComparison.OrdinalIgnoreCase));
			Names.Insert (0, name);
			if (Names.Count > _maxCount) Names.RemoveRange (_maxCount, Names.Count - _maxCount);
			Save ();
		}
	}

	/// <summary>Removes the name (for instance a file that no longer exists) and saves the list.</summary>
	public void Unregister (string name)
	{
		lock (this)
			if (Names.RemoveAll (n => string.Equals (n, name, StringComparison.OrdinalIgnoreCase)) > 0)
				Save ();
	}

	void Save ()
	{
		if (UserOptions.Instance.NoMRUs) return;
		try
		{
			Directory.CreateDirectory (Path.GetDirectoryName (FilePath));
			File.WriteAllLines (FilePath, _names);
		}
		catch (Exception ex)
		{
			Log.Write (ex, "MRU save " + _name);
		}
	}
}
