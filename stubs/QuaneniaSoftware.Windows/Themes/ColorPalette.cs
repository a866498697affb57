// Stands in for the suite's QuaneniaSoftware.Windows.Themes.ColorPalette: the colours a ThemeDefinition
// generates. Grays run from the background (level 0) to the text colour (level 10): light themes from white
// down, dark themes from GrayMin up, tinted towards BaseGrayscaleHue; Accent is BaseColorBlue.
using System;
using System.Windows.Media;

namespace QuaneniaSoftware.Windows.Themes
{
	public class ColorPalette
	{
		readonly ThemeDefinition _definition;

		public ColorPalette (ThemeDefinition definition) => _definition = definition ?? throw new ArgumentNullException (nameof (definition));

		public bool IsDark => _definition.Intent == ThemeIntent.Dark;

		public Color Accent => _definition.BaseColorBlue;

		/// <summary>The gray of a level from 0 (background) to 10 (text).</summary>
		public Color Gray (double level)
		{
			level = Math.Clamp (level, 0, 10);
			double lightness = IsDark
				? (_definition.GrayMin + (235 - _definition.GrayMin) * level / 10) / 255
				: (255 - 235 * level / 10) / 255;
			return FromHsl (_definition.BaseGrayscaleHue, 0.08, lightness);
		}

		static Color FromHsl (double hue, double saturation, double lightness)
		{
			double c = (1 - Math.Abs (2 * lightness - 1)) * saturation;
			double h = (hue % 360) / 60;
			double x = c * (1 - Math.Abs (h % 2 - 1));
			double m = lightness - c / 2;
			(double r, double g, double b) = h switch
			{
				< 1 => (c, x, 0d),
				< 2 => (x, c, 0d),
				< 3 => (0d, c, x),
				< 4 => (0d, x, c),
				< 5 => (x, 0d, c),
				_ => (c, 0d, x)
			};
			byte toByte (double v) => (byte) Math.Round (Math.Clamp (v + m, 0, 1) * 255);
			return Color.FromRgb (toByte (r), toByte (g), toByte (b));
		}
	}
}
