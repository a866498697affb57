// Stands in for the suite's QuaneniaSoftware.Windows.Controls.Grids.PropertyGrid: lists the properties of its
// DataObject (name and value), sorted by name or by category then name, through the TreeListView's data filter.
// Values are shown as text (this stand-in has no value editors); the description summary is not shown.
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using QuaneniaSoftware.Windows.Controls.Grids.PropertyData;

namespace QuaneniaSoftware.Windows.Controls.Grids
{
	public class PropertyGrid : TreeListView
	{
		object _dataObject;
		bool _isCategorized = true, _isReadOnly;
		PropertyDescriptorPropertyModel[] _properties = new PropertyDescriptorPropertyModel [0];

		public PropertyGrid ()
		{
			IsRootItemVisible = false;
			ItemAdapter = new PropertyAdapter ();
			IndentIncrement = 0;
			Columns.Add (new TreeListViewColumn { Header = "Property", DisplayMemberBinding = new Binding (nameof (PropertyDescriptorPropertyModel.DisplayName)) });
			Columns.Add (new TreeListViewColumn
			{
				Header = "Value",
				DisplayMemberBinding = new Binding (nameof (PropertyDescriptorPropertyModel.ValueAsString)),
				Width = new GridLength (1, GridUnitType.Star)
			});
		}

		/// <summary>The object whose properties are listed (null: none).</summary>
		public object DataObject
		{
			get => _dataObject;
			set { _dataObject = value; Load (); }
		}

		/// <summary>True: sorted by category, then name; false: by name.</summary>
		public bool IsCategorized
		{
			get => _isCategorized;
			set { _isCategorized = value; Load (); }
		}

		public bool IsReadOnly
		{
			get => _isReadOnly;
			set { _isReadOnly = value; Load (); }
		}

		/// <summary>The description summary below the grid (not shown by this stand-in).</summary>
		public bool IsSummaryVisible { get; set; }

		void Load ()
		{
			var properties = _dataObject == null
				? Enumerable.Empty<PropertyDescriptorPropertyModel> ()
				: TypeDescriptor.GetProperties (_dataObject).Cast<PropertyDescriptor> ()
					.Select (p => new PropertyDescriptorPropertyModel (_dataObject, p, _isReadOnly));

			_properties = (_isCategorized ? properties.OrderBy (p => p.Category).ThenBy (p => p.DisplayName) : properties.OrderBy (p => p.DisplayName))
				.ToArray ();
			RootItem = _dataObject == null ? null : _properties;
		}

		/// <summary>The root is the array of property rows; a row has no children.</summary>
		sealed class PropertyAdapter : TreeListBoxItemAdapter
		{
			public override IEnumerable GetChildren (TreeListBox ownerControl, object item)
				=> item as PropertyDescriptorPropertyModel[];

			public override bool GetIsExpanded (TreeListBox ownerControl, object item) => item is PropertyDescriptorPropertyModel[];
		}
	}
}
