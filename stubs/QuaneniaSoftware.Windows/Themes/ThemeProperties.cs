// Stands in for the suite's QuaneniaSoftware.Windows.Themes.ThemeProperties: attached properties that the suite's
// control templates read (corner radius of a control's border; whether hover/pressed backgrounds are drawn).
using System.Windows;

namespace QuaneniaSoftware.Windows.Themes
{
	public static class ThemeProperties
	{
		public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.RegisterAttached (
			"CornerRadius", typeof (CornerRadius), typeof (ThemeProperties), new FrameworkPropertyMetadata (default (CornerRadius), FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));

		public static CornerRadius GetCornerRadius (DependencyObject obj) => (CornerRadius) obj.GetValue (CornerRadiusProperty);
		public static void SetCornerRadius (DependencyObject obj, CornerRadius value) => obj.SetValue (CornerRadiusProperty, value);

		public static readonly DependencyProperty UseBackgroundStatesProperty = DependencyProperty.RegisterAttached (
			"UseBackgroundStates", typeof (bool), typeof (ThemeProperties), new FrameworkPropertyMetadata (true, FrameworkPropertyMetadataOptions.AffectsRender));

		public static bool GetUseBackgroundStates (DependencyObject obj) => (bool) obj.GetValue (UseBackgroundStatesProperty);
		public static void SetUseBackgroundStates (DependencyObject obj, bool value) => obj.SetValue (UseBackgroundStatesProperty, value);
	}
}
