/*
 * Keeps one shared zoom factor for the AI assistant and scales ThemerX's base font sizes by it. A
 * zoom change raises StaticPropertyChanged with a null property name, so bindings re-read all
 * three values.
 */
using System.ComponentModel;
using System.Reflection;

namespace LINQPad.UI.AI.Assistant;

static class AIAssistantFonts
{
	static void NotifyChanged()
		=> StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(null));
	
	static double _zoomFactor = 1;
	public static event PropertyChangedEventHandler? StaticPropertyChanged;

	public static double ZoomFactor
	{
		get => _zoomFactor;
		set
		{
			if (_zoomFactor == value) return;
			// Clamps the zoom to 0.5–2.5, so setting 3 stores 2.5 and setting 0.2 stores 0.5.
			_zoomFactor = Math.Max(.5, Math.Min(2.5, value));
			NotifyChanged();
		}
	}
	
	public static double FontSize => ThemerX.DefaultFontSize * ZoomFactor;

	/// <summary>
	/// Takes half a point off the fixed size before scaling: a fixed size of 10 at zoom 2 gives 19.
	/// </summary>
	public static double FixedFontSize => (ThemerX.FixedFontSize - .5) * ZoomFactor;
	
	public static readonly PropertyInfo ZoomFactorPropertyInfo = typeof(AIAssistantFonts).GetProperty(nameof(ZoomFactor), BindingFlags.Public | BindingFlags.Static)!;
	public static readonly PropertyInfo FontSizePropertyInfo = typeof(AIAssistantFonts).GetProperty(nameof(FontSize), BindingFlags.Public | BindingFlags.Static)!;
	public static readonly PropertyInfo FixedFontSizePropertyInfo = typeof(AIAssistantFonts).GetProperty(nameof(FixedFontSize), BindingFlags.Public | BindingFlags.Static)!;
}
