// Stands in for the suite's QuaneniaSoftware.Windows.Controls.Editors.Int32EditBox: a text box for a whole number
// within Minimum and Maximum. Value is the parsed text, kept in range (with no number it is null when nulls are
// allowed, else the default value); setting Value writes the text in the box's Format. Up and Down change the value
// by SmallChange, Page Up and Page Down by LargeChange; leaving the box writes the value back in its format.
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Input;

namespace QuaneniaSoftware.Windows.Controls.Editors
{
	public class Int32EditBox : TextBox
	{
		int? _lastValue;
		string _format;

		public Int32EditBox ()
		{
			TextChanged += (s, e) =>
			{
				var value = Value;
				if (value == _lastValue) return;
				_lastValue = value;
				ValueChanged?.Invoke (this, EventArgs.Empty);
			};
			LostKeyboardFocus += (s, e) => Value = Value;
		}

		/// <summary>Raised when the value that the text gives changes.</summary>
		public event EventHandler ValueChanged;

		public int Minimum { get; set; } = int.MinValue;
		public int Maximum { get; set; } = int.MaxValue;
		public int SmallChange { get; set; } = 1;
		public int LargeChange { get; set; } = 10;
		/// <summary>The value when the text gives no number and nulls are not allowed.</summary>
		public int? DefaultValue { get; set; }
		public bool IsNullAllowed { get; set; } = true;

		/// <summary>The .NET number format the value is written in (null: plain digits).</summary>
		public string Format
		{
			get => _format;
			set
			{
				_format = value;
				Value = Value;
			}
		}

		public int? Value
		{
			get
			{
				if (int.TryParse (Text, NumberStyles.Integer | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out int n))
					return Math.Max (Minimum, Math.Min (Maximum, n));
				return IsNullAllowed ? null : Math.Max (Minimum, Math.Min (Maximum, DefaultValue ?? 0));
			}
			set => Text = value?.ToString (_format, CultureInfo.CurrentCulture) ?? "";
		}

		protected override void OnPreviewKeyDown (KeyEventArgs e)
		{
			int? step = e.Key switch { Key.Up => SmallChange, Key.Down => -SmallChange, Key.PageUp => LargeChange, Key.PageDown => -LargeChange, _ => null };
			if (step is int change && Keyboard.Modifiers == ModifierKeys.None)
			{
				long next = (long)(Value ?? DefaultValue ?? 0) + change;
				Value = (int)Math.Max (Minimum, Math.Min (Maximum, next));
				CaretIndex = Text.Length;
				e.Handled = true;
				return;
			}
			base.OnPreviewKeyDown (e);
		}
	}
}
