using System;
using System.Collections.Specialized;
using System.Drawing;
using QuaneniaSoftware.ComponentModel;
using QuaneniaSoftware.Win32;

namespace QuaneniaSoftware.SyntaxEditor
{
	/// <summary>
	/// Represents a cache for SyntaxEditor rendering.
	/// </summary>
	internal partial class SyntaxEditorRenderingCache : DisposableObject
	{
		
		#region FontInfo Class
		
		/// <summary>
		/// Represents metadata information about a font.
		/// </summary>
		internal class FontInfo
		{
			/// <summary>
			/// Only filled for variable width fonts, indexed by character code 0 to 255; null for
			/// fixed width fonts.
			/// </summary>
			internal byte[] charWidths;					// The line-relative width of each character
			internal byte defaultCharWidth;				// The width of the default character
			internal byte descent;						// The number of descent pixels
			internal int descentOffset;					// The number of pixels the font drops down from the base
			internal bool fontBold;						// Indicates whether the font is bold
			internal string fontFamilyName;				// The name of the font family
			/// <summary>
			/// Used as the dictionary key, so two fonts whose hashes collide share one cached
			/// entry.
			/// </summary>
			internal int fontHash;						// The hash code calculated from the name, size, and style of the font
			internal bool fontItalic;					// Indicates whether the font is italic
			internal float fontSize;					// The size of the font
			internal byte hardLineEndCharWidth;			// The width of the hard-line end character
			/// <summary>
			/// Owned by the cache and deleted in DisposeFonts; callers must not delete it.
			/// </summary>
			internal IntPtr hFont;						// The native font's HFONT value
			internal byte height;						// The height of the character space interval
			internal bool isFixedWidth;					// Indicates whether the font is a fixed width font
			internal byte softLineEndCharWidth;			// The width of the soft-line end character
			internal byte spaceCharWidth;				// The width of a space character
		} // FontInfo
		
		#endregion

		/// <summary>
		/// Keyed by Color, holding native HBRUSH handles that are deleted only when the cache is
		/// disposed.
		/// </summary>
		private HybridDictionary brushes;		// The collection of brushes
		/// <summary>
		/// Zero means no font has been measured yet; otherwise it holds the largest descent seen so
		/// far.
		/// </summary>
		private int descentBase = 0;			// the lowest descentOffset
		/// <summary>
		/// Zero means unset, 255 means fonts of mixed or variable width, and any other value is the
		/// shared fixed character width.
		/// </summary>
		private byte fixedWidthFontCharWidth;	// The width of the characters in a fixed width font
		private HybridDictionary fonts;			// The collection of fonts
		private bool initializingFonts;			// Whether the cache is initializing fonts
		private HybridDictionary pens;			// The collection of pens
		private int printerDescentBase = 0;		// the lowest printer descentOffset
		private HybridDictionary printerFonts;	// The collection of printer fonts
		private SyntaxEditor syntaxEditor;		// The SyntaxEditor instance

		private HighlightingStyle bracketHighlightingStyle;					// The bracket highlighting style

		private HighlightingStyle collapsibleTextHighlightingStyle;			// The collapsible text highlighting style
		
		private HighlightingStyle defaultBracketHighlightingStyle;			// The default bracket highlighting style

		private HighlightingStyle defaultCollapsibleTextHighlightingStyle;	// The default collapsible text highlighting style

		/// <summary>
		/// Holds one width per document character plus one trailing entry, so it is never empty.
		/// </summary>
		private ByteList charWidths = new ByteList(1);		// The width of each character in the document

		/// <summary>
		/// Doubles as the clamp for measured sizes, so real widths are stored as at most 254 when
		/// fixed and 255 when variable.
		/// </summary>
		private const byte VariableWidthFontCharWidth = 255;			// The number used to represent a variable width font
		private const int FontInfoPreMeasuredCharWidthCount = 256;		// The number of characters pre-measured
		private const int DT_MEASURE = 0x0C20;							// The draw text command used for measurements
		
		
		/// <summary>
		/// Initializes a new instance of the <see cref="SyntaxEditorRenderingCache"/> class.
		/// </summary>
		internal SyntaxEditorRenderingCache(SyntaxEditor syntaxEditor)
		{
			this.syntaxEditor = syntaxEditor;
			brushes = new HybridDictionary();
			fonts = new HybridDictionary();
			pens = new HybridDictionary();
			printerFonts = new HybridDictionary();

			defaultBracketHighlightingStyle = new HighlightingStyle("BracketHighlighting", null, Color.Empty, Color.Silver);

			defaultCollapsibleTextHighlightingStyle = new HighlightingStyle("CollapsibleText", null, Color.Gray, Color.Empty);
			defaultCollapsibleTextHighlightingStyle.BorderStyle = HighlightingStyleLineStyle.Solid;
			defaultCollapsibleTextHighlightingStyle.BorderCornerStyle = HighlightingStyleBorderCornerStyle.SinglePixelRounded;
		} // SyntaxEditorRenderingCache
		
