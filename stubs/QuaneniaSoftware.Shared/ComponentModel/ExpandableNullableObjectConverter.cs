// Stands in for the vendor library's QuaneniaSoftware.ComponentModel type converters (written from their callers in the syntax-editor control).
using System;
using System.ComponentModel;
using System.Globalization;

namespace QuaneniaSoftware.ComponentModel {

	/// <summary>
	/// An expandable converter for properties that may be null: a null value shows as "(none)".
	/// </summary>
	public class ExpandableNullableObjectConverter : ExpandableObjectConverter {

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) {
			if ((destinationType == typeof(string)) && (value == null))
				return "(none)";
			if (destinationType == typeof(string))
				return String.Empty;
			return base.ConvertTo(context, culture, value, destinationType);
		}

	}

	/// <summary>
	/// An expandable converter for properties that may be null, that shows the value's type name.
	/// </summary>
	public class GenericExpandableNullableObjectConverter : ExpandableObjectConverter {

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) {
			if (destinationType == typeof(string))
				return (value == null ? "(none)" : value.GetType().Name);
			return base.ConvertTo(context, culture, value, destinationType);
		}

	}

}
