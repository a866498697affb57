// Stands in for the vendor library's QuaneniaSoftware.Drawing fills and borders (written from their callers in the syntax-editor control).
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace QuaneniaSoftware.Drawing {

	/// <summary>
	/// A fill that paints the background of an area.
	/// </summary>
	public abstract class BackgroundFill {

		public event EventHandler PropertyChanged;

		protected void OnPropertyChanged(EventArgs e) {
			if (this.PropertyChanged != null)
				this.PropertyChanged(this, e);
		}

		/// <summary>
		/// Paints the fill in <paramref name="bounds"/>.
		/// </summary>
		public void Draw(Graphics g, Rectangle bounds) {
			this.Draw(g, bounds, bounds);
		}

		/// <summary>
		/// Paints the fill in <paramref name="bounds"/>; <paramref name="side"/> is the side the fill starts from.
		/// </summary>
		public void Draw(Graphics g, Rectangle bounds, Sides side) {
			this.Draw(g, bounds, bounds);
		}

		/// <summary>
		/// Paints the part <paramref name="paintBounds"/> of a fill that covers <paramref name="bounds"/>.
		/// </summary>
		public abstract void Draw(Graphics g, Rectangle paintBounds, Rectangle bounds);

	}

	/// <summary>
	/// A fill of one solid color.
	/// </summary>
	public class SolidColorBackgroundFill : BackgroundFill {

		private Color color;

		public SolidColorBackgroundFill(Color color) {
			this.color = color;
		}

		public Color Color {
			get { return this.color; }
			set {
				this.color = value;
				this.OnPropertyChanged(EventArgs.Empty);
			}
		}

		public override void Draw(Graphics g, Rectangle paintBounds, Rectangle bounds) {
			Draw(g, paintBounds, this.color);
		}

		public static void Draw(Graphics g, Rectangle bounds, Color color) {
			if ((bounds.Width <= 0) || (bounds.Height <= 0))
				return;
			using (SolidBrush brush = new SolidBrush(color))
				g.FillRectangle(brush, bounds);
		}

	}

	/// <summary>
	/// A fill of a 50% hatch of two colors.
	/// </summary>
	public class HatchedBackgroundFill : BackgroundFill {

		private Color foreColor;
		private Color backColor;

		public HatchedBackgroundFill(Color foreColor, Color backColor) {
			this.foreColor = foreColor;
			this.backColor = backColor;
		}

		public override void Draw(Graphics g, Rectangle paintBounds, Rectangle bounds) {
			Draw(g, paintBounds, this.foreColor, this.backColor);
		}

		public static void Draw(Graphics g, Rectangle bounds, Color foreColor, Color backColor) {
			if ((bounds.Width <= 0) || (bounds.Height <= 0))
				return;
			using (HatchBrush brush = new HatchBrush(HatchStyle.Percent50, foreColor, backColor))
				g.FillRectangle(brush, bounds);
		}

	}

	/// <summary>
	/// A border drawn around an area.
	/// </summary>
	public abstract class Border {

		public event EventHandler PropertyChanged;

		protected void OnPropertyChanged(EventArgs e) {
			if (this.PropertyChanged != null)
				this.PropertyChanged(this, e);
		}

		public abstract void Draw(Graphics g, Rectangle bounds);

		public abstract int GetBorderWidth();

	}

	/// <summary>
	/// A one-pixel border of one color.
	/// </summary>
	public class SimpleBorder : Border {

		private SimpleBorderStyle style;
		private Color color;

		public SimpleBorder(SimpleBorderStyle style, Color color) {
			this.style = style;
			this.color = color;
		}

		public override void Draw(Graphics g, Rectangle bounds) {
			Draw(g, bounds, this.style, this.color);
		}

		public override int GetBorderWidth() {
			return (this.style == SimpleBorderStyle.None ? 0 : 1);
		}

		public static void Draw(Graphics g, Rectangle bounds, SimpleBorderStyle style, Color color) {
			if ((style == SimpleBorderStyle.None) || (bounds.Width <= 0) || (bounds.Height <= 0))
				return;
			using (Pen pen = new Pen(color)) {
				if (style == SimpleBorderStyle.Simple)
					pen.DashStyle = DashStyle.Dot;
				g.DrawRectangle(pen, bounds.Left, bounds.Top, bounds.Width - 1, bounds.Height - 1);
			}
		}

	}

	/// <summary>
	/// Color helpers.
	/// </summary>
	public class UIColor {

		private Color color;

		public UIColor(Color color) {
			this.color = color;
		}

		/// <summary>
		/// Mixes two colors: <paramref name="amount"/> 0 gives <paramref name="color1"/>, 1 gives <paramref name="color2"/>.
		/// </summary>
		public static UIColor FromMix(Color color1, Color color2, float amount) {
			Func<int, int, int> mix = (a, b) => Math.Max(0, Math.Min(255, (int)Math.Round(a + (b - a) * amount)));
			return new UIColor(Color.FromArgb(mix(color1.A, color2.A), mix(color1.R, color2.R), mix(color1.G, color2.G), mix(color1.B, color2.B)));
		}

		/// <summary>
		/// Reads a web color: a name ("Red"), "#RRGGBB" or "#AARRGGBB".
		/// </summary>
		public static UIColor FromWebColor(string text) {
			text = text.Trim();
			if (text.StartsWith("#") && (text.Length == 9))
				return new UIColor(Color.FromArgb(Convert.ToInt32(text.Substring(1), 16)));
			return new UIColor(ColorTranslator.FromHtml(text));
		}

		public Color ToColor() {
			return this.color;
		}

	}

	/// <summary>
	/// The colors of a Windows theme that the renderers use for bar buttons.
	/// </summary>
	public class WindowsColorScheme {

		private static WindowsColorScheme windowsClassic;
		private static WindowsColorScheme windowsDefault;

		public Color BarButtonText { get; private set; }
		public Color BarButtonHotBack { get; private set; }
		public Color BarButtonHotBorder { get; private set; }
		public Color BarButtonPressedBack { get; private set; }
		public Color BarButtonPressedBorder { get; private set; }
		public Color BarButtonCheckedBack { get; private set; }
		public Color BarButtonCheckedBorder { get; private set; }

		public static WindowsColorScheme WindowsClassic {
			get {
				if (windowsClassic == null) {
					windowsClassic = new WindowsColorScheme();
					windowsClassic.BarButtonText = SystemColors.ControlText;
					windowsClassic.BarButtonHotBack = SystemColors.Control;
					windowsClassic.BarButtonHotBorder = SystemColors.ControlDark;
					windowsClassic.BarButtonPressedBack = SystemColors.ControlDark;
					windowsClassic.BarButtonPressedBorder = SystemColors.ControlDarkDark;
					windowsClassic.BarButtonCheckedBack = SystemColors.ControlLight;
					windowsClassic.BarButtonCheckedBorder = SystemColors.ControlDark;
				}
				return windowsClassic;
			}
		}

		public static WindowsColorScheme WindowsDefault {
			get {
				if (windowsDefault == null) {
					windowsDefault = new WindowsColorScheme();
					windowsDefault.BarButtonText = SystemColors.ControlText;
					windowsDefault.BarButtonHotBack = UIColor.FromMix(SystemColors.Highlight, SystemColors.Window, 0.7f).ToColor();
					windowsDefault.BarButtonHotBorder = SystemColors.Highlight;
					windowsDefault.BarButtonPressedBack = UIColor.FromMix(SystemColors.Highlight, SystemColors.Window, 0.5f).ToColor();
					windowsDefault.BarButtonPressedBorder = SystemColors.Highlight;
					windowsDefault.BarButtonCheckedBack = UIColor.FromMix(SystemColors.Highlight, SystemColors.Window, 0.8f).ToColor();
					windowsDefault.BarButtonCheckedBorder = SystemColors.Highlight;
				}
				return windowsDefault;
			}
		}

	}

	/// <summary>
	/// Drawing helpers that use GDI+.
	/// </summary>
	public static class DrawingHelper {

		public static StringFormat GetStringFormat(StringAlignment alignment, StringAlignment lineAlignment, StringTrimming trimming, bool wrap, bool showHotkeyPrefix) {
			StringFormat format = new StringFormat(StringFormat.GenericTypographic);
			format.Alignment = alignment;
			format.LineAlignment = lineAlignment;
			format.Trimming = trimming;
			format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
			if (!wrap)
				format.FormatFlags |= StringFormatFlags.NoWrap;
			format.HotkeyPrefix = (showHotkeyPrefix ? System.Drawing.Text.HotkeyPrefix.Show : System.Drawing.Text.HotkeyPrefix.None);
			return format;
		}

		public static void DrawString(Graphics g, string text, Font font, Color color, RectangleF bounds, StringFormat format) {
			using (SolidBrush brush = new SolidBrush(color))
				g.DrawString(text, font, brush, bounds, format);
		}

		public static void DrawString(Graphics g, string text, Font font, Color color, Rectangle bounds, StringFormat format) {
			DrawString(g, text, font, color, (RectangleF)bounds, format);
		}

		public static Size MeasureString(Graphics g, string text, Font font, StringFormat format) {
			return Size.Ceiling(g.MeasureString(text, font, new PointF(0, 0), format));
		}

		public static void DrawRectangle(Graphics g, Rectangle bounds, Pen pen) {
			g.DrawRectangle(pen, bounds.Left, bounds.Top, bounds.Width - 1, bounds.Height - 1);
		}

		/// <summary>
		/// Draws an image at a location with an opacity and a rotation.
		/// </summary>
		public static void DrawImage(Graphics g, Image image, int x, int y, float opacity, RotateFlipType rotateFlipType) {
			if (image == null)
				return;
			using (Bitmap bitmap = new Bitmap(image)) {
				if (rotateFlipType != RotateFlipType.RotateNoneFlipNone)
					bitmap.RotateFlip(rotateFlipType);
				if (opacity >= 1f) {
					g.DrawImage(bitmap, x, y, bitmap.Width, bitmap.Height);
					return;
				}
				using (System.Drawing.Imaging.ImageAttributes attributes = new System.Drawing.Imaging.ImageAttributes()) {
					System.Drawing.Imaging.ColorMatrix matrix = new System.Drawing.Imaging.ColorMatrix();
					matrix.Matrix33 = opacity;
					attributes.SetColorMatrix(matrix);
					g.DrawImage(bitmap, new Rectangle(x, y, bitmap.Width, bitmap.Height), 0, 0, bitmap.Width, bitmap.Height, GraphicsUnit.Pixel, attributes);
				}
			}
		}

	}

}
