using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Text;
using LINQPad.ExecutionModel;
using LINQPad.Extensibility.DataContext;

namespace LINQPad.RemoteGrid;

/// <summary>
/// Serves a dumped object to the program's results grid, from the query process: a collection as a table (one row an
/// item, one column a public property or field of the item type, or one column of the items themselves when they are
/// simple values), any other object as a detail grid (its members as rows). Rows are read up to the user's
/// "most rows for grids" option. The rows can be edited when the query's data-context driver gives a SaveChangesAdapter
/// for them (as the explorer grid asks it): the members it names take the grid's edits, and it saves and deletes the rows.
/// </summary>
class GridServer : IGridServer
{
	readonly List<object> _items;
	readonly Func<object, object>[] _getters;
	readonly MemberInfo[] _members;
	readonly object _source;
	readonly Type _itemType;
	readonly SaveChangesAdapter _saveChangesAdapter;
	readonly object _lock = new ();
	CancellationTokenSource _backgroundTasks = new ();
	Proxy<IGridClient> _client;
	int _lastSortField = -1;

	public readonly GridMetadata Metadata;

	/// <summary>The items, as read from the source.</summary>
	public IReadOnlyList<object> Items => _items;

	public GridServer (object source)
	{
		var isTable = source is IEnumerable and not string;
		_items = isTable ? ((IEnumerable)source).Cast<object> ().Take (UserOptions.Instance.MaxQueryRowsForGrid ?? int.MaxValue).ToList () : [source];
		var itemType = isTable ? GetItemType (source.GetType ()) : source.GetType ();
		var members = TypeUtil.IsSimple (itemType, false, true) ? [] : itemType.GetProperties (BindingFlags.Public | BindingFlags.Instance)
			.Where (p => p.CanRead && p.GetIndexParameters ().Length == 0).Cast<MemberInfo> ()
			.Concat (itemType.GetFields (BindingFlags.Public | BindingFlags.Instance)).ToArray ();

		var fields = members.Length == 0
			? [NewField (0, isTable ? TypeUtil.FormatTypeName (itemType) : "Value", itemType)]
			: members.Select ((m, i) => NewField (i, m.Name, m is PropertyInfo p ? p.PropertyType : ((FieldInfo)m).FieldType)).ToArray ();
		_getters = members.Length == 0 ? [item => item] : members.Select (m => m is PropertyInfo p ? TypeUtil.GenDynamicProp (p) : TypeUtil.GenDynamicField ((FieldInfo)m)).ToArray ();
		(_members, _source, _itemType) = (members, source, itemType);

		// If the query runs over a data context, its driver says whether (and which members of) these rows can be edited.
		if (Server.CurrentServer?.DataContextDriver != null && Util.CurrentDataContext != null && members.Length > 0)
			_saveChangesAdapter = Server.CurrentServer.DataContextDriver.CreateSaveChangesAdapter (itemType, source, _items.FirstOrDefault (), null);
		var editable = _saveChangesAdapter?.GetEditableMembers () ?? [];
		var maxLengths = _saveChangesAdapter?.GetEditableMemberMaxInputLengths ();
		for (int i = 0; i < editable.Length; i++)
			if (fields.FirstOrDefault (f => f.HeaderText == editable[i] && members[f.Index] is PropertyInfo { CanWrite: true } or FieldInfo { IsInitOnly: false }) is { } field)
				(field.IsReadOnly, field.MaxInputLength) = (false, maxLengths?.ElementAtOrDefault (i) ?? 0);
		if (!fields.Any (f => !f.IsReadOnly)) _saveChangesAdapter = null;

		Metadata = new GridMetadata
		{
			Fields = fields,
			IsDetail = !isTable,
			DetailTypeName = isTable ? null : TypeUtil.FormatTypeName (itemType),
			InitialItemCount = _items.Count,
			AllowEditing = _saveChangesAdapter != null
		};
		foreach (var item in _items.OfType<INotifyPropertyChanged> ()) item.PropertyChanged += ItemChanged;
	}

	/// <summary>What the program's grid needs to show this table (the server goes as a proxy).</summary>
	public GridServerEventArgs ToEventArgs () => new () { GridServer = this, Metadata = Metadata, DetailRow = Metadata.IsDetail ? GetRecord (0) : null };

