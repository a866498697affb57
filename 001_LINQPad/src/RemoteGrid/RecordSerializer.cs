namespace LINQPad.RemoteGrid;

/// <summary>
/// The bytes of a grid record: the row's markup, then each value (a type code from <see cref="ProtocolUtil.SerializableTypes"/>,
/// 0 for null, and the value) with its markup. A RemoteValue reads back through wrap (so that the program can keep its own copy).
/// </summary>
public static class RecordSerializer
{
	public static byte[] Serialize (ValueDecorator[] values, ValueMarkup? rowMarkup = null)
	{
		var stream = new MemoryStream ();
		using var writer = new BinaryWriter (stream);
		WriteMarkup (writer, rowMarkup);
		writer.Write (values.Length);
		foreach (var value in values)
		{
			WriteValue (writer, value.Value);
			WriteMarkup (writer, value.Markup);
		}
		writer.Flush ();
		return stream.ToArray ();
	}

	public static ValueDecorator[] Deserialize (byte[] data, Func<RemoteValue, RemoteValue> wrap) => Deserialize (data, wrap, out _);

	public static ValueDecorator[] Deserialize (byte[] data, Func<RemoteValue, RemoteValue> wrap, out ValueMarkup? rowMarkup)
	{
		using var reader = new BinaryReader (new MemoryStream (data));
		rowMarkup = ReadMarkup (reader);
		var values = new ValueDecorator[reader.ReadInt32 ()];
		for (int i = 0; i < values.Length; i++)
		{
			var value = ReadValue (reader);
			values[i] = new ValueDecorator (value is RemoteValue rv && wrap != null ? wrap (rv) : value, ReadMarkup (reader));
		}
		return values;
	}

	static void WriteMarkup (BinaryWriter writer, ValueMarkup? markup)
	{
		writer.Write (markup.HasValue);
		if (markup is { } m) writer.Write (m.Color.ToArgb ());
	}

	static ValueMarkup? ReadMarkup (BinaryReader reader) => reader.ReadBoolean () ? new ValueMarkup (System.Drawing.Color.FromArgb (reader.ReadInt32 ())) : null;

	static void WriteValue (BinaryWriter w, object value)
	{
		w.Write ((byte)(value == null ? 0 : Array.IndexOf (ProtocolUtil.SerializableTypes, value is RemoteValue ? typeof (RemoteValue) : value.GetType ()) + 1));
		switch (value)
		{
			case string s: w.Write (s); break;
			case bool b: w.Write (b); break;
			case byte b: w.Write (b); break;
			case sbyte b: w.Write (b); break;
			case short n: w.Write (n); break;
			case ushort n: w.Write (n); break;
			case int n: w.Write (n); break;
			case uint n: w.Write (n); break;
			case long n: w.Write (n); break;
			case ulong n: w.Write (n); break;
			case float n: w.Write (n); break;
			case double n: w.Write (n); break;
			case decimal n: w.Write (n); break;
			case char c: w.Write (c); break;
			case DateTime d: w.Write (d.ToBinary ()); break;
			case DateTimeOffset d: w.Write (d.Ticks); w.Write (d.Offset.Ticks); break;
			case TimeSpan t: w.Write (t.Ticks); break;
			case Guid g: w.Write (g.ToByteArray ()); break;
			case DateOnly d: w.Write (d.DayNumber); break;
			case TimeOnly t: w.Write (t.Ticks); break;
			case byte[] bytes: w.Write (bytes.Length); w.Write (bytes); break;
			case RemoteValue rv: w.Write (rv.Text ?? ""); w.Write (rv.IsLink); w.Write (rv.IsCollection); w.Write (rv.ItemCount); w.Write (rv.IsEditable); break;
			case null: break;
			default: throw new NotSupportedException ("A grid record can't carry a " + value.GetType () + " (see ProtocolUtil.ToSerializable).");
		}
	}

	static object ReadValue (BinaryReader r) => r.ReadByte () switch
	{
		0 => null,
		1 => r.ReadString (),
		2 => r.ReadBoolean (),
		3 => r.ReadByte (),
		4 => r.ReadSByte (),
		5 => r.ReadInt16 (),
		6 => r.ReadUInt16 (),
		7 => r.ReadInt32 (),
		8 => r.ReadUInt32 (),
		9 => r.ReadInt64 (),
		10 => r.ReadUInt64 (),
		11 => r.ReadSingle (),
		12 => r.ReadDouble (),
		13 => r.ReadDecimal (),
		14 => r.ReadChar (),
		15 => DateTime.FromBinary (r.ReadInt64 ()),
		16 => new DateTimeOffset (r.ReadInt64 (), new TimeSpan (r.ReadInt64 ())),
		17 => new TimeSpan (r.ReadInt64 ()),
		18 => new Guid (r.ReadBytes (16)),
		19 => DateOnly.FromDayNumber (r.ReadInt32 ()),
		20 => new TimeOnly (r.ReadInt64 ()),
		21 => r.ReadBytes (r.ReadInt32 ()),
		22 => new RemoteValue (r.ReadString (), r.ReadBoolean (), r.ReadBoolean (), r.ReadInt32 (), r.ReadBoolean ()),
		var code => throw new InvalidDataException ("Unknown value code " + code + " in a grid record.")
	};
}
