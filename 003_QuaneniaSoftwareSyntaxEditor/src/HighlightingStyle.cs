using System;
using System.Drawing;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using QuaneniaSoftware.ComponentModel;
using QuaneniaSoftware.Drawing;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// How text is drawn: colors, font changes, border, underline and strike-out, and the mouse cursor over it.
	/// </summary>
	public class HighlightingStyle : LogicalTreeNodeBase, IKeyedLogicalTreeNode, ICloneable {

		private string key;
		private string name;
		private Color foreColor;
		private Color backColor;
		private DefaultableBoolean bold = DefaultableBoolean.Default;
		private DefaultableBoolean italic = DefaultableBoolean.Default;
		private string fontFamilyName;
		private float fontSize;
		private Color borderColor = Color.Empty;
		private HighlightingStyleBorderCornerStyle borderCornerStyle = HighlightingStyleBorderCornerStyle.Default;
		private HighlightingStyleLineStyle borderStyle = HighlightingStyleLineStyle.Default;
		private Color strikeOutColor = Color.Empty;
		private HighlightingStyleLineStyle strikeOutStyle = HighlightingStyleLineStyle.Default;
		private HighlightingStyleLineWeight strikeOutWeight = HighlightingStyleLineWeight.Default;
		private Color underlineColor = Color.Empty;
		private HighlightingStyleLineStyle underlineStyle = HighlightingStyleLineStyle.Default;
		private HighlightingStyleLineWeight underlineWeight = HighlightingStyleLineWeight.Default;
		private string cursorName;
		private Cursor cursor;
		private QuaneniaSoftware.WinUICore.Input.ModifierKeys cursorModifierKeys = QuaneniaSoftware.WinUICore.Input.ModifierKeys.Control;

		public HighlightingStyle(string key, string name, Color foreColor, Color backColor) {
			this.key = key;
			this.name = name;
			this.foreColor = foreColor;
			this.backColor = backColor;
		}

		/// <summary>
		/// Creates a style from web color names; "Default" (or null) gives no color.
		/// </summary>
		public HighlightingStyle(string key, string name, string foreColor, string backColor) : this(key, name, ParseColor(foreColor), ParseColor(backColor)) {}

		private static Color ParseColor(string text) {
			if (String.IsNullOrEmpty(text) || String.Equals(text, "Default", StringComparison.OrdinalIgnoreCase))
				return Color.Empty;
			return UIColor.FromWebColor(text).ToColor();
		}

		public string Key {
			get { return this.key; }
		}

		public string Name {
			get { return this.name; }
			set { this.name = value; }
		}

		public Color ForeColor {
			get { return this.foreColor; }
			set { this.foreColor = value; }
		}

		public Color BackColor {
			get { return this.backColor; }
			set { this.backColor = value; }
		}

		public DefaultableBoolean Bold {
			get { return this.bold; }
			set { this.bold = value; }
		}

		public DefaultableBoolean Italic {
			get { return this.italic; }
			set { this.italic = value; }
		}

		public string FontFamilyName {
			get { return this.fontFamilyName; }
			set { this.fontFamilyName = value; }
		}

		/// <summary>
		/// Gets or sets the font size in points; 0 keeps the editor's size.
		/// </summary>
		public float FontSize {
			get { return this.fontSize; }
			set { this.fontSize = value; }
		}

		public Color BorderColor {
			get { return this.borderColor; }
			set { this.borderColor = value; }
		}

		public HighlightingStyleBorderCornerStyle BorderCornerStyle {
			get { return this.borderCornerStyle; }
			set { this.borderCornerStyle = value; }
		}

		public HighlightingStyleLineStyle BorderStyle {
			get { return this.borderStyle; }
			set { this.borderStyle = value; }
		}

		public Color StrikeOutColor {
			get { return this.strikeOutColor; }
			set { this.strikeOutColor = value; }
		}

		public HighlightingStyleLineStyle StrikeOutStyle {
			get { return this.strikeOutStyle; }
			set { this.strikeOutStyle = value; }
		}

		public HighlightingStyleLineWeight StrikeOutWeight {
			get { return this.strikeOutWeight; }
			set { this.strikeOutWeight = value; }
		}

		public Color UnderlineColor {
			get { return this.underlineColor; }
			set { this.underlineColor = value; }
		}

		public HighlightingStyleLineStyle UnderlineStyle {
			get { return this.underlineStyle; }
			set { this.underlineStyle = value; }
		}

		public HighlightingStyleLineWeight UnderlineWeight {
			get { return this.underlineWeight; }
			set { this.underlineWeight = value; }
		}

		/// <summary>
		/// Gets or sets the name of a standard cursor (a property of <see cref="Cursors"/>) shown over the text.
		/// </summary>
		public string CursorName {
			get { return this.cursorName; }
			set {
				this.cursorName = value;
				this.cursor = null;
				if (!String.IsNullOrEmpty(value)) {
					PropertyInfo property = typeof(Cursors).GetProperty(value, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
					if (property != null)
						this.cursor = (Cursor)property.GetValue(null, null);
				}
			}
		}

		public Cursor Cursor {
			get { return this.cursor; }
			set { this.cursor = value; }
		}

		public QuaneniaSoftware.WinUICore.Input.ModifierKeys CursorModifierKeys {
			get { return this.cursorModifierKeys; }
			set { this.cursorModifierKeys = value; }
		}

		/// <summary>
		/// Gets whether the style changes the font.
		/// </summary>
		public bool HasFontChange {
			get { return (this.bold != DefaultableBoolean.Default) || (this.italic != DefaultableBoolean.Default) || (!String.IsNullOrEmpty(this.fontFamilyName)) || (this.fontSize > 0); }
		}

		/// <summary>
		/// Gets whether the style draws a border, an underline or a strike-out.
		/// </summary>
		public bool HasAdornments {
			get { return IsLineDrawn(this.borderStyle) || IsLineDrawn(this.underlineStyle) || IsLineDrawn(this.strikeOutStyle); }
		}

		private static bool IsLineDrawn(HighlightingStyleLineStyle style) {
			return (style != HighlightingStyleLineStyle.Default) && (style != HighlightingStyleLineStyle.None);
		}

		internal void UpdateColors(HighlightingStyleResolver resolver) {
			resolver.SetForeColor(this.foreColor);
			resolver.SetBackColor(this.backColor);
		}

		internal void UpdateFont(HighlightingStyleResolver resolver) {
			if (this.bold != DefaultableBoolean.Default)
				resolver.SetBold(this.bold == DefaultableBoolean.True);
			if (this.italic != DefaultableBoolean.Default)
				resolver.SetItalic(this.italic == DefaultableBoolean.True);
			if (!String.IsNullOrEmpty(this.fontFamilyName))
				resolver.SetFontFamilyName(this.fontFamilyName);
			if (this.fontSize > 0)
				resolver.SetFontSize(this.fontSize);
		}

		internal void UpdateAdornments(HighlightingStyleResolver resolver) {
			Color textColor = (this.foreColor.IsEmpty ? resolver.ForeColor : this.foreColor);
			resolver.ApplyBorder(this.borderColor.IsEmpty ? textColor : this.borderColor, this.borderStyle, this.borderCornerStyle);
			resolver.ApplyUnderline(this.underlineColor.IsEmpty ? textColor : this.underlineColor, this.underlineStyle, this.underlineWeight);
			resolver.ApplyStrikeOut(this.strikeOutColor.IsEmpty ? textColor : this.strikeOutColor, this.strikeOutStyle, this.strikeOutWeight);
		}

		/// <summary>
		/// Returns the CSS declarations of the style; a back color equal to <paramref name="backColorBase"/> is left out.
		/// </summary>
		public string GetCssStyleSpecification(Color backColorBase) {
			StringBuilder builder = new StringBuilder();
			if (!this.foreColor.IsEmpty)
				builder.Append("color: ").Append(ColorTranslator.ToHtml(Color.FromArgb(this.foreColor.ToArgb()))).Append("; ");
			if ((!this.backColor.IsEmpty) && (this.backColor.ToArgb() != backColorBase.ToArgb()))
				builder.Append("background-color: ").Append(ColorTranslator.ToHtml(Color.FromArgb(this.backColor.ToArgb()))).Append("; ");
			if (this.bold == DefaultableBoolean.True)
				builder.Append("font-weight: bold; ");
			if (this.italic == DefaultableBoolean.True)
				builder.Append("font-style: italic; ");
			if (!String.IsNullOrEmpty(this.fontFamilyName))
				builder.Append("font-family: ").Append(this.fontFamilyName).Append("; ");
			if (this.fontSize > 0)
				builder.Append("font-size: ").Append(this.fontSize.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append("pt; ");
			if (IsLineDrawn(this.underlineStyle))
				builder.Append("text-decoration: underline; ");
			else if (IsLineDrawn(this.strikeOutStyle))
				builder.Append("text-decoration: line-through; ");
			if (IsLineDrawn(this.borderStyle))
				builder.Append("border: 1px solid ").Append(ColorTranslator.ToHtml(Color.FromArgb((this.borderColor.IsEmpty ? this.foreColor : this.borderColor).ToArgb()))).Append("; ");
			return builder.ToString();
		}

		public object Clone() {
			HighlightingStyle clone = (HighlightingStyle)this.MemberwiseClone();
			clone.Parent = null;
			return clone;
		}

		public override string ToString() {
			return "HighlightingStyle{Key=" + this.key + "}";
		}

	}

	/// <summary>
	/// The highlighting styles of a language, found by key.
	/// </summary>
	public class HighlightingStyleCollection : KeyedLogicalTreeNodeCollection {

		/// <summary>
		/// Creates the collection with the "DefaultStyle" style that every language has.
		/// </summary>
		public HighlightingStyleCollection(ILogicalTreeNode owner) : base(owner) {
			this.Add(new HighlightingStyle("DefaultStyle", "Default", Color.Empty, Color.Empty));
		}

		public int Add(HighlightingStyle highlightingStyle) {
			int index = this.IndexOf(highlightingStyle.Key);
			if (index != -1) {
				this.SetCore(index, highlightingStyle);
				return index;
			}
			return this.AddCore(highlightingStyle);
		}

		public bool Contains(HighlightingStyle highlightingStyle) {
			return this.InnerList.Contains(highlightingStyle);
		}

		public void Remove(HighlightingStyle highlightingStyle) {
			this.RemoveCore(highlightingStyle);
		}

		public void CopyTo(HighlightingStyle[] array, int index) {
			this.InnerList.CopyTo(array, index);
		}

		public new HighlightingStyle this[int index] {
			get { return (HighlightingStyle)this.InnerList[index]; }
		}

		/// <summary>
		/// Gets the style with the key, or null.
		/// </summary>
		public new HighlightingStyle this[string key] {
			get {
				int index = this.IndexOf(key);
				return (index == -1 ? null : (HighlightingStyle)this.InnerList[index]);
			}
		}

	}

}
