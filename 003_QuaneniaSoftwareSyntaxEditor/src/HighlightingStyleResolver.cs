using System;
using System.Drawing;

namespace QuaneniaSoftware.SyntaxEditor
{
	/// <summary>
	/// Represents a data structure used to store and retrieve aggregated rendering attributes.
	/// </summary>
	public class HighlightingStyleResolver
	{
		private bool defaultFontBold;
		private string defaultFontFamilyName;
		private bool defaultFontItalic;
		private float defaultFontSize;
		private ResolvedInfo currentInfo;
		private ResolvedInfo mergedInfo;
		private bool mergeIsValid;
		private bool useCurrentData;
		private LineInfo[] lines;
		private int lineCount;
		/// <summary>
		/// Upper bound on the decoration lines held at once. On overflow the oldest entry is
		/// dropped, so at most MaxLineCount - 1 entries remain in use.
		/// </summary>
		private const int MaxLineCount = 20;

		/// <summary>
		/// Contains information about a resolved line.
		/// </summary>
		internal struct LineInfo
		{
			internal int data;
			internal LineInfo(Color color, HighlightingStyleLineStyle style, HighlightingStyleBorderCornerStyle cornerStyle)
			{
				// Border layout. Bit 27 is always set here, so the top nibble is read as
				// CornerStyle and never as underline or weight.
				data = (int)color.R | ((int)color.G << 8) | ((int)color.B << 16) | ((int)style << 24) | 0x08000000 | ((int)cornerStyle << 28);
			}
			internal LineInfo(Color color, HighlightingStyleLineStyle style, HighlightingStyleLineWeight weight, bool isUnderline)
			{
				// Line layout, with bit 27 left clear. Example: pure red, style 1, underline,
				// weight 0 gives 0xFF | 0x01000000 | 0x10000000 = 0x110000FF.
				data = (int)color.R | ((int)color.G << 8) | ((int)color.B << 16) | ((int)style << 24) | ((isUnderline ? 1 : 0) << 28) | ((int)weight << 29);
			}
			/// <summary>
			/// FromWin32 reads the low 24 bits as 0x00BBGGRR, which matches the packing order
			/// above. Alpha is not stored, so the result is always opaque.
			/// </summary>
			internal Color Color { get { return ColorTranslator.FromWin32(0x00ffffff & data); } }
			internal HighlightingStyleBorderCornerStyle CornerStyle { get { return (HighlightingStyleBorderCornerStyle)((data >> 28) & 0x0f); } }
			internal bool IsBorder { get { return ((data >> 27) & 1) == 1; } }
			/// <summary>
			/// A strike-out is identified only by having neither the border flag nor the underline
			/// flag set.
			/// </summary>
			internal bool IsStrikeOut { get { return !this.IsUnderline && !this.IsBorder;} }
			/// <summary>
			/// Bit 28 means underline only when bit 27 is clear. For a border, the same bit belongs
			/// to the corner style.
			/// </summary>
			internal bool IsUnderline { get { return !this.IsBorder && (((data >> 28) & 1) == 1); } }
			/// <summary>
			/// Only three bits are kept for the style, so style values above 7 do not survive the
			/// packing.
			/// </summary>
			internal HighlightingStyleLineStyle Style { get { return (HighlightingStyleLineStyle)((data >> 24) & 0x07); } }
			internal HighlightingStyleLineWeight Weight { get { return (HighlightingStyleLineWeight)((data >> 29) & 0x07); } }

		}

