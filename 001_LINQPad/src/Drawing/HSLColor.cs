namespace LINQPad.Drawing;

/// <summary>
/// A colour as hue, saturation and luminosity; saturation and luminosity are on a scale of 0 to 240.
/// </summary>
public struct HSLColor
{
	const double Scale = 240.0;

	double _hue, _saturation, _luminosity;
	int _alpha;

	public double Saturation { get => _saturation * Scale; set => _saturation = Clamp(value / Scale); }
	public double Luminosity { get => _luminosity * Scale; set => _luminosity = Clamp(value / Scale); }

	static double Clamp(double v) => v < 0 ? 0 : v > 1 ? 1 : v;

	public static explicit operator HSLColor(System.Drawing.Color c) => new HSLColor
	{
		_hue = c.GetHue() / 360.0,
		_saturation = c.GetSaturation(),
		_luminosity = c.GetBrightness(),
		_alpha = c.A
	};

	public static explicit operator System.Drawing.Color(HSLColor hsl)
	{
		double r = hsl._luminosity, g = r, b = r;
		if (hsl._saturation != 0)
		{
			double t2 = hsl._luminosity < 0.5 ? hsl._luminosity * (1 + hsl._saturation) : hsl._luminosity + hsl._saturation - hsl._luminosity * hsl._saturation;
			double t1 = 2 * hsl._luminosity - t2;
			r = HueToRgb(t1, t2, hsl._hue + 1 / 3.0);
			g = HueToRgb(t1, t2, hsl._hue);
			b = HueToRgb(t1, t2, hsl._hue - 1 / 3.0);
		}
		return System.Drawing.Color.FromArgb(hsl._alpha, (int)Math.Round(r * 255), (int)Math.Round(g * 255), (int)Math.Round(b * 255));
	}

	static double HueToRgb(double t1, double t2, double h)
	{
		if (h < 0) h += 1;
		if (h > 1) h -= 1;
		if (6 * h < 1) return t1 + (t2 - t1) * 6 * h;
		if (2 * h < 1) return t2;
		if (3 * h < 2) return t1 + (t2 - t1) * (2 / 3.0 - h) * 6;
		return t1;
	}
}
