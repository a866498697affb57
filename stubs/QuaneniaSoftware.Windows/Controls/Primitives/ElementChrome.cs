// Stands in for the suite's QuaneniaSoftware.Windows.Controls.Primitives.ElementChrome, the chrome that control
// templates draw round their content: here a plain Border (background, border brush and thickness, one child).
using System.Windows.Controls;

namespace QuaneniaSoftware.Windows.Controls.Primitives
{
	public class ElementChrome : Border
	{
	}
}
