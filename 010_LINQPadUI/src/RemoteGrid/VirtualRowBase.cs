/*
 * Serves as the base for a grid row whose cells are addressed by column index instead of by real
 * properties. It implements ICustomTypeDescriptor so that property lookups end in the abstract
 * GetProperties, and INotifyPropertyChanged with handlers held in a WeakDelegate. Subclasses
 * supply the column descriptors, value fetching, edits and markup. VirtualPropertyDescriptor casts
 * its component to this type and calls GetValueDecorator and SetValue on it.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;

using LINQPad.RemoteGrid;

namespace LINQPad.UI.RemoteGrid
{
	internal abstract class VirtualRowBase : ICustomTypeDescriptor, INotifyPropertyChanged
	{
		public readonly int RowIndex;
		
		/// <summary>
		/// Created lazily by either event accessor, so a row with no subscribers allocates nothing,
		/// and NotifyPropertyChanged does nothing while it is null.
		/// </summary>
		WeakDelegate<PropertyChangedEventHandler> _weakPropertyChanged;
		public event PropertyChangedEventHandler PropertyChanged
		{
			add    { (_weakPropertyChanged ?? (_weakPropertyChanged = new WeakDelegate<PropertyChangedEventHandler>())).Add(value); }
			remove { (_weakPropertyChanged ?? (_weakPropertyChanged = new WeakDelegate<PropertyChangedEventHandler>())).Remove(value); }
		}
		
		/// <summary>
		/// A null property name tells bindings that every property changed, and subclasses use it
		/// that way for full refreshes.
		/// </summary>
		public void NotifyPropertyChanged(string propertyName) => _weakPropertyChanged?.Target?.Invoke(this, new PropertyChangedEventArgs(propertyName));

		public abstract VirtualDataSource SourceUntyped { get; }
		
		public abstract PropertyDescriptorCollection GetProperties();

		public abstract ValueDecorator GetValueDecorator(int propertyIndex);

		public abstract void SetValue(int propertyIndex, object value, bool notifyPropCHanged, bool notifyDirtyChanged);
		
		public abstract bool HasMarkup(int propertyIndex);
		
		public abstract void SetCachedValue(int propertyIndex, object value);

		#region Custom Type Descriptor
		public AttributeCollection GetAttributes() => new AttributeCollection(null);
			
		AttributeCollection ICustomTypeDescriptor.GetAttributes() => new AttributeCollection(null);
		string              ICustomTypeDescriptor.GetClassName() => null;
		string              ICustomTypeDescriptor.GetComponentName() => null;
		TypeConverter       ICustomTypeDescriptor.GetConverter() => null;
		EventDescriptor     ICustomTypeDescriptor.GetDefaultEvent() => null;
		PropertyDescriptor  ICustomTypeDescriptor.GetDefaultProperty() => null;
		object              ICustomTypeDescriptor.GetEditor(Type editorBaseType) => null;
		EventDescriptorCollection ICustomTypeDescriptor.GetEvents() => new EventDescriptorCollection(null);
		EventDescriptorCollection ICustomTypeDescriptor.GetEvents(Attribute[] attributes) => new EventDescriptorCollection(null);
		/// <summary>
		/// Both GetProperties overloads end in the abstract GetProperties, so any attribute filter
		/// passed in is ignored.
		/// </summary>
		PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties() => ((ICustomTypeDescriptor)this).GetProperties(null);
		PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties(Attribute[] attributes) => GetProperties();
		/// <summary>
		/// Returning the row itself means descriptors receive the row as their component, which
		/// matches the cast in VirtualPropertyDescriptor.
		/// </summary>
		object ICustomTypeDescriptor.GetPropertyOwner(PropertyDescriptor pd) => this;
		#endregion // Custom Type Descriptor

		protected VirtualRowBase(int rowIndex)
		{
			RowIndex = rowIndex;
		}
		
		public abstract int ItemIndex { get; }
	}

}