		/// <summary>
		/// The bracket highlighting style.
		/// </summary>
		/// <value>A <see cref="HighlightingStyle"/>.</value>
		internal HighlightingStyle BracketHighlightingStyle
		{
			get
			{
				if (bracketHighlightingStyle == null)
				{
					// The language style is cloned so that later edits to it do not change the
					// cached style until DisposeFonts clears it.
					HighlightingStyle hs = syntaxEditor.Document.Language.HighlightingStyles["BracketHighlightingStyle"];
					if (hs != null)
						bracketHighlightingStyle = hs.Clone() as HighlightingStyle;
					else
						bracketHighlightingStyle = defaultBracketHighlightingStyle;
				}
				return bracketHighlightingStyle;
			}
		} // BracketHighlightingStyle
		
		/// <summary>
		/// The collapsible text highlighting style.
		/// </summary>
		/// <value>A <see cref="HighlightingStyle"/>.</value>
		internal HighlightingStyle CollapsibleTextHighlightingStyle
		{
			get
			{
				if (collapsibleTextHighlightingStyle == null)
				{
					HighlightingStyle hs = syntaxEditor.Document.Language.HighlightingStyles["CollapsibleTextStyle"];
					if (hs != null)
						collapsibleTextHighlightingStyle = hs.Clone() as HighlightingStyle;
					else
						collapsibleTextHighlightingStyle = defaultCollapsibleTextHighlightingStyle;
				}
				return collapsibleTextHighlightingStyle;
			}
		} // CollapsibleTextHighlightingStyle
		
		/// <summary>
		/// Gets the height of a display line for the default font.
		/// </summary>
		/// <value>An <see cref="Int32"/>.</value>
		internal int DisplayLineHeight
		{
			get
			{
				int lineHeight = 0;
				// Returns zero while no fonts are cached; the tallest cached font sets the line
				// height.
				foreach (FontInfo fontInfo in fonts.Values)
					lineHeight = Math.Max((int)fontInfo.height, lineHeight);
				return lineHeight;
			}
		} // DisplayLineHeight
		
		/// <summary>
		/// Gets the height of a display line for the default font after resolving the minimum line height.
		/// </summary>
		/// <value>An <see cref="Int32"/>.</value>
		internal int DisplayLineHeightResolved
		{
			get
			{
				// The extra pixel gives room between lines; for example, a tallest font of 15 with
				// a minimum of 10 gives 16.
				return Math.Max(syntaxEditor.MinimumDisplayLineHeight, this.DisplayLineHeight + 1);
			}
		} // DisplayLineHeightResolved
		
		/// <summary>
		/// Disposes all brushes in the cache.
		/// </summary>
		private void DisposeBrushes()
		{
			foreach (IntPtr hBrush in brushes.Values)
				NativeMethods.DeleteObject(hBrush);
			brushes.Clear();
		} // DisposeBrushes
		
