// Stands in for the suite's QuaneniaSoftware.Windows.Controls.Grids.PropertyData.PropertyDescriptorPropertyModel: one
// row of a PropertyGrid, a property of the grid's data object read through its System.ComponentModel descriptor.
using System;
using System.ComponentModel;

namespace QuaneniaSoftware.Windows.Controls.Grids.PropertyData
{
	public class PropertyDescriptorPropertyModel
	{
		bool _read;
		object _value;

		public PropertyDescriptorPropertyModel (object target, PropertyDescriptor propertyDescriptor, bool isReadOnly)
		{
			Target = target;
			PropertyDescriptor = propertyDescriptor;
			IsReadOnly = isReadOnly || propertyDescriptor.IsReadOnly;
		}

		public object Target { get; }
		public PropertyDescriptor PropertyDescriptor { get; }
		public bool IsReadOnly { get; }

		public string Name => PropertyDescriptor.Name;
		public string DisplayName => PropertyDescriptor.DisplayName;
		public string Category => PropertyDescriptor.Category;
		public string Description => PropertyDescriptor.Description;

		/// <summary>The property's value, read once; a getter that throws gives its exception.</summary>
		public object Value
		{
			get
			{
				if (_read) return _value;
				try { _value = PropertyDescriptor.GetValue (Target); }
				catch (Exception ex) { _value = ex; }
				_read = true;
				return _value;
			}
		}

		public string ValueAsString => Value switch
		{
			null => "(null)",
			Exception ex => "(" + ex.GetBaseException ().Message + ")",
			var v => v.ToString ()
		};
	}
}
