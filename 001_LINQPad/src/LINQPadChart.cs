using System.Collections;

namespace LINQPad;

/// <summary>
/// A chart of query results, apart from any renderer: the X values that all series share, and the Y series, each
/// with its series type, name, values and whether it is plotted against the secondary Y axis. The UI runtime (017,
/// ChartExtensions) turns it into a Windows chart or a bitmap.
/// </summary>
public class LINQPadChart
{
	public object[] XSeries { get; }

	public List<(Util.SeriesType SeriesType, string Name, object[] Values, bool UseSecondaryYAxis)> YSeries { get; } = new ();

	public LINQPadChart (IEnumerable xSeries) => XSeries = xSeries.Cast<object> ().ToArray ();

	/// <summary>Adds a Y series over the X values; an unnamed series is called "Series" plus its number.</summary>
	public LINQPadChart AddYSeries (IEnumerable values, Util.SeriesType seriesType = Util.SeriesType.Column, string name = null, bool useSecondaryYAxis = false)
	{
		YSeries.Add ((seriesType, name ?? "Series" + (YSeries.Count + 1), values.Cast<object> ().ToArray (), useSecondaryYAxis));
		return this;
	}

	/// <summary>
	/// A chart whose only Y series holds composite values (tuples, anonymous or other objects, rather than numbers or
	/// collections) comes back as a new chart with one Y series per numeric property or field of those values, named
	/// after the member and drawn like the original series. Any other chart comes back as it is.
	/// </summary>
	public LINQPadChart ExpandSingleSeries ()
	{
		if (YSeries.Count != 1) return this;

		var (seriesType, _, values, useSecondaryYAxis) = YSeries[0];
		var sample = values.FirstOrDefault (v => v != null);
		if (sample == null || sample is IConvertible or IEnumerable) return this;

		var members = sample.GetType ().GetMembers (System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
			.Select (m => m switch
			{
				System.Reflection.PropertyInfo p when p.GetIndexParameters ().Length == 0 => (m.Name, Type: p.PropertyType, Get: (Func<object, object>) p.GetValue),
				System.Reflection.FieldInfo f => (m.Name, Type: f.FieldType, Get: f.GetValue),
				_ => default
			})
			.Where (m => m.Get != null && IsNumeric (Nullable.GetUnderlyingType (m.Type) ?? m.Type))
			.ToArray ();

		if (members.Length == 0) return this;

		var expanded = new LINQPadChart (XSeries);
		var type = sample.GetType ();
		foreach (var member in members)
			expanded.AddYSeries (values.Select (v => type.IsInstanceOfType (v) ? member.Get (v) : null), seriesType, member.Name, useSecondaryYAxis);

		return expanded;
	}

	static bool IsNumeric (Type t) => !t.IsEnum && Type.GetTypeCode (t) is >= TypeCode.SByte and <= TypeCode.Decimal;
}