		/// <summary>
		/// Disposes all fonts in the cache.
		/// </summary>
		/// <param name="initializeFonts">Whether to initialize the fonts.</param>
		internal void DisposeFonts(bool initializeFonts)
		{
			// These are cleared so the getters read the language styles again after a font reset.
			bracketHighlightingStyle = null;
			collapsibleTextHighlightingStyle = null;

			foreach (FontInfo fontInfo in fonts.Values)
				NativeMethods.DeleteObject(fontInfo.hFont);
				
			foreach (FontInfo fontInfo in printerFonts.Values)
				NativeMethods.DeleteObject(fontInfo.hFont);
				
			fonts.Clear();
			printerFonts.Clear();
			// The fixed width and descent bases must be reset here, or widths from the fonts just
			// deleted would leak into the new measurements.
			fixedWidthFontCharWidth = 0;
			descentBase = 0;
			printerDescentBase = 0;
			
			if (initializeFonts)
			{
				// While this flag is set, GetFontInfo does not remeasure the document for each
				// font it adds.
				initializingFonts = true;
				try
				{
					GetDefaultFontInfo();
					if (syntaxEditor.Document != null)
					{
						FontMerger fontMerger = new FontMerger(syntaxEditor.Font);
						// The extra slot at the end holds the bracket style, so its font is
						// measured as well.
						HighlightingStyle[] highlightingStyles = new HighlightingStyle[syntaxEditor.Document.Language.HighlightingStyles.Count + 1];
						if (syntaxEditor.Document.Language.HighlightingStyles.Count > 0)
							syntaxEditor.Document.Language.HighlightingStyles.CopyTo(highlightingStyles, 0);
						highlightingStyles[highlightingStyles.Length - 1] = this.BracketHighlightingStyle;
						foreach (HighlightingStyle highlightingStyle in highlightingStyles)
						{
							// Each style starts from the editor font, so settings from the
							// previous style never carry over.
							fontMerger.Reset();
							if (highlightingStyle.HasFontChange)
							{
								if (highlightingStyle.FontFamilyName != null)
									fontMerger.fontFamilyName = highlightingStyle.FontFamilyName;
								if (highlightingStyle.FontSize != 0)
									fontMerger.fontSize = highlightingStyle.FontSize;
								if (highlightingStyle.Bold != DefaultableBoolean.Default)
									fontMerger.bold = (highlightingStyle.Bold == DefaultableBoolean.True);
								if (highlightingStyle.Italic != DefaultableBoolean.Default)
									fontMerger.italic = (highlightingStyle.Italic == DefaultableBoolean.True);
								// Only fonts that differ from the editor font are loaded here,
								// ahead of time.
								GetFontInfo(fontMerger.fontFamilyName, fontMerger.fontSize, fontMerger.bold, 
									fontMerger.italic, 1, 1);
							}
						}
					}
				}
				finally
				{
					initializingFonts = false;
				}
			}
		} // DisposeFonts
		
		/// <summary>
		/// Disposes all pens in the cache.
		/// </summary>
		private void DisposePens()
		{
			foreach (IntPtr hPen in pens.Values)
				NativeMethods.DeleteObject(hPen);
			pens.Clear();
		} // DisposePens
		
		/// <summary>
		/// Gets an HBRUSH-typed handle to a brush for the specified color.
		/// </summary>
		/// <param name="color">The <see cref="Color"/> to retrieve a brush handle for.</param>
		/// <returns>An HBRUSH-typed handle.</returns>
		/// <remarks>Important: Since a reference is not maintained to the HBRUSH that is returned, GDI may dispose of the object without permission from the caller.  The caller should not dispose of the HBRUSH.</remarks>
		internal IntPtr GetBrush(Color color)
		{
			object o = brushes[color];
			if (o != null)
				return (IntPtr)o;
			else
			{
				// The handle stays cached until DisposeBrushes runs, so callers must not delete
				// it.
				IntPtr hBrush = NativeMethods.CreateSolidBrush(ColorTranslator.ToWin32(color));
				brushes.Add(color, hBrush);
				return hBrush;
			}
		} // GetBrush
		
		/// <summary>
		/// Gets the width of the character at the specified offset.
		/// </summary>
		/// <param name="offset">The character document offset.</param>
		/// <returns>A <see cref="Byte"/>.</returns>
		internal byte GetCharWidth(int offset)
		{
			// Offsets beyond the measured widths fall back to the cached single width, which is
			// 255 in variable width mode.
			if ((fixedWidthFontCharWidth == VariableWidthFontCharWidth) && (offset < charWidths.Count))
				return charWidths[offset];
			return fixedWidthFontCharWidth;
		} // GetCharWidth
		
		/// <summary>
		/// Gets the default <see cref="FontInfo"/>.
		/// </summary>
		/// <returns>An instance of a <see cref="FontInfo"/> class.</returns>
		internal FontInfo GetDefaultFontInfo()
		{
			return GetFontInfo(syntaxEditor.Font.FontFamily.Name, syntaxEditor.Font.SizeInPoints, 
				syntaxEditor.Font.Bold, syntaxEditor.Font.Italic, 1.0F, 1.0F);
		} // GetDefaultFontInfo
		
		/// <summary>
		/// Calculates an integer hash for a font given a name, size, and style.
		/// </summary>
		/// <param name="fontFamilyName">The name of the font family.</param>
		/// <param name="fontSize">The size of the font.</param>
		/// <param name="bold">A value indicating whether the font uses a bold style.</param>
		/// <param name="italic">A value indicating whether the font uses an italic style.</param>
		/// <returns>An integer hash.</returns>
		internal static int GetFontHashCode(string fontFamilyName, float fontSize, bool bold, bool italic)
		{
			// Size is kept to hundredths, so 10.5 adds 1050; bold and italic add high bits, but
			// the hash is not unique.
			return (fontFamilyName.GetHashCode() ^ ((int)(fontSize * 100)) + 
				(bold ? 0x20000000 : 0) + (italic ? 0x10000000 : 0));
		} // GetFontHashCode
		