		/// <summary>
		/// Contains information about a resolved style.
		/// </summary>
		private class ResolvedInfo
		{
			internal string text = string.Empty;
			internal Color backColor;
			internal Color backColorBase;
			internal bool bold;
			internal string fontFamilyName;
			internal float fontSize;
			internal Color foreColor;
			internal bool italic;
			internal bool isWhitespace;
			internal int left;
			internal int right;
			internal bool hasBoldItalicChange = false;
			internal bool hasFontChange = false;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="HighlightingStyleResolver"/> class.
		/// </summary>
		/// <param name="defaultFont">The default <see cref="Font"/>.</param>
		/// <param name="backColorBase">The color with which to merge color values with only alpha transparency set.</param>
		internal HighlightingStyleResolver(Font defaultFont, Color backColorBase)
		{
			this.defaultFontBold = defaultFont.Bold;
			this.defaultFontFamilyName = defaultFont.FontFamily.Name;
			this.defaultFontItalic = defaultFont.Italic;
			this.defaultFontSize = defaultFont.SizeInPoints;

			// Two sets are kept. currentInfo collects attributes as styles are applied, and
			// mergedInfo describes the span that is being accumulated for drawing.
			this.currentInfo = new ResolvedInfo();
			this.mergedInfo = new ResolvedInfo();

			this.currentInfo.backColorBase = backColorBase;
			this.currentInfo.fontSize = this.defaultFontSize;
			this.currentInfo.fontFamilyName = this.defaultFontFamilyName;
			this.currentInfo.bold = this.defaultFontBold;
			this.currentInfo.italic = this.defaultFontItalic;

			this.mergedInfo.backColorBase = backColorBase;
			this.mergedInfo.fontSize = this.defaultFontSize;
			this.mergedInfo.fontFamilyName = this.defaultFontFamilyName;
			this.mergedInfo.bold = this.defaultFontBold;
			this.mergedInfo.italic = this.defaultFontItalic;

			// The array is allocated once at full size. lineCount, not the array length, marks how
			// many entries are valid.
			this.lines = new LineInfo[HighlightingStyleResolver.MaxLineCount];
		}

		/// <summary>
		/// Gets the back color.
		/// </summary>
		/// <value>A <see cref="Color"/>.</value>
		internal Color BackColor { get { return this.mergedInfo.backColor; } }

		/// <summary>
		/// Gets a value indicating whether the font should have a bold style applied.
		/// </summary>
		/// <value>A <see cref="Boolean"/></value>
		internal bool Bold { get { return this.useCurrentData ? this.currentInfo.bold : this.mergedInfo.bold; } }

		/// <summary>
		/// Gets the font family name.
		/// </summary>
		/// <value>A <see cref="String"/></value>
		internal string FontFamilyName { get { return this.useCurrentData ? this.currentInfo.fontFamilyName : this.mergedInfo.fontFamilyName; } }

		/// <summary>
		/// Gets the font hash.
		/// </summary>
		/// <value>An <see cref="Int32"/>.</value>
		internal int FontHash
		{
			get
			{
				// The hash is built from the same four values the font getters return, so it
				// follows UseCurrentData in the same way.
				return this.useCurrentData ? SyntaxEditorRenderingCache.GetFontHashCode(this.currentInfo.fontFamilyName, this.currentInfo.fontSize, this.currentInfo.bold, this.currentInfo.italic) : SyntaxEditorRenderingCache.GetFontHashCode(this.mergedInfo.fontFamilyName, this.mergedInfo.fontSize, this.mergedInfo.bold, this.mergedInfo.italic);
			}
		}

		/// <summary>
		/// Gets the font size.
		/// </summary>
		/// <value>A <see cref="Single"/></value>
		internal float FontSize { get { return this.useCurrentData ? this.currentInfo.fontSize : this.mergedInfo.fontSize; } }

		/// <summary>
		/// Gets the fore color.
		/// </summary>
		/// <value>A <see cref="Color"/>.</value>
		internal Color ForeColor { get { return this.mergedInfo.foreColor; } }

		/// <summary>
		/// Gets the <see cref="HighlightingStyleResolver.LineInfo"/> at the specified index.
		/// </summary>
		/// <returns>A <see cref="HighlightingStyleResolver.LineInfo"/>.</returns>
		internal LineInfo GetLineInfo(int index)
		{
			// No bounds check against lineCount. Entries at or past LineCount may hold stale data
			// from earlier use.
			return this.lines[index];
		}

		/// <summary>
		/// Gets a value indicating whether the font should have an italic style applied.
		/// </summary>
		/// <value>A <see cref="Boolean"/></value>
		internal bool Italic { get { return this.useCurrentData ? this.currentInfo.italic : this.mergedInfo.italic; } }

