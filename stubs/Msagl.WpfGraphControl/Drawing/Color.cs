// Stands in for MSAGL's Microsoft.Msagl.Drawing.Color (the Microsoft.Msagl.Drawing assembly is not served): an RGB
// colour with alpha, in which the drawing attributes of graphs, nodes and edges are given.
namespace Microsoft.Msagl.Drawing
{
	public struct Color
	{
		public Color (byte a, byte r, byte g, byte b)
		{
			A = a;
			R = r;
			G = g;
			B = b;
		}

		public Color (byte r, byte g, byte b) : this (255, r, g, b) { }

		public byte A { get; set; }
		public byte R { get; set; }
		public byte G { get; set; }
		public byte B { get; set; }

		public static Color Black => new Color (0, 0, 0);
		public static Color White => new Color (255, 255, 255);
		public static Color Transparent => new Color (0, 255, 255, 255);

		public override string ToString () => $"#{A:X2}{R:X2}{G:X2}{B:X2}";
	}
}
