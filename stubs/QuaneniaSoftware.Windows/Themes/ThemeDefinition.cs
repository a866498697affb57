// Stands in for the suite's QuaneniaSoftware.Windows.Themes.ThemeDefinition: the named set of settings from which
// ThemeManager generates a theme's resources (grays from GrayMin and BaseGrayscaleHue, the accent from
// BaseColorBlue, sizes and corner radii). Only the settings that 017 sets.
using System.Windows;
using System.Windows.Media;

namespace QuaneniaSoftware.Windows.Themes
{
	public class ThemeDefinition
	{
		public ThemeDefinition (string name) => Name = name;

		public string Name { get; }

		public ThemeIntent Intent { get; set; }
		public int GrayMin { get; set; }
		public double BaseGrayscaleHue { get; set; }
		public Color BaseColorBlue { get; set; } = Color.FromRgb (0, 120, 215);
		public FontFamily DefaultFontFamily { get; set; }
		public BulletGlyphKind BulletGlyphKind { get; set; }

		public GradientKind ButtonBackgroundGradientKind { get; set; }
		public BorderContrastKind ButtonBorderContrastKind { get; set; } = BorderContrastKind.Medium;
		public BorderContrastKind ContainerBorderContrastKind { get; set; } = BorderContrastKind.Medium;
		public BorderContrastKind BarItemBorderContrastKind { get; set; } = BorderContrastKind.Medium;
		public BorderContrastKind ListItemBorderContrastKind { get; set; } = BorderContrastKind.Medium;
		public BorderContrastKind MenuItemBorderContrastKind { get; set; } = BorderContrastKind.Medium;
		public BorderContrastKind PopupBorderContrastKind { get; set; } = BorderContrastKind.Medium;

		public BackgroundStateKind BarItemBackgroundStateKind { get; set; }
		public BackgroundStateKind MenuItemBackgroundStateKind { get; set; }

		public Thickness ButtonPadding { get; set; } = new Thickness (6, 2, 6, 2);
		public Thickness MenuItemPadding { get; set; } = new Thickness (0, 3, 0, 3);
		public double MenuItemPopupColumnWidth { get; set; }
		public double MenuPopupLeftRightPadding { get; set; }
		public double MenuSeparatorLeftRightPadding { get; set; }

		public double TabCornerRadius { get; set; }
		public double PopupCornerRadius { get; set; }
		public double ButtonCornerRadius { get; set; }
		public double MenuPopupCornerRadius { get; set; }
		public double CheckBoxCornerRadius { get; set; }
		public double ScrollBarThumbCornerRadius { get; set; }

		public bool RequireDarkerBorders { get; set; }
	}
}