		/// <summary>
		/// Gets a specific <see cref="FontInfo"/>.
		/// </summary>
		/// <param name="fontFamilyName">The name of the font family.</param>
		/// <param name="fontSize">The size of the font.</param>
		/// <param name="bold">A value indicating whether the font uses a bold style.</param>
		/// <param name="italic">A value indicating whether the font uses a italic style.</param>
		/// <param name="xScale">The x scale to render the font at.</param>
		/// <param name="yScale">The y scale to render the font at.</param>
		/// <returns>An instance of a <see cref="FontInfo"/> class.</returns>
		internal FontInfo GetFontInfo(string fontFamilyName, float fontSize, bool bold, bool italic, float xScale, float yScale)
		{
			FontInfo fontInfo;
			// Any x scale other than 1 means printing, which keeps its own cache and its own
			// descent base.
			if (xScale != 1.0F)
				fontInfo = printerFonts[GetFontHashCode(fontFamilyName, fontSize, bold, italic)] as FontInfo;
			else
				fontInfo = fonts[GetFontHashCode(fontFamilyName, fontSize, bold, italic)] as FontInfo;
			if (fontInfo != null)
				return fontInfo;
			
			fontInfo = new FontInfo();

			fontInfo.fontHash = GetFontHashCode(fontFamilyName, fontSize, bold, italic);
			
			fontInfo.fontFamilyName = fontFamilyName;
			fontInfo.fontSize = fontSize;
			fontInfo.fontBold = bold;
			fontInfo.fontItalic = italic;

			FontStyle fontStyle = FontStyle.Regular;
			if (bold)
				fontStyle |= FontStyle.Bold;
			if (italic)
				fontStyle |= FontStyle.Italic;
			
			Font font;
			if (xScale != 1.0F)
				font = new Font(fontFamilyName, fontSize, fontStyle, GraphicsUnit.Document);
			else
				font = new Font(fontFamilyName, fontSize, fontStyle);
			int emHeight = font.FontFamily.GetEmHeight(font.Style);
			int cellAscent = font.FontFamily.GetCellAscent(font.Style);
			int cellDescent = font.FontFamily.GetCellDescent(font.Style);
			int cellHeight = cellAscent + cellDescent;
			int lineSpacing = font.FontFamily.GetLineSpacing(font.Style);
			float pixelHeight = font.Size / emHeight;
			// Height and descent are clamped to 255 so they fit in a byte.
			fontInfo.height = (byte)Math.Min(VariableWidthFontCharWidth, font.Height);
			fontInfo.descent = (byte)Math.Min(VariableWidthFontCharWidth, Math.Round(cellDescent * pixelHeight));
			// The base is the largest descent seen among fonts of the same kind.
			if (xScale != 1.0F)
				printerDescentBase = (printerDescentBase > 0 ? Math.Max(fontInfo.descent, printerDescentBase) : fontInfo.descent);
			else
				descentBase = (descentBase > 0 ? Math.Max(fontInfo.descent, descentBase) : fontInfo.descent);
			fontInfo.hFont = (NativeMethods.IsUnix ? IntPtr.Zero : font.ToHfont());

			NativeMethods.RECT rect = new NativeMethods.RECT(0, 0, 0, 0);
			Graphics g = syntaxEditor.CreateGraphics();
			IntPtr hdc = g.GetHdc();
			
			IntPtr hFontOriginal = NativeMethods.SelectObject(hdc, fontInfo.hFont);
			
			// The RECT is reused for each measurement, and rect.right holds the width afterward.
			MeasureCharacter(hdc, font, "w", rect, xScale, yScale);
			fontInfo.defaultCharWidth = (byte)Math.Min(VariableWidthFontCharWidth, rect.right);
			MeasureCharacter(hdc, font, "i", rect, xScale, yScale);
			// A font counts as fixed width only when w and i measure the same and Unicode is
			// disabled.
			fontInfo.isFixedWidth = (!syntaxEditor.UnicodeEnabled && (fontInfo.defaultCharWidth == (byte)Math.Min(VariableWidthFontCharWidth, rect.right)));
			MeasureCharacter(hdc, font, " ", rect, xScale, yScale);
			fontInfo.spaceCharWidth = (byte)Math.Min(VariableWidthFontCharWidth, rect.right);
			// This replaces the width of w set above, so the default width is the width of a
			// space.
			fontInfo.defaultCharWidth = (byte)Math.Min(VariableWidthFontCharWidth, rect.right);
			MeasureCharacter(hdc, font, syntaxEditor.WhitespaceHardLineEndCharacter.ToString(), rect, xScale, yScale);
			fontInfo.hardLineEndCharWidth = (byte)Math.Min(VariableWidthFontCharWidth, rect.right);
			MeasureCharacter(hdc, font, syntaxEditor.WhitespaceSoftLineEndCharacter.ToString(), rect, xScale, yScale);
			fontInfo.softLineEndCharWidth = (byte)Math.Min(VariableWidthFontCharWidth, rect.right);
			
			bool existingUsesSingleFixedWidthFont = this.UsesSingleFixedWidthFont;
			if (fontInfo.isFixedWidth)
			{
				if (fixedWidthFontCharWidth == 0)
					fixedWidthFontCharWidth = Math.Min(fontInfo.defaultCharWidth, (byte)(VariableWidthFontCharWidth - 1));
				else if ((xScale == 1.0F) && 
						 (fixedWidthFontCharWidth != fontInfo.defaultCharWidth))
					fixedWidthFontCharWidth = VariableWidthFontCharWidth;
			}
			else
			{
				// One variable width font switches the whole cache into per-character measurement.
				fixedWidthFontCharWidth = VariableWidthFontCharWidth;
				fontInfo.charWidths = new byte[FontInfoPreMeasuredCharWidthCount];
				for (int i = 0; i < FontInfoPreMeasuredCharWidthCount; i++)
				{
					MeasureCharacter(hdc, font, ((char)i).ToString(), rect, xScale, yScale);
					fontInfo.charWidths[i] = (byte)Math.Min(VariableWidthFontCharWidth, rect.right);
					// Characters that measure as zero wide, such as control codes, take the
					// default width so the caret still moves.
					if (fontInfo.charWidths[i] == 0)
						fontInfo.charWidths[i] = fontInfo.defaultCharWidth;
				}
				// Set width for tab, hard line end character
				fontInfo.charWidths[9] = fontInfo.spaceCharWidth;
				fontInfo.charWidths[10] = fontInfo.hardLineEndCharWidth;
			}

			// The original font must be selected back before the HDC is released.
			NativeMethods.SelectObject(hdc, hFontOriginal);
			g.ReleaseHdc(hdc);
			g.Dispose();
			font.Dispose();
			
			if (xScale != 1.0F)
			{
				printerFonts.Add(fontInfo.fontHash, fontInfo);
				// Every offset is recalculated because a new font can raise the shared descent
				// base.
				foreach (FontInfo fi in printerFonts.Values)
					fi.descentOffset = fi.descent - printerDescentBase - 1;
			}
			else
			{
				fonts.Add(fontInfo.fontHash, fontInfo);
				foreach (FontInfo fi in fonts.Values)
					fi.descentOffset = fi.descent - descentBase - 1;
				// Widths are remeasured only when this font moves the cache out of single fixed
				// width mode.
				if ((!initializingFonts) && (existingUsesSingleFixedWidthFont != this.UsesSingleFixedWidthFont) && (!(this.UsesSingleFixedWidthFont)))
					this.RemeasureAllText();
			}
			
			return fontInfo;
		} // GetFontInfo
		
