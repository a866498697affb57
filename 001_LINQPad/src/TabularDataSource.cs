namespace LINQPad;

/// <summary>
/// Rows of values under optional column headers: the input of a spreadsheet export. Values that wrap
/// another for display (Util.IMetaObject: highlights, dump containers …) should be stripped first.
/// </summary>
class TabularDataSource
{
	/// <summary>The column headers; null when the rows have none.</summary>
	public string[] Headers { get; }

	public IEnumerable<object[]> Rows { get; }

	public TabularDataSource (string[] headers, IEnumerable<object[]> rows)
	{
		Headers = headers;
		Rows = rows ?? [];
	}

	/// <summary>The value that a display wrapper holds (repeatedly, for wrappers of wrappers); other values as they are.</summary>
	public static object StripMeta (object value)
	{
		for (int i = 0; i < 100 && value is Util.IMetaObject meta; i++)
			value = meta.GetContent ();
		return value;
	}
}
