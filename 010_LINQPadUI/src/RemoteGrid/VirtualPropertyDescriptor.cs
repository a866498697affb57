/*
 * Exposes each column of a virtual grid row as a PropertyDescriptor. Reads and writes go by column
 * index through VirtualRowBase instead of reflecting on a real property, so data-binding code can
 * treat a row as an object with named properties.
 */
using System;
using System.Linq.Expressions;
using System.ComponentModel;

using LINQPad.RemoteGrid;

namespace LINQPad.UI.RemoteGrid
{
	internal class VirtualPropertyValueDescriptor : VirtualPropertyDescriptor
	{
		public VirtualPropertyValueDescriptor(string name, Type type, int index) : base(name, type, index)
		{
		}

		/// <summary>
		/// Returns null when the component is not a VirtualRowBase. Otherwise it returns the cell's
		/// ValueDecorator rather than a bare value of PropertyType.
		/// </summary>
		public override object GetValue(object component) => (component as VirtualRowBase)?.GetValueDecorator(_index);

		/// <summary>
		/// The flags false and true mean a bound edit raises no per-column change event but does
		/// pass on dirty-state change.
		/// </summary>
		public override void SetValue(object component, object value) => (component as VirtualRowBase)?.SetValue(_index, value, false, true);
	}
	
	
	internal abstract class VirtualPropertyDescriptor : PropertyDescriptor
	{
		protected Type _type;
		protected int _index;
	
		public VirtualPropertyDescriptor(string name, Type type, int index) : base(name, null)
		{
			_type = type ?? typeof(string);
			_index = index;
		}

		public override Type ComponentType => typeof(VirtualRowBase);

		public override bool IsReadOnly => false;

		public override Type PropertyType => _type;
		
		public override bool ShouldSerializeValue(object component) => false;

		public override bool CanResetValue(object component) => false;

		/// <summary>
		/// Left empty because CanResetValue always returns false.
		/// </summary>
		public override void ResetValue(object component)
		{

		}
	}
}