		/// <summary>
		/// Measures the width of a character into <c>rect.right</c>: with GDI on Windows, with TextRenderer on Unix.
		/// </summary>
		private static void MeasureCharacter(IntPtr hdc, Font font, string text, NativeMethods.RECT rect, float xScale, float yScale)
		{
			if (NativeMethods.IsUnix)
			{
				// Measured between two characters, so that a space or a character with overhang gets its advance width
				System.Windows.Forms.TextFormatFlags flags = System.Windows.Forms.TextFormatFlags.NoPadding | System.Windows.Forms.TextFormatFlags.NoPrefix;
				Size proposedSize = new Size(int.MaxValue, int.MaxValue);
				rect.right = System.Windows.Forms.TextRenderer.MeasureText("x" + text + "x", font, proposedSize, flags).Width - System.Windows.Forms.TextRenderer.MeasureText("xx", font, proposedSize, flags).Width;
			}
			else
				NativeMethods.DrawText(hdc, text, 1, rect, DT_MEASURE, xScale, yScale);
		}

		/// <summary>
		/// Gets the <see cref="FontInfo"/> based on the font for the text at the specified offset.
		/// </summary>
		/// <param name="documentLineIndex">The logical document line index.</param>
		/// <param name="offset">The text offset at which to get the font information.</param>
		/// <returns>An instance of a <see cref="FontInfo"/> class.</returns>
		internal SyntaxEditorRenderingCache.FontInfo GetFontInfoAtOffset(int documentLineIndex, int offset)
		{
			// Get highlighting-based font information
			HighlightingStyleResolver hsr = syntaxEditor.HighlightingStyleResolver;
			// The resolver is reset to the editor font, then the token style and any visible span
			// indicators are layered on top.
			hsr.UseCurrentData = true;
			hsr.ResetCurrentFontOnly();
			// Assumes the document has tokens covering the offset.
			int tokenIndex = syntaxEditor.Document.Tokens.IndexOf(offset);
			HighlightingStyle highlightingStyle = syntaxEditor.Document.Language.GetHighlightingStyleInternal(syntaxEditor.Document.Tokens[tokenIndex]);
			if (highlightingStyle.HasFontChange)
				highlightingStyle.UpdateFont(hsr);

			// Update span information
			if ((syntaxEditor.Document.SpanIndicatorLayers.HasFontChange) && (documentLineIndex != -1))
			{
				DocumentLineSpanIndicatorCollection indicators = syntaxEditor.Document.Lines[documentLineIndex].SpanIndicators;
				if ((indicators != null) && (indicators.Count > 0))
				{
					foreach (SpanIndicator spanIndicator in indicators)
						if ((spanIndicator != null) &&
							(spanIndicator.Layer != null) &&
							(spanIndicator.Layer.Visible) &&
							(spanIndicator.TextRange.Contains(offset)))
							if (spanIndicator.HasFontChange)
								spanIndicator.ApplyHighlightingStyleFont(hsr);
				}
			}			

			return GetFontInfo(hsr.FontFamilyName, hsr.FontSize, hsr.Bold, hsr.Italic, 1.0F, 1.0F);
		} // GetFontInfoAtOffset
		
