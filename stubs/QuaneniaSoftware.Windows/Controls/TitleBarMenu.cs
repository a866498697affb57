// Stands in for the suite's QuaneniaSoftware.Windows.Controls.TitleBarMenu: a menu bar hosted in a window's title
// bar. Here a plain WPF Menu that keeps its items on one line.
using System.Windows.Controls;

namespace QuaneniaSoftware.Windows.Controls
{
	public class TitleBarMenu : Menu
	{
		public TitleBarMenu () => VerticalAlignment = System.Windows.VerticalAlignment.Center;
	}
}
