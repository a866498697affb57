// Stands in for the enums of the suite's theme generator (QuaneniaSoftware.Windows.Themes): only the values 017 sets.
namespace QuaneniaSoftware.Windows.Themes
{
	public enum ThemeIntent { Light, Dark }

	public enum GradientKind { None, Light, Dark }

	public enum BorderContrastKind { Low, Medium, High, Maximum }

	public enum BackgroundStateKind { Normal, Flat }

	public enum BulletGlyphKind { Default, SolidCircle }
}
