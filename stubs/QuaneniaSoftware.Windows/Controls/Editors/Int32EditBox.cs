// Stands in for the suite's QuaneniaSoftware.Windows.Controls.Editors.Int32EditBox: a text box for a whole
// number. Value is the parsed text (null when it is no number); setting Value rewrites the text.
using System.Globalization;
using System.Windows.Controls;

namespace QuaneniaSoftware.Windows.Controls.Editors
{
	public class Int32EditBox : TextBox
	{
		public int? Value
		{
			get => int.TryParse (Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out int n) ? n : null;
			set => Text = value?.ToString (CultureInfo.CurrentCulture) ?? "";
		}
	}
}
