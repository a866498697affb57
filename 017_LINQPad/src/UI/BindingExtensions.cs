/*
 * Fluent helpers that change a WPF Binding in place and return the same instance so calls can be
 * chained. They set relative sources, lambda-based converters and validation rules. Small
 * converter and rule classes back the lambdas.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace LINQPad.UI;
#nullable disable

static class BindingExtensions
{
	public static Binding ToSelf(this Binding binding)
	{
		binding.RelativeSource = new RelativeSource(RelativeSourceMode.Self);
		return binding;
	}

	public static Binding ToAncestor<TAncestor>(this Binding binding) => ToAncestor(binding, typeof(TAncestor));

	public static Binding ToAncestor(this Binding binding, Type ancestorType)
	{
		binding.RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = ancestorType };
		return binding;
	}

	public static Binding WithConverter(this Binding binding, Func<object, object> convert)
	{
		binding.Converter = new AnonymousValueConverter((o, t) => convert(o));
		return binding;
	}

	/// <summary>
	/// The value is cast straight to TFrom, so a value of another type throws. WithConverterSafe
	/// returns defaultValue instead, including for null.
	/// </summary>
	public static Binding WithConverter<TFrom>(this Binding binding, Func<TFrom, object> convert)
	{
		binding.Converter = new AnonymousValueConverter((o, t) => convert((TFrom)o));
		return binding;
	}

	public static Binding WithConverterSafe<TFrom>(this Binding binding, Func<TFrom, object> convert, object defaultValue)
	{
		binding.Converter = new AnonymousValueConverter((o, t) => o is TFrom tFrom ? convert(tFrom) : defaultValue);
		return binding;
	}

	/// <summary>
	/// DateTime and DateTimeOffset values are formatted; anything else passes through unchanged.
	/// </summary>
	public static Binding WithYmdHmsConverter(this Binding binding)
	{
		binding.Converter = new AnonymousValueConverter((o, t) =>
			o is DateTime dt ? dt.ToStringYmdHms() :
			o is DateTimeOffset dto ? dto.ToStringYmdHms() :
			o);
		
		return binding;
	}

	public static Binding WithTrimConverter(this Binding binding)
	{
		binding.Converter = new TrimConverter();
		return binding;
	}

	public static Binding WithRule(this Binding binding, ValidationRule rule)
	{
		binding.ValidationRules.Add(rule);
		return binding;
	}

	/// <summary>
	/// The rule runs at RawProposedValue, before conversion, so T must match the raw target value,
	/// such as string for a TextBox.
	/// </summary>
	public static Binding WithRule<T>(this Binding binding, Func<T, ValidationResult> validator,
		bool validateOnTargetUpdated = false) => binding.WithRule(new GenericRule<T>(validator, validateOnTargetUpdated));

	/// <summary>
	/// Whitespace-only text is rejected as well as null and empty text.
	/// </summary>
	public static Binding NonEmptyString(this Binding binding, bool validateOnTargetUpdated = false) => binding.WithRule<string>(s => string.IsNullOrWhiteSpace(s) ? new ValidationResult(false, "Value cannot be empty") : ValidationResult.ValidResult,
		validateOnTargetUpdated);

	/// <summary>
	/// The binder callback can configure the binding after its path is set to the given property.
	/// </summary>
	public static Binding ToBinding(this PropertyInfo staticProperty, Action<Binding> binder = null)
	{
		var b = new Binding { Path = new PropertyPath(staticProperty) };
		binder?.Invoke(b);
		return b;
	}
}

/// <summary>
/// Without a convertBack delegate, values flow back to the source unchanged.
/// </summary>
class AnonymousValueConverter(Func<object, Type, object> convert, Func<object, Type, object> convertBack = null) : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => convert(value, targetType);

	public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => convertBack == null ? value : convertBack(value, targetType);
}

/// <summary>
/// Text is trimmed only on its way back to the source; display values are untouched.
/// </summary>
class TrimConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => value;

	public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => value is string s ? s.Trim() : value;
}

public class GenericRule<T>(Func<T, ValidationResult> validator, bool validateOnTargetUpdated = false)
	: ValidationRule(ValidationStep.RawProposedValue, validateOnTargetUpdated)
{
	public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo) => validator((T)value);
}
