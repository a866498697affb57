/*
 * Reports whether the left, right and middle mouse buttons are all released.
 */
using System.Windows.Input;

namespace LINQPad.UI;

static class MouseExtensions
{
	public static bool NoButtonsPressed => Mouse.LeftButton == MouseButtonState.Released && Mouse.RightButton == MouseButtonState.Released && Mouse.MiddleButton == MouseButtonState.Released;

}