		/// <summary>
		/// Gets the line count.
		/// </summary>
		/// <value>An <see cref="Int32"/>.</value>
		internal int LineCount { get { return this.lineCount; } }

		/// <summary>
		/// Merges the given text information and verifies whether this information should be recorded as a new element.
		/// </summary>
		/// <param name="text">The text.</param>
		/// <param name="left">The span left position.</param>
		/// <param name="right">The span right position.</param>
		internal void Merge(string text, int left, int right)
		{
			this.currentInfo.isWhitespace = false;
			this.currentInfo.text = text;
			this.currentInfo.left = left;
			this.currentInfo.right = right;
			if (this.mergeIsValid)
				return;
			this.PerformMerge();
		}

		/// <summary>
		/// Merges the given text information and verifies whether this information should be recorded as a new element.
		/// </summary>
		/// <param name="ch">The character.</param>
		/// <param name="left">The span left position.</param>
		/// <param name="right">The span right position.</param>
		/// <param name="additionalConditions">A value indicating whether to apply additional special conditions.</param>
		/// <returns>
		/// <c>True</c> if the character was merged; otherwise, <c>false</c>.
		/// </returns>
		internal bool Merge(char ch, int left, int right, bool additionalConditions)
		{
			// Only space and tab count as whitespace. Whitespace and non-whitespace runs are never
			// combined.
			this.currentInfo.isWhitespace = ((ch == ' ') || (ch == '\t'));
			this.currentInfo.text = ch.ToString();
			this.currentInfo.left = left;
			this.currentInfo.right = right;
			if (this.mergeIsValid)
			{
				if (additionalConditions)
				{
					if (this.currentInfo.isWhitespace != this.mergedInfo.isWhitespace)
						return false;

					if ((this.currentInfo.foreColor != this.mergedInfo.foreColor)
						|| (this.currentInfo.backColor != this.mergedInfo.backColor))
						return false;

					// The change flags must match before values are compared. A default font and
					// an explicitly set but equal font are treated as different runs.
					if ((this.currentInfo.hasBoldItalicChange != this.mergedInfo.hasBoldItalicChange) || (this.currentInfo.hasFontChange != this.mergedInfo.hasFontChange))
						return false;

					if (this.currentInfo.hasBoldItalicChange)
					{
						if ((this.currentInfo.bold != this.mergedInfo.bold) || (this.currentInfo.italic != this.mergedInfo.italic))
							return false;
					}

					if (this.currentInfo.hasFontChange)
					{
						if ((this.currentInfo.fontSize != this.mergedInfo.fontSize) || (this.currentInfo.fontFamilyName != this.mergedInfo.fontFamilyName))
							return false;
					}

					// Extends the span in place. Its left edge stays where it was and its right
					// edge moves to the new character.
					this.mergedInfo.text += ch.ToString();
					this.mergedInfo.right = right;
					return true;
				}
				// Without additionalConditions, an existing span never grows character by
				// character.
				return false;
			}
			else
			{
				// With no valid span, the character always starts a new one, whatever the
				// conditions are.
				this.PerformMerge();
				return true;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the merged information is whitespace.
		/// </summary>
		/// <value>A <see cref="Boolean"/></value>
		internal bool MergedIsWhitespace { get { return this.mergedInfo.isWhitespace; } }

		/// <summary>
		/// Gets the left position of the merged span.
		/// </summary>
		/// <value>An <see cref="Int32"/>.</value>
		internal int MergedLeft { get { return this.mergedInfo.left; } }

		/// <summary>
		/// Gets the text of the merged span.
		/// </summary>
		/// <value>A <see cref="String"/>.</value>
		internal string MergedText { get { return this.mergedInfo.text; } }

		/// <summary>
		/// Gets the right position of the merged span.
		/// </summary>
		/// <value>An <see cref="Int32"/>.</value>
		internal int MergedRight { get { return this.mergedInfo.right; } }

		/// <summary>
		/// Gets the width of the merged span.
		/// </summary>
		/// <value>An <see cref="Int32"/>.</value>
		internal int MergedWidth { get { return this.mergedInfo.right - this.mergedInfo.left; } }

		/// <summary>
		/// Performs a merge of the current styleresolving information.
		/// </summary>
		private void PerformMerge()
		{
			this.mergedInfo.foreColor = this.currentInfo.foreColor;
			this.mergedInfo.backColor = this.currentInfo.backColor;
			// Font values are copied only when currentInfo marks them as changed. Otherwise
			// mergedInfo keeps its own values, which ResetMerged restores to the defaults.
			if (this.currentInfo.hasBoldItalicChange)
			{
				this.mergedInfo.bold = this.currentInfo.bold;
				this.mergedInfo.italic = this.currentInfo.italic;
				this.mergedInfo.hasBoldItalicChange = this.currentInfo.hasBoldItalicChange;
			}
			if (this.currentInfo.hasFontChange)
			{
				this.mergedInfo.fontSize = this.currentInfo.fontSize;
				this.mergedInfo.fontFamilyName = this.currentInfo.fontFamilyName;
				this.mergedInfo.hasFontChange = this.currentInfo.hasFontChange;
			}

			this.mergedInfo.left = this.currentInfo.left;
			this.mergedInfo.right = this.currentInfo.right;
			this.mergedInfo.text = this.currentInfo.text;
			this.mergedInfo.isWhitespace = this.currentInfo.isWhitespace;

			this.mergeIsValid = true;
		}

		/// <summary>
		/// Resets the current information.
		/// </summary>
		internal void ResetCurrent()
		{
			this.currentInfo.text = string.Empty;
			this.currentInfo.foreColor = Color.Empty;
			this.currentInfo.backColor = Color.Empty;
			// Font fields go back to the defaults only when they were changed.
			if (this.currentInfo.hasBoldItalicChange)
			{
				this.currentInfo.bold = this.defaultFontBold;
				this.currentInfo.italic = this.defaultFontItalic;
				this.currentInfo.hasBoldItalicChange = false;
			}
			if (this.currentInfo.hasFontChange)
			{
				this.currentInfo.fontFamilyName = this.defaultFontFamilyName;
				this.currentInfo.fontSize = this.defaultFontSize;
				this.currentInfo.hasFontChange = false;
			}
		}

		/// <summary>
		/// Resets the current font only.
		/// </summary>
		internal void ResetCurrentFontOnly()
		{
			if (this.currentInfo.hasBoldItalicChange)
			{
				this.currentInfo.bold = this.defaultFontBold;
				this.currentInfo.italic = this.defaultFontItalic;
				this.currentInfo.hasBoldItalicChange = false;
			}
			if (this.currentInfo.hasFontChange)
			{
				this.currentInfo.fontFamilyName = this.defaultFontFamilyName;
				this.currentInfo.fontSize = this.defaultFontSize;
				this.currentInfo.hasFontChange = false;
			}
		}

		/// <summary>
		/// Resets the lines collection.
		/// </summary>
		internal void ResetLines()
		{
			// Entries are not cleared. They are overwritten as new lines are applied.
			this.lineCount = 0;
		}

		/// <summary>
		/// Resets the merged information.
		/// </summary>
		/// <param name="completeReset">A value indicating whether to perform a complete reset.</param>
		internal void ResetMerged(bool completeReset)
		{
			this.mergedInfo.text = string.Empty;
			this.mergedInfo.backColor = Color.Empty;
			if (this.mergedInfo.hasBoldItalicChange)
			{
				this.mergedInfo.bold = this.defaultFontBold;
				this.mergedInfo.italic = this.defaultFontItalic;
				this.mergedInfo.hasBoldItalicChange = false;
			}
			if (this.mergedInfo.hasFontChange)
			{
				this.mergedInfo.fontFamilyName = this.defaultFontFamilyName;
				this.mergedInfo.fontSize = this.defaultFontSize;
				this.mergedInfo.hasFontChange = false;
			}
			// Must be cleared before PerformMerge, which sets it back to true.
			this.mergeIsValid = false;
			if (!completeReset)
				this.PerformMerge();
		}

		/// <summary>
		/// Gets or sets a value indicating whether to use the current resolved information or a
		/// masked merged resolved information.
		/// </summary>
		/// <value>A <see cref="Boolean"/></value>
		internal bool UseCurrentData
		{
			get { return this.useCurrentData; }
			set { this.useCurrentData = value; }
		}

		/// <summary>
		/// Applies the border line style and color.
		/// </summary>
		/// <param name="color">A <see cref="Color" /> instance that represents the color of the border line style.</param>
		/// <param name="style">A <see cref="HighlightingStyleLineStyle" /> that represents the highlighting style line style of the border.</param>
		/// <param name="cornerStyle">A <see cref="HighlightingStyleBorderCornerStyle" /> that represents the highlighting style border corner style of the border.</param>
		public void ApplyBorder(Color color, HighlightingStyleLineStyle style, HighlightingStyleBorderCornerStyle cornerStyle)
		{
			// Default and None add no entry, so LineCount counts only visible decorations.
			if ((style == HighlightingStyleLineStyle.Default) || (style == HighlightingStyleLineStyle.None))
				return;
			// The post-increment writes at the old count. The overflow check that follows keeps
			// the next write inside the array.
			lines[this.lineCount++] = new LineInfo(color, style, cornerStyle);
			if (this.lineCount >= HighlightingStyleResolver.MaxLineCount)
			{
				this.lineCount--;
				// Shifts every entry down by one, dropping index 0, the oldest. Example: when the
				// 20th entry arrives, the count goes back to 19 and the newest entry ends up at
				// index 18.
				Array.Copy(this.lines, 1, this.lines, 0, this.lines.Length - 1);
			}
		}

		/// <summary>
		/// Applies the specified <see cref="HighlightingStyle" /> adornments to the current resolved information.
		/// </summary>
		/// <param name="highlightingStyle">The <see cref="HighlightingStyle" /> that contains attributes that affect the adornments.</param>
		public void ApplyHighlightingStyleAdornments(HighlightingStyle highlightingStyle)
		{
			highlightingStyle.UpdateAdornments(this);
		}

		/// <summary>
		/// Applies the specified <see cref="HighlightingStyle" /> colors to the current resolved information.
		/// </summary>
		/// <param name="highlightingStyle">The <see cref="HighlightingStyle" /> that contains attributes that affect the colors.</param>
		public void ApplyHighlightingStyleColors(HighlightingStyle highlightingStyle)
		{
			highlightingStyle.UpdateColors(this);
		}

		/// <summary>
		/// Applies the specified <see cref="HighlightingStyle" /> font to the current resolved information.
		/// </summary>
		/// <param name="highlightingStyle">The <see cref="HighlightingStyle" /> that contains attributes that affect the fonts.</param>
		public void ApplyHighlightingStyleFont(HighlightingStyle highlightingStyle)
		{
			highlightingStyle.UpdateFont(this);
		}

		/// <summary>
		/// The strike-out line style and color.
		/// </summary>
		/// <param name="color">A <see cref="Color" /> instance that represents the color of the strike-out line style.</param>
		/// <param name="style">The <see cref="HighlightingStyleLineStyle" /> of the strike-out.</param>
		/// <param name="weight">The <see cref="HighlightingStyleLineWeight" /> of the strike-out.</param>
		public void ApplyStrikeOut(Color color, HighlightingStyleLineStyle style ,HighlightingStyleLineWeight weight)
		{
			if ((style == HighlightingStyleLineStyle.Default) || (style == HighlightingStyleLineStyle.None))
				return;
			// Same append-and-evict rule as ApplyBorder. Passing false leaves bit 28 clear, which
			// makes the entry a strike-out.
			lines[this.lineCount++] = new LineInfo(color, style, weight, false);
			if (this.lineCount >= HighlightingStyleResolver.MaxLineCount)
			{
				this.lineCount--;
				Array.Copy(this.lines, 1, this.lines, 0, this.lines.Length - 1);
			}
		}

		/// <summary>
		/// The underline style and color.
		/// </summary>
		/// <param name="color">A <see cref="Color" /> instance that represents the color of the underline.</param>
		/// <param name="style">The <see cref="HighlightingStyleLineStyle" /> of the underline.</param>
		/// <param name="weight">The <see cref="HighlightingStyleLineWeight" /> of the underline.</param>
		public void ApplyUnderline(Color color, HighlightingStyleLineStyle style, HighlightingStyleLineWeight weight)
		{
			if ((style == HighlightingStyleLineStyle.Default) || (style == HighlightingStyleLineStyle.None))
				return;
			// Same append-and-evict rule as ApplyBorder. Passing true sets bit 28, which makes the
			// entry an underline.
			lines[this.lineCount++] = new LineInfo(color, style, weight, true);
			if (this.lineCount >= HighlightingStyleResolver.MaxLineCount)
			{
				this.lineCount--;
				Array.Copy(this.lines, 1, this.lines, 0, this.lines.Length - 1);
			}
		}

		/// <summary>
		/// Sets the back color.
		/// </summary>
		/// <param name="value">The desired value.</param>
		public void SetBackColor(Color value)
		{
			// Ignore empty values
			if (value == Color.Empty)
				return;

			// An opaque colour replaces the back colour outright. A translucent one is blended
			// over the current back colour, or failing that over backColorBase. The result is
			// always opaque.
			if (value.A == 255)
				this.currentInfo.backColor = value;
			else if (this.currentInfo.backColor != Color.Empty)
			{
				// Alpha blend the color with the current value
				float blendFactor = (float)value.A / 255;
				// Example: A=128 gives a factor of about 0.502. Blending R=255 over R=0 gives 128.
				// Components are truncated, not rounded.
				this.currentInfo.backColor = Color.FromArgb((int)(value.R * blendFactor + this.currentInfo.backColor.R * (1f - blendFactor)), (int)(value.G * blendFactor + this.currentInfo.backColor.G * (1f - blendFactor)), (int)(value.B * blendFactor + this.currentInfo.backColor.B * (1f - blendFactor)));
			}
			else if (this.currentInfo.backColorBase != Color.Empty)
			{
				// Alpha blend the color with the back color base
				float blendFactor = (float)value.A / 255;
				this.currentInfo.backColor = Color.FromArgb((int)(value.R * blendFactor + this.currentInfo.backColorBase.R * (1f - blendFactor)), (int)(value.G * blendFactor + this.currentInfo.backColorBase.G * (1f - blendFactor)), (int)(value.B * blendFactor + this.currentInfo.backColorBase.B * (1f - blendFactor)));
			}
			else
				this.currentInfo.backColor = value;
		}

		/// <summary>
		/// Sets a value indicating whether the font should have a bold style applied.
		/// </summary>
		/// <param name="value">A <see cref="Boolean"/></param>
		public void SetBold(bool value)
		{
			// Mark as changed
			this.currentInfo.hasBoldItalicChange = true;

			this.currentInfo.bold = value;
		}

		/// <summary>
		/// Sets the font family name.
		/// </summary>
		/// <param name="value">A <see cref="String"/></param>
		public void SetFontFamilyName(string value)
		{
			// Mark as changed
			this.currentInfo.hasFontChange = true;
			
			this.currentInfo.fontFamilyName = value;
		}

		/// <summary>
		/// Sets the font size.
		/// </summary>
		/// <param name="value">A <see cref="Single"/></param>
		public void SetFontSize(float value)
		{
			// Mark as changed
			this.currentInfo.hasFontChange = true;

			this.currentInfo.fontSize = value;
		}

		/// <summary>
		/// Sets the fore color.
		/// </summary>
		/// <param name="value">A <see cref="Color"/>.</param>
		public void SetForeColor(Color value)
		{
			// Ignore empty values
			if (value != Color.Empty)
				this.currentInfo.foreColor = value;
		}

		/// <summary>
		/// Sets a value indicating whether the font should have an italic style applied.
		/// </summary>
		/// <param name="value">A <see cref="Boolean"/></param>
		public void SetItalic(bool value)
		{
			// Mark as changed
			this.currentInfo.hasBoldItalicChange = true;
			
			this.currentInfo.italic = value;
		}
	}
}
