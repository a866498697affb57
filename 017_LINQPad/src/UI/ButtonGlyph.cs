/*
 * Names the glyph choices for a button; None is the zero default.
 */
namespace LINQPad.UI
{
	enum ButtonGlyph
	{
		None,
		Close,
		Restore,
		Minimize,
		Pin,
		LeftTriangle,
		RightTriangle,
		UpTriangle,
		DownTriangle,
		Help
	}
}