		/// <summary>
		/// Gets an HPEN-typed handle to a pen for the specified color.
		/// </summary>
		/// <param name="color">The <see cref="Color"/> to retrieve a pen handle for.</param>
		/// <returns>An HPEN-typed handle.</returns>
		/// <remarks>Important: Since a reference is not maintained to the HPEN that is returned, GDI may dispose of the object without permission from the caller.  The caller should not dispose of the HPEN.</remarks>
		internal IntPtr GetPen(Color color)
		{
			object o = pens[color];
			if (o != null)
				return (IntPtr)o;
			else
			{
				IntPtr hPen = NativeMethods.CreatePen(NativeMethods.PS_SOLID, 1, ColorTranslator.ToWin32(color));
				pens.Add(color, hPen);
				return hPen;
			}
		} // GetPen
		
		/// <summary>
		/// Gets the virtual space width for the specified offset.
		/// </summary>
		/// <param name="documentLineIndex">The logical document line index.</param>
		/// <param name="offset">The text offset at which to get the font information.</param>
		/// <returns>A <see cref="Byte"/>.</returns>
		internal byte GetVirtualSpaceWidth(int documentLineIndex, int offset)
		{
			// With a single fixed width font every cell is the same width, so no style lookup is
			// needed.
			if (this.UsesSingleFixedWidthFont)
				return fixedWidthFontCharWidth;
			
			int tokenIndex = syntaxEditor.Document.Tokens.IndexOf(offset);
			HighlightingStyle highlightingStyle = syntaxEditor.Document.Language.GetHighlightingStyleInternal(syntaxEditor.Document.Tokens[tokenIndex]);
			DocumentLineSpanIndicatorCollection indicators = syntaxEditor.Document.Lines[documentLineIndex].SpanIndicators;

			HighlightingStyleResolver hsr = syntaxEditor.HighlightingStyleResolver;
			hsr.UseCurrentData = true;
			hsr.ResetCurrentFontOnly();
			if (highlightingStyle.HasFontChange)
				highlightingStyle.UpdateFont(hsr);
			
			// As in GetFontInfoAtOffset, a line may have no indicator list.
			if ((indicators != null) && (indicators.Count > 0))
			{
				foreach (SpanIndicator spanIndicator in indicators)
					if ((spanIndicator.Layer == null || spanIndicator.Layer.Visible) && 
						(spanIndicator.TextRange.Contains(offset)))
						spanIndicator.ApplyHighlightingStyleFont(hsr);
			}
		
			return GetFontInfo(hsr.FontFamilyName, hsr.FontSize, hsr.Bold, hsr.Italic, 1.0F, 1.0F).spaceCharWidth;
		} // GetVirtualSpaceWidth
		
