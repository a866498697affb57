using System.ComponentModel;
using System.Reflection;
using System.Xml.Linq;

namespace LINQPad;

/// <summary>
/// Base of the option stores (UserOptions, LocalUserOptions, AIOptions …). Each public instance field and each public
/// settable property is one setting. A store is kept in an XML file of its own (FilePath): one element per setting
/// whose value differs from a new store's, so a setting put back to its default drops out of the file. The options
/// dialog reads and writes the check-box settings by name, through reflection on the fields.
/// </summary>
internal abstract class SerializableOptions
{
	/// <summary>How queries run (the options dialog's Execution page).</summary>
	public bool FreshAppDomains, PreserveAppDomains, DisableExecuteSelection, MTAThreadingMode, MARS;

	/// <summary>The file the store is read from and written to.</summary>
	protected abstract string FilePath { get; }

	/// <summary>True while the store is being read.</summary>
	protected bool IsLoading { get; private set; }

	/// <summary>Creates the store and reads its file (a missing or unreadable file leaves the defaults).</summary>
	protected static T Load<T> () where T : SerializableOptions, new ()
	{
		var options = new T ();
		options.Read ();
		return options;
	}

	IEnumerable<MemberInfo> SettingMembers => GetType ().GetFields (BindingFlags.Public | BindingFlags.Instance).Where (f => !f.IsInitOnly)
		.Concat<MemberInfo> (GetType ().GetProperties (BindingFlags.Public | BindingFlags.Instance)
			.Where (p => p.CanRead && p.SetMethod is { IsPublic: true } && p.GetIndexParameters ().Length == 0));

	static Type TypeOf (MemberInfo m) => m is FieldInfo f ? f.FieldType : ((PropertyInfo) m).PropertyType;
	object GetValue (MemberInfo m) => m is FieldInfo f ? f.GetValue (this) : ((PropertyInfo) m).GetValue (this);
	void SetValue (MemberInfo m, object value)
	{
		if (m is FieldInfo f) f.SetValue (this, value); else ((PropertyInfo) m).SetValue (this, value);
	}

	/// <summary>The settings that differ from a new store's, as XML (root element named after the store).</summary>
	public XElement ToXElement ()
	{
		var defaults = (SerializableOptions) Activator.CreateInstance (GetType (), true);
		return new XElement (GetType ().Name,
			from m in SettingMembers
			let value = GetValue (m)
			where !Equals (value, defaults.GetValue (m))
			select value is null
				? new XElement (m.Name, new XAttribute ("null", true))
				: new XElement (m.Name, TypeDescriptor.GetConverter (TypeOf (m)).ConvertToInvariantString (value)));
	}

	/// <summary>Writes every setting to the file, replacing what it held.</summary>
	public void SaveAndOverwrite () => Write (ToXElement ());

	/// <summary>Writes only the named settings into the file, keeping the others as the file has them.</summary>
	public void SaveSelectedFields (params string[] names)
	{
		var file = ReadFile () ?? new XElement (GetType ().Name);
		var current = ToXElement ();
		foreach (var name in names)
		{
			file.Element (name)?.Remove ();
			if (current.Element (name) is { } element) file.Add (element);
		}
		Write (file);
	}

	/// <summary>Saves at once, unless the store is being read (for stores whose settings save as they change).</summary>
	protected void SaveChange ()
	{
		if (!IsLoading) SaveAndOverwrite ();
	}

	/// <summary>Puts every setting back to its default, then reads the file.</summary>
	protected void Read ()
	{
		IsLoading = true;
		try
		{
			var defaults = (SerializableOptions) Activator.CreateInstance (GetType (), true);
			var settings = SettingMembers.ToDictionary (m => m.Name);
			foreach (var m in settings.Values)
				SetValue (m, defaults.GetValue (m));

			foreach (var element in ReadFile ()?.Elements () ?? [])
				if (settings.TryGetValue (element.Name.LocalName, out var m))
					try
					{
						SetValue (m, (bool?) element.Attribute ("null") == true ? null
							: TypeDescriptor.GetConverter (TypeOf (m)).ConvertFromInvariantString (element.Value));
					}
					catch (Exception ex)
					{
						Log.Write (ex, "Reading setting " + element.Name.LocalName + " of " + FilePath);
					}
		}
		finally
		{
			IsLoading = false;
		}
	}

	XElement ReadFile ()
	{
		try
		{
			return File.Exists (FilePath) ? XElement.Load (FilePath) : null;
		}
		catch (Exception ex)
		{
			Log.Write (ex, "Reading " + FilePath);
			return null;
		}
	}

	void Write (XElement xml)
	{
		Directory.CreateDirectory (Path.GetDirectoryName (FilePath));
		xml.Save (FilePath);
	}
}
