/*
 * Represents one field of a single record as its own grid row, exposing a single "ValueWrapper"
 * property. The propertyIndex arguments are therefore not consulted. User edits go through
 * SetValue, which flags the owning detail source as changed. Server refreshes go through
 * SetCachedValue, which only updates and notifies.
 */
using System;
using System.ComponentModel;
using LINQPad.Controls;
using LINQPad.ExecutionModel;
using LINQPad.RemoteGrid;

namespace LINQPad.UI.RemoteGrid;

class VirtualDetailRow : VirtualRowBase
{
	public readonly VirtualDetailDataSource Source;
	
	private PropertyDescriptorCollection _props;
	private ValueDecorator _valueDecorator;
	
	public DataField DataField { get; private set; }
	public string Header { get; private set; }
	public ValueDecorator ValueWrapper => _valueDecorator;
	public ValueMarkup? Markup { get; private set; }
	
	public VirtualDetailRow(VirtualDetailDataSource source, DataField field, ValueDecorator valueWrapper, int rowFieldIndex, string header)
		: base (rowFieldIndex)
	{
		Source = source;
		_props = new PropertyDescriptorCollection (new[] { new VirtualPropertyValueDescriptor ("ValueWrapper",  VirtualDataSource.InferValueType (field), 0) });
		_valueDecorator = valueWrapper;
		DataField = field;
		Header = header;
	}
	
	public override VirtualDataSource SourceUntyped => Source;
	
	public override int ItemIndex => 0;
	
	public override PropertyDescriptorCollection GetProperties() => _props;
	
	public override ValueDecorator GetValueDecorator (int propertyIndex) => _valueDecorator;
	public override bool HasMarkup (int propertyIndex) => _valueDecorator.Markup.HasValue;
	
	/// <summary>
	/// Read-only fields and unchanged values return before the source is flagged, so a no-op edit
	/// never makes the record dirty.
	/// </summary>
	public override void SetValue(int propertyIndex, object value, bool notifyPropChanged, bool notifyDirtyChanged)
	{
		if (DataField.IsReadOnly || !UpdateValue(value))
			return;

		Source.SetHasChanges();

		if (notifyPropChanged)
			NotifyPropertyChanged(nameof(ValueWrapper));
	}

	/// <summary>
	/// Used for values pulled from the server: it skips the read-only check and does not mark the
	/// source as changed.
	/// </summary>
	public override void SetCachedValue(int propertyIndex, object value)
	{
		if (!UpdateValue(value))
			return;

		NotifyPropertyChanged(nameof(ValueWrapper));
	}

	/// <summary>
	/// A whole decorator is compared with == and replaces the current one. A raw value is compared
	/// with object.Equals and wrapped in a new decorator that keeps the existing Markup. Returns
	/// whether anything changed.
	/// </summary>
	private bool UpdateValue (object value)
	{
		if (value is ValueDecorator valueWrapper)
		{
			if (valueWrapper == _valueDecorator)
				return false;

			_valueDecorator = valueWrapper;
		}
		else
		{
			if (object.Equals(_valueDecorator.Value, value))
				return false;

			_valueDecorator = new (value, _valueDecorator.Markup);
		}
		
		return true;
	}
}