		/// <summary>
		/// Notifies the cache that the text has been changed.
		/// </summary>
		/// <param name="e">A <see cref="DocumentModificationEventArgs"/> that contains event data.</param>
		internal void NotifyDocumentTextChanged(DocumentModificationEventArgs e)
		{
			// In fixed width mode the list collapses to a single entry, because GetCharWidth never
			// reads it.
			if (this.UsesSingleFixedWidthFont)
			{
				charWidths = new ByteList(1);
				charWidths.AddRange(new byte[] {fixedWidthFontCharWidth});
				return;
			}

			// The range covers both the dirty range and the edit, clamped to the document length.
			int startOffset = Math.Min(e.DirtyTextRange.StartOffset, e.Modification.StartOffset);
			int endOffset = Math.Min(e.Document.Length, Math.Max(e.DirtyTextRange.EndOffset, e.Modification.InsertionEndOffset));
			// A full text replacement resets the list to just its trailing entry before
			// remeasuring.
			if (e.Modification.HasFlag(DocumentModificationFlags.TextReplacement))
			{
				charWidths = new ByteList(1);
				charWidths.AddRange(new byte[] {GetDefaultFontInfo().defaultCharWidth});
			}
			else
			{
				// Removes the old widths for the whole dirty range; the count is the old text
				// before the edit, the deleted text, and the old text after it.
				int extraCharWidthCount = Math.Max(0, e.Modification.StartOffset - startOffset) + e.Modification.DeletedText.Length + Math.Max(0, endOffset - e.Modification.InsertionEndOffset);
				if (extraCharWidthCount > 0)
					charWidths.RemoveRange(startOffset, extraCharWidthCount);
			}
			if (endOffset - startOffset > 0)
			{
				int documentLineIndex = e.Modification.StartLineIndex;
				// If the range starts before the edited line, the line that holds the start offset
				// is looked up.
				if (!e.Document.Lines[documentLineIndex].Contains(startOffset))
					documentLineIndex = e.Document.Lines.IndexOf(startOffset);
				charWidths.InsertRange(startOffset, MeasureText(e.Document, documentLineIndex, new TextRange(startOffset, endOffset)));
			}
		} // NotifyDocumentTextChanged
		
		/// <summary>
		/// Forces a remeasure of all text in the document.
		/// </summary>
		internal void RemeasureAllText()
		{
			if (this.UsesSingleFixedWidthFont)
			{
				charWidths = new ByteList(1);
				charWidths.AddRange(new byte[] {fixedWidthFontCharWidth});
				return;
			}

			// The trailing default width entry is added first, then the document widths are
			// inserted in front of it.
			charWidths = new ByteList(1);
			charWidths.AddRange(new byte[] {GetDefaultFontInfo().defaultCharWidth});
			if ((syntaxEditor != null) && (syntaxEditor.Document != null) && (syntaxEditor.Document.HasContent))
				charWidths.InsertRange(0, MeasureText(syntaxEditor.Document, 0, new TextRange(0, syntaxEditor.Document.Length)));
		} // RemeasureAllText
		
		/// <summary>
		/// Forces a remeasure of a text range.
		/// </summary>
		/// <param name="textRange">A <see cref="TextRange"/>.</param>
		internal void RemeasureRange(TextRange textRange)
		{
			// Called first so that the font at the start is cached, which may switch modes before
			// the check below.
			GetFontInfoAtOffset(syntaxEditor.Document.Lines.IndexOf(textRange.StartOffset), textRange.StartOffset);
			if (this.UsesSingleFixedWidthFont)
				return;

			// Assumes the range lies within the widths already stored.
			charWidths.RemoveRange(textRange.StartOffset, textRange.Length);
			charWidths.InsertRange(textRange.StartOffset, MeasureText(syntaxEditor.Document, syntaxEditor.Document.Lines.IndexOf(textRange.StartOffset), textRange));
		} // RemeasureRange

		/// <summary>
		/// Measures the width of each character of a text range, in the font of the text at each offset.
		/// </summary>
		/// <param name="document">The document.</param>
		/// <param name="documentLineIndex">The index of the document line that holds the start of the range.</param>
		/// <param name="textRange">The text range.</param>
		/// <returns>The width of each character.</returns>
		internal byte[] MeasureText(Document document, int documentLineIndex, TextRange textRange)
		{
			byte[] widths = new byte[textRange.AbsoluteLength];
			int lineIndex = Math.Max(0, documentLineIndex);
			for (int offset = textRange.FirstOffset; offset < textRange.LastOffset; offset++)
			{
				while ((lineIndex < document.Lines.Count - 1) && (offset >= document.Lines[lineIndex + 1].StartOffset))
					lineIndex++;
				FontInfo fontInfo = GetFontInfoAtOffset(lineIndex, offset);
				char ch = document[offset];
				byte width;
				if (ch == '\n')
					width = fontInfo.hardLineEndCharWidth;
				else if (ch == '\t')
					width = fontInfo.spaceCharWidth;
				else if ((fontInfo.charWidths != null) && (ch < fontInfo.charWidths.Length))
					width = fontInfo.charWidths[ch];
				else
					width = fontInfo.defaultCharWidth;
				widths[offset - textRange.FirstOffset] = width;
			}
			return widths;
		} // MeasureText