	static DataField NewField (int index, string header, Type type) => new ()
	{
		Index = index,
		HeaderText = header,
		ValueType = type,
		SerializableValueType = ProtocolUtil.GetSerializableType (type),
		Kind = type == typeof (bool) ? DataFieldKind.Bool : type == typeof (bool?) ? DataFieldKind.Flags : type == typeof (object) ? DataFieldKind.Flex : DataFieldKind.Text,
		EnumValues = TypeUtil.CollapseNullable (type).IsEnum ? Enum.GetNames (TypeUtil.CollapseNullable (type)) : null,
		IsReadOnly = true
	};

	static Type GetItemType (Type collectionType) =>
		collectionType.GetInterfaces ().Append (collectionType).FirstOrDefault (i => i.IsGenericType && i.GetGenericTypeDefinition () == typeof (IEnumerable<>))?.GetGenericArguments ()[0]
		?? typeof (object);

	object GetValue (int itemIndex, int fieldIndex) => _getters[fieldIndex] (_items[itemIndex]);

	void ItemChanged (object sender, PropertyChangedEventArgs e)
	{
		int index;
		lock (_lock) index = _items.IndexOf (sender);
		if (index >= 0) _client?.Run (c => c.ItemUpdated (index));
	}

	public void SetClient (Proxy<IGridClient> client) => _client = client;

	public bool StartEditSession () => Metadata.AllowEditing;

	/// <summary>Writes the record's editable values into the item (a new one for a new row) and saves it through the adapter.</summary>
	public string SaveChanges (byte[] itemData, int itemIndex, bool isNew)
	{
		if (_saveChangesAdapter == null) return "This grid's rows can't be edited.";
		try
		{
			var values = RecordSerializer.Deserialize (itemData, null);
			lock (_lock)
			{
				var item = isNew ? Activator.CreateInstance (_itemType) : _items[itemIndex];
				foreach (var field in Metadata.Fields.Where (f => !f.IsReadOnly))
				{
					var type = TypeUtil.CollapseNullable (field.ValueType);
					var value = values[field.Index].Value is string s && type.IsEnum ? Enum.Parse (type, s) : values[field.Index].Value;
					if (_members[field.Index] is PropertyInfo p) p.SetValue (item, value); else ((FieldInfo)_members[field.Index]).SetValue (item, value);
				}
				if (isNew)
				{
					_saveChangesAdapter.SaveNewRow (_source, item);
					_items.Add (item);
				}
				else
					_saveChangesAdapter.SaveEditedRow (item);
			}
			return null;
		}
		catch (Exception ex)
		{
			return ex.GetBaseException ().Message;
		}
	}

	/// <summary>Deletes the items through the adapter; they leave the grid only when that succeeds.</summary>
	public string DeleteRows (int[] itemIndexes)
	{
		if (_saveChangesAdapter == null) return "This grid's rows can't be edited.";
		try
		{
			lock (_lock)
			{
				var rows = itemIndexes.Select (i => _items[i]).ToArray ();
				_saveChangesAdapter.DeleteRows (rows);
				foreach (var row in rows) _items.Remove (row);
			}
			return null;
		}
		catch (Exception ex)
		{
			return ex.GetBaseException ().Message;
		}
	}

	public void RemoveRemote ()
	{
		lock (_lock)
		{
			foreach (var item in _items.OfType<INotifyPropertyChanged> ()) item.PropertyChanged -= ItemChanged;
			_items.Clear ();
			_client = null;
		}
	}

	public int GetItemCount ()
	{
		lock (_lock) return _items.Count;
	}

	public byte[] GetRecord (int itemIndex)
	{
		lock (_lock)
			return RecordSerializer.Serialize (_getters.Select ((_, f) => new ValueDecorator (ProtocolUtil.ToSerializable (GetValue (itemIndex, f)), null)).ToArray ());
	}

	public void Sort (int fieldIndex)
	{
		lock (_lock)
		{
			var descending = _lastSortField == fieldIndex;
			_lastSortField = descending ? -1 : fieldIndex;
			var keys = _items.Select (item => _getters[fieldIndex] (item));
			var sorted = descending ? _items.Zip (keys).OrderByDescending (x => x.Second, ValueComparer.Instance) : _items.Zip (keys).OrderBy (x => x.Second, ValueComparer.Instance);
			var list = sorted.Select (x => x.First).ToList ();
			_items.Clear ();
			_items.AddRange (list);
		}
	}

	public int? Search (int fieldIndex, string text)
	{
		lock (_lock)
		{
			for (int i = 0; i < _items.Count; i++)
				if (ProtocolUtil.ToText (ProtocolUtil.ToSerializable (GetValue (i, fieldIndex)), false).StartsWith (text, StringComparison.CurrentCultureIgnoreCase))
					return i;
			return null;
		}
	}

