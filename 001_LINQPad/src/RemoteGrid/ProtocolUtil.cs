using System.Collections;
using System.Globalization;

namespace LINQPad.RemoteGrid;

/// <summary>What crosses the channel as a grid's values: the types that records carry, and how other values become them.</summary>
public static class ProtocolUtil
{
	/// <summary>The types that a record carries as themselves (a value's type code is its index here plus one).</summary>
	public static readonly Type[] SerializableTypes =
	[
		typeof (string), typeof (bool), typeof (byte), typeof (sbyte), typeof (short), typeof (ushort), typeof (int), typeof (uint),
		typeof (long), typeof (ulong), typeof (float), typeof (double), typeof (decimal), typeof (char), typeof (DateTime),
		typeof (DateTimeOffset), typeof (TimeSpan), typeof (Guid), typeof (DateOnly), typeof (TimeOnly), typeof (byte[]), typeof (RemoteValue)
	];

	/// <summary>The type of the values that a member of this type gives in records: itself (or its Nullable), string for an enum, else RemoteValue.</summary>
	public static Type GetSerializableType (Type type)
	{
		var underlying = Nullable.GetUnderlyingType (type);
		if (SerializableTypes.Contains (underlying ?? type)) return type;
		if ((underlying ?? type).IsEnum) return typeof (string);
		return typeof (RemoteValue);
	}

	/// <summary>A value as a record carries it: as it is, an enum as its name, anything else as a RemoteValue.</summary>
	public static object ToSerializable (object value) => value switch
	{
		null => null,
		Enum e => e.ToString (),
		RemoteValue => value,
		_ when SerializableTypes.Contains (value.GetType ()) => value,
		ICollection c => new RemoteValue (TypeUtil.FormatTypeName (value.GetType ()) + " (" + c.Count + " items)", true, true, c.Count, false),
		IEnumerable => new RemoteValue (TypeUtil.FormatTypeName (value.GetType ()), true, true, -1, false),
		_ => new RemoteValue (value.ToString (), true, false, -1, false)
	};

	/// <summary>The text of a carried value for copying and export; cultureRobust writes numbers and dates in the invariant culture (dates as ISO 8601).</summary>
	public static string ToText (object value, bool cultureRobust) => value switch
	{
		null => "",
		RemoteValue rv => rv.Text,
		byte[] bytes => Convert.ToBase64String (bytes),
		DateTime d when cultureRobust => d.ToString ("o", CultureInfo.InvariantCulture),
		DateTimeOffset d when cultureRobust => d.ToString ("o", CultureInfo.InvariantCulture),
		IFormattable f => f.ToString (null, cultureRobust ? CultureInfo.InvariantCulture : CultureInfo.CurrentCulture),
		_ => value.ToString ()
	};
}
