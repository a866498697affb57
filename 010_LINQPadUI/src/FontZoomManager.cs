namespace LINQPad.UI;

/// <summary>
/// Editor zoom at low DPI (100%): there the editor zooms by whole font sizes instead of by
/// scaling, which blurs text.
/// </summary>
internal static class FontZoomManager
{
	/// <summary>True at 100% scaling (96 DPI) or below.</summary>
	public static bool IsLowDpi (DpiScale dpi) => dpi.PixelsPerDip <= 1;

	/// <summary>
	/// Clamps the zoom factor to the editor's range (0.6 to 3); with snap, at low DPI it is rounded to
	/// the 5% steps that the editor zooms in, so the font lands on a whole size.
	/// </summary>
	public static double CoerceZoomFactor (double zoomFactor, bool snap, DpiScale dpi)
	{
		zoomFactor = Math.Clamp (zoomFactor, 0.6, 3);
		return snap && IsLowDpi (dpi) ? Math.Round (zoomFactor * 20) / 20 : zoomFactor;
	}
}