		/// <summary>
		/// Measures the width of a text in the font of a highlighting style.
		/// </summary>
		/// <param name="text">The text.</param>
		/// <param name="highlightingStyle">The highlighting style, or null for the editor's font.</param>
		/// <returns>The width of the text.</returns>
		internal int MeasureText(string text, HighlightingStyle highlightingStyle)
		{
			FontInfo fontInfo = GetDefaultFontInfo();
			if ((highlightingStyle != null) && highlightingStyle.HasFontChange)
				fontInfo = GetFontInfo(highlightingStyle.FontFamilyName ?? syntaxEditor.Font.Name, (highlightingStyle.FontSize > 0 ? highlightingStyle.FontSize : syntaxEditor.Font.Size),
					(highlightingStyle.Bold == DefaultableBoolean.Default ? syntaxEditor.Font.Bold : highlightingStyle.Bold == DefaultableBoolean.True),
					(highlightingStyle.Italic == DefaultableBoolean.Default ? syntaxEditor.Font.Italic : highlightingStyle.Italic == DefaultableBoolean.True), 1.0F, 1.0F);
			int width = 0;
			foreach (char ch in text)
				width += ((fontInfo.charWidths != null) && (ch < fontInfo.charWidths.Length) ? fontInfo.charWidths[ch] : fontInfo.defaultCharWidth);
			return width;
		} // MeasureText

		/// <summary>
		/// Gets whether the cache is using a single fixed width font.
		/// </summary>
		/// <value><see langword="true"/> if the cache is using a single fixed width font; otherwise, <see langword="false"/>.</value>
		private bool UsesSingleFixedWidthFont
		{
			get
			{
				return fixedWidthFontCharWidth != VariableWidthFontCharWidth;
			}
		}
		
		/// <summary>
		/// Inherited. Releases the unmanaged resources used by the <see cref="SyntaxEditorRenderingCache"/> and optionally releases the managed resources.
		/// </summary>
		/// <param name="disposing">Whether the object is being explicitly disposed.</param>
		/// <remarks>
		/// This method is called by the .NET Framework when the <see cref="Dispose()"/> method is
		/// explicitly called by code or when a finalizer is called.
		/// </remarks>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				DisposeBrushes();
				// Passes false so that disposal deletes the fonts without creating new ones.
				DisposeFonts(false);
				DisposePens();
				descentBase = 0;
				printerDescentBase = 0;
				syntaxEditor = null;
			}
			// The base class is still called when disposing is false, but native handles are
			// deleted only on explicit dispose.
			base.Dispose(disposing);
		} // Dispose
		
		#region FontMerger Class
		
		/// <summary>
		/// Represents a class that merges fonts.
		/// </summary>
		private class FontMerger
		{
			/// <summary>
			/// These hold the editor font's values so Reset can restore them before each style is
			/// merged.
			/// </summary>
			private bool defaultFontBold;			// The bold value of the default font
			private string defaultFontFamilyName;	// The font family name of the default font
			private bool defaultFontItalic;			// The italic value of the default font
			private float defaultFontSize;			// The size of the default font
			
			/// <summary>
			/// Initializes a new instance of the FontMerger class.
			/// </summary>
			internal FontMerger(Font defaultFont)
			{
				defaultFontBold = defaultFont.Bold;
				defaultFontFamilyName = defaultFont.FontFamily.Name;
				defaultFontItalic = defaultFont.Italic;
				defaultFontSize = defaultFont.SizeInPoints;
			} // FontMerger
		
			internal bool bold;						// The font bold property
			internal string fontFamilyName;			// The name of the font
			internal float fontSize;				// The size of the font
			internal bool italic;					// The font italic property
			internal void Reset()
			{
				bold = defaultFontBold;
				italic = defaultFontItalic;
				fontFamilyName = defaultFontFamilyName;
				fontSize = defaultFontSize;
			} // Reset
		} // FontMerger
		
		#endregion

	} // SyntaxEditorRenderingCache

}
