using System.Drawing;
using System.Windows.Forms;

namespace LINQPad.UI
{
	/// <summary>
	/// A flat button that is just its text on the parent's background, shaded while the mouse is over it or
	/// presses it. Disabled, it draws its text in DisabledForeColor, so that it also serves as a label
	/// (the grid panel's messages).
	/// </summary>
	class ClearButton : Control
	{
		bool _hot, _pressed;

		public Color DisabledForeColor { get; set; } = SystemColors.GrayText;

		public ClearButton ()
		{
			SetStyle (ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer
				| ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
			SetStyle (ControlStyles.Selectable, false);
		}

		/// <summary>Makes the button as wide as its text plus padding on each side.</summary>
		public void SizeWidthToText (int padding)
		{
			Width = TextRenderer.MeasureText (Text ?? "", Font).Width + padding * 2;
		}

		protected override void OnPaint (PaintEventArgs e)
		{
			base.OnPaint (e);

			if (Enabled && (_hot || _pressed))
				using (var shade = new SolidBrush (Color.FromArgb (_pressed ? 80 : 40, ForeColor)))
					e.Graphics.FillRectangle (shade, ClientRectangle);

			TextRenderer.DrawText (e.Graphics, Text, Font, ClientRectangle, Enabled ? ForeColor : DisabledForeColor,
				TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
		}

		protected override void OnTextChanged (EventArgs e)
		{
			base.OnTextChanged (e);
			Invalidate ();
		}

		protected override void OnEnabledChanged (EventArgs e)
		{
			base.OnEnabledChanged (e);
			_hot = _pressed = false;
			Invalidate ();
		}

		protected override void OnMouseEnter (EventArgs e)
		{
			_hot = true;
			Invalidate ();
			base.OnMouseEnter (e);
		}

		protected override void OnMouseLeave (EventArgs e)
		{
			_hot = _pressed = false;
			Invalidate ();
			base.OnMouseLeave (e);
		}

		protected override void OnMouseDown (MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left) _pressed = true;
			Invalidate ();
			base.OnMouseDown (e);
		}

		protected override void OnMouseUp (MouseEventArgs e)
		{
			_pressed = false;
			Invalidate ();
			base.OnMouseUp (e);
		}
	}
}
