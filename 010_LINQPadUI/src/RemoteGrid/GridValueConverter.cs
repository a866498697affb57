using System.Windows.Data;
using LINQPad.RemoteGrid;

namespace LINQPad.UI.RemoteGrid;

/// <summary>
/// Shows a cell's value (a ValueDecorator, or the value itself) as text, and reads an edited text back as a value of
/// the field's type ("null" for null). For display, numbers and dates follow the user's formatting options; for
/// editing, values are written in full, as they parse back. A text that doesn't parse is a validation error.
/// </summary>
class GridValueConverter : IValueConverter
{
	readonly GridClient _gridClient;
	readonly bool _isEditing;

	public GridValueConverter (GridClient gridClient, bool isEditing = false) => (_gridClient, _isEditing) = (gridClient, isEditing);

	public object Convert (object value, Type targetType, object parameter, CultureInfo culture)
		=> FormatValue (value is ValueDecorator vd ? vd.Value : value);

	/// <summary>The text of a value (null stays null, for the binding's TargetNullValue).</summary>
	public object FormatValue (object value)
	{
		if (value == null || value == DBNull.Value) return null;
		if (!_isEditing)
		{
			var o = UserOptions.Instance;
			var format = value switch
			{
				sbyte or byte or short or ushort or int or uint or long or ulong => UserOptions.GetIntegralFormatString (o.UseGroupSeparatorsWithIntegrals, o.UseCustomFormatWithIntegrals ? o.NumericFormatStringForIntegrals : null),
				float or double or decimal => UserOptions.GetRealFormatString (o.UseGroupSeparatorsWithReals, o.UseCustomFormatWithReals ? o.NumericFormatStringForReals : null),
				DateTime => o.DateTimeFormatString,
				DateTimeOffset => o.DateTimeOffsetFormatString,
				DateOnly => o.DateOnlyFormatString,
				TimeOnly => o.TimeOnlyFormatString,
				_ => null
			};
			if (!string.IsNullOrEmpty (format) && value is IFormattable f)
				return f.ToString (format, o.UseInvariantFormatWithNumbers ? CultureInfo.InvariantCulture : CultureInfo.CurrentCulture);
		}
		return ProtocolUtil.ToText (value, false);
	}

	public object ConvertBack (object value, Type targetType, object parameter, CultureInfo culture)
	{
		var text = value as string;
		if (text == null || text == GridClient.NullValueText) return null;
		var type = TypeUtil.CollapseNullable (targetType);
		try
		{
			if (type == typeof (string) || type == typeof (object)) return text;
			if (type == typeof (byte[])) return System.Convert.FromBase64String (text);
			if (type == typeof (Guid)) return Guid.Parse (text);
			if (type == typeof (RemoteValue)) return DependencyProperty.UnsetValue;
			return System.ComponentModel.TypeDescriptor.GetConverter (type).ConvertFromString (null, CultureInfo.CurrentCulture, text.Trim());
		}
		catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException || ex.InnerException is FormatException or OverflowException)
		{
			// The binding reports the text as not convertible (a validation error), and the value stays as it was.
			return DependencyProperty.UnsetValue;
		}
	}
}

/// <summary>The glyph in a row's header for its GridRowState: edited, or in error.</summary>
class GridRowGlyphConverter : IValueConverter
{
	public static readonly GridRowGlyphConverter Instance = new();

	public object Convert (object value, Type targetType, object parameter, CultureInfo culture) => value switch
	{
		GridRowState.Edited => WpfImages.Edit,
		GridRowState.Error => WpfImages.StatusError,
		_ => null
	};

	public object ConvertBack (object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