	public string HandleLinkClick (int fieldIndex, int itemIndex)
	{
		object value;
		lock (_lock) value = GetValue (itemIndex, fieldIndex);
		value.Dump (Metadata.Fields[fieldIndex].HeaderText);
		return null;
	}

	public void CancelBackgroundTasks () => Interlocked.Exchange (ref _backgroundTasks, new ()).Cancel ();

	/// <summary>The selected cells' texts, row by row (the headers first when the selection includes them).</summary>
	IEnumerable<string[]> GetRows (UIGridSelection selection, bool cultureRobust)
	{
		var cancel = _backgroundTasks.Token;
		lock (_lock)
		{
			var columns = selection.RealColumnIndexes.Where (i => i >= 0 && i < _getters.Length).ToArray ();
			var rows = new List<string[]> ();
			if (selection.IncludeHeaders) rows.Add (columns.Select (i => Metadata.Fields[i].HeaderText).ToArray ());
			for (int r = Math.Max (0, selection.RowStart); r <= Math.Min (selection.RowEnd, _items.Count - 1); r++)
			{
				cancel.ThrowIfCancellationRequested ();
				rows.Add (columns.Select (c => ProtocolUtil.ToText (ProtocolUtil.ToSerializable (GetValue (r, c)), cultureRobust)).ToArray ());
			}
			return rows;
		}
	}

	public string GetText (UIGridSelection selection) =>
		string.Join (Environment.NewLine, GetRows (selection, false).Select (row => string.Join ("\t", row)));

	public string GetHtml (UIGridSelection selection)
	{
		var html = new StringBuilder ("<table>");
		var header = selection.IncludeHeaders;
		foreach (var row in GetRows (selection, false))
		{
			var tag = header ? "th" : "td";
			html.Append ("<tr>").AppendJoin ("", row.Select (cell => $"<{tag}>{WebUtility.HtmlEncode (cell)}</{tag}>")).Append ("</tr>");
			header = false;
		}
		return html.Append ("</table>").ToString ();
	}

	public bool ToHtml (string filePath, UIGridSelection selection)
	{
		File.WriteAllText (filePath, "<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head><body>" + GetHtml (selection) + "</body></html>");
		return true;
	}

	/// <summary>Writes CSV: with cultureRobust, comma-separated and invariant; otherwise with the culture's list separator and formats.</summary>
	public bool ToCsv (string filePath, UIGridSelection selection, bool cultureRobust)
	{
		var separator = cultureRobust ? "," : CultureInfo.CurrentCulture.TextInfo.ListSeparator;
		string Quote (string cell) => cell.IndexOfAny ([.. separator, '"', '\r', '\n']) < 0 ? cell : "\"" + cell.Replace ("\"", "\"\"") + "\"";
		File.WriteAllLines (filePath, GetRows (selection, cultureRobust).Select (row => string.Join (separator, row.Select (Quote))), new UTF8Encoding (true));
		return true;
	}

	/// <summary>Writes an Excel workbook, or opens one in the spreadsheet program when filePath is null; plain writes every cell as text.</summary>
	public bool ToSpreadsheet (string filePath, UIGridSelection selection, bool plain)
	{
		IEnumerable<object[]> rows;
		lock (_lock)
		{
			var columns = selection.RealColumnIndexes.Where (i => i >= 0 && i < _getters.Length).ToArray ();
			rows = Enumerable.Range (Math.Max (0, selection.RowStart), Math.Max (0, Math.Min (selection.RowEnd, _items.Count - 1) - Math.Max (0, selection.RowStart) + 1))
				.Select (r => columns.Select (c => ProtocolUtil.ToSerializable (GetValue (r, c)) is var v && (plain || v is RemoteValue) ? ProtocolUtil.ToText (v, false) : v).ToArray ())
				.ToList ();
			var sheet = Spreadsheet.Worksheet.FromData (new TabularDataSource (selection.IncludeHeaders ? columns.Select (i => Metadata.Fields[i].HeaderText).ToArray () : null, rows));
			if (filePath == null) sheet.Open ();
			else sheet.Save (filePath);
		}
		return true;
	}

	/// <summary>Orders values: nulls first, then values of one comparable type by their own order, others by their text.</summary>
	class ValueComparer : IComparer<object>
	{
		public static readonly ValueComparer Instance = new ();

		public int Compare (object x, object y) =>
			x == null || y == null ? (x == null ? 0 : 1) - (y == null ? 0 : 1) :
			x.GetType () == y.GetType () && x is IComparable c ? c.CompareTo (y) :
			string.Compare (x.ToString (), y.ToString (), StringComparison.CurrentCulture);
	}
}
