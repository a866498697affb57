/*
 * A ComboBox whose default style key is its own type, so a theme style keyed to ComboBoxEx is used
 * instead of the ComboBox style.
 */
using System.Windows;
using System.Windows.Controls;

namespace LINQPad.UI
{
	class ComboBoxEx : ComboBox
	{
		public ComboBoxEx()
		{
			this.DefaultStyleKey = typeof (ComboBoxEx);
		}
	}
}
