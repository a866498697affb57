/*
 * Lazily builds one shared set of interface fonts from the system message-box font, and falls back
 * to the default control font when that fails. Every font property calls PopulateDefaultFonts
 * first, so the first access to any of them fills all the fields. The Apply methods make menus,
 * lists and combo boxes taller in tablet mode. MenuItemMargin must be set before
 * ApplyMenuItemMargin runs, because that method copies it onto the items.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace LINQPad.UI;

static class FontManager
{
	static Font _defaultFont, _underlineFont, _boldFont, _italicFont, _captionFont, _enlargedFont,
		_fixedEditorFont;
	public static Padding MenuItemMargin;

	internal static Font DefaultFont { get { PopulateDefaultFonts(); return _defaultFont; }	}
	internal static Font BoldFont { get { PopulateDefaultFonts(); return _boldFont; }	}
	internal static Font EnlargedFont { get { PopulateDefaultFonts(); return _enlargedFont; }	}
	internal static Font UnderlineFont { get { PopulateDefaultFonts(); return _underlineFont; }	}
	internal static Font ItalicFont { get { PopulateDefaultFonts(); return _italicFont; }	}
	internal static Font CaptionFont { get { PopulateDefaultFonts(); return _captionFont; }	}
	internal static Font FixedEditorFont { get { PopulateDefaultFonts(); return _fixedEditorFont; }	}

	static void PopulateDefaultFonts()
	{
		// _defaultFont is assigned first in both the success and fallback paths, so a non-null
		// value shows that population has already run.
		if (_defaultFont != null) return;

		try
		{
			_defaultFont   = SystemFonts.MessageBoxFont;
			_boldFont      = new Font (_defaultFont, FontStyle.Bold);
			_italicFont    = new Font (_defaultFont, FontStyle.Italic);
			_underlineFont = new Font(_defaultFont, FontStyle.Underline);
			_captionFont   = new Font(_defaultFont.FontFamily, _defaultFont.SizeInPoints * 1.1f, FontStyle.Bold);
			_enlargedFont  = new Font (_defaultFont.FontFamily, _defaultFont.SizeInPoints * 1.1f);

			// This font is only a probe: if the family cannot take all three styles together, the
			// exception sends every font to the fallback in the catch.
			new Font (_defaultFont, FontStyle.Bold | FontStyle.Italic | FontStyle.Underline).Dispose();
		}
		catch
		{
			var f = Control.DefaultFont;
			_enlargedFont  = f;
			_captionFont   = f;
			_italicFont    = f;
			_boldFont      = f;
			_underlineFont = f;
			_defaultFont   = f;

			try { _boldFont   = new Font(_defaultFont, FontStyle.Bold); }		catch { }
			try { _italicFont = new Font(_defaultFont, FontStyle.Italic); }		catch { }
			try { _underlineFont = new Font(_defaultFont, FontStyle.Underline); }		catch { }
		}

		// Consolas is tried first, then the generic monospace family, and Control.DefaultFont is
		// used only when both attempts yield null.
		_fixedEditorFont = UtilCore.Try(() => new Font ("Consolas", 10f), null, 1)
			?? UtilCore.Try(() => new Font (FontFamily.GenericMonospace, 10), null, 1)
			?? Control.DefaultFont;
	}

	public static void ApplyMenuItemMargin (ToolStripItemCollection items)
	{
		foreach (var i in items.Cast<ToolStripItem>())
			if (i is not ToolStripSeparator)
				i.Margin = MenuItemMargin;

		// Recurses into submenus and drop-down buttons, so nested items at any depth get the
		// margin too.
		foreach (var m in items.OfType<ToolStripMenuItem>())
			ApplyMenuItemMargin (m.DropDownItems);
		foreach (var m in items.OfType<ToolStripDropDownButton>())
			ApplyMenuItemMargin (m.DropDownItems);
	}

	public static void ApplyListBoxItemHeight (ListBox lb)
	{
		if (lb != null && ThemerX.TabletMode)
		{
			// Returning early stops a second DrawItem handler being attached when this is called
			// again on the same list.
			if (lb.DrawMode == DrawMode.OwnerDrawFixed)
				return;

			lb.DrawMode = DrawMode.OwnerDrawFixed;
			// Integer maths: with a font height of 15, 15 * 17 / 10 = 255 / 10 = 25 pixels.
			lb.ItemHeight = lb.Font.Height * 17 / 10;
			lb.DrawItem += (sender, args) =>
			{
				args.DrawBackground();
				if (args.Index > -1)
					TextRenderer.DrawText(args.Graphics, lb.Items[args.Index].ToString(), args.Font, args.Bounds, args.ForeColor, args.BackColor, TextFormatFlags.VerticalCenter);
			};
		}
	}

	public static void ApplyListViewItemHeight (ListView lv)
	{
		if (ThemerX.TabletMode)
		{
			var il = new ImageList();
			// A 1-pixel-wide image list forces the row height. With a default font height of 15,
			// rows become 15 * 3 / 2 = 22 pixels.
			il.ImageSize = new Size(1, FontManager.DefaultFont.Height * 3 / 2);
			lv.SmallImageList = il;
		}
	}

	internal static void ApplyComboBoxItemHeight (ComboBox c)
	{
		if (ThemerX.TabletMode)
		{
			if (c.DrawMode == DrawMode.OwnerDrawFixed)
				return;

			c.DrawMode = DrawMode.OwnerDrawFixed;
			c.ItemHeight = c.Font.Height * 17 / 10;
			c.DrawItem += (sender, args) =>
			{
				args.DrawBackground();
				if (args.Index > -1)
					TextRenderer.DrawText(args.Graphics, c.Items[args.Index].ToString(), args.Font, args.Bounds, args.ForeColor, args.BackColor, TextFormatFlags.VerticalCenter);
			};
		}
		else
		{
			// Outside tablet mode, the combo box returns to normal system drawing.
			c.DrawMode = DrawMode.Normal;
		}
	}
}
