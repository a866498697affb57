using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using QuaneniaSoftware.ComponentModel;
using QuaneniaSoftware.Drawing;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>Represents print settings for the editor.</summary>
    [TypeConverter(typeof(QuaneniaSoftware.ComponentModel.ExpandableNullableObjectConverter))]
    public class PrintSettings : DisposableObject {
	
		private bool				lineNumberMarginVisible		= false;
		private bool				outliningIndicatorsVisible	= false;
		private PrintDocument		printDocument;
		private EditorView			printView;
		private bool				selectionMarginMarksVisible	= false;
		private SyntaxEditor		syntaxEditor;
		private bool				whitespaceLineEndsVisible	= false;
		private bool				whitespaceSpacesVisible		= false;
		private bool				whitespaceTabsVisible		= false;
		
		private string				documentTitle				= "Printed by Quanenia Software SyntaxEditor";
		private bool				expandOutliningNodes		= true;
		private string				pageTextFormat				= "Page {0} of {1}";
		private int					printPageNumber				= 1;
		private TextRange			printSelectionTextRange;
		private WordWrapType		wordWrap					= WordWrapType.Word;
		private bool				wordWrapGlyphVisible		= true;


		/// <summary>
		/// Initializes a new instance of the <see cref="PrintSettings"/> class.
		/// </summary>
		/// <param name="syntaxEditor">The <see cref="SyntaxEditor"/> that owns the settings.</param>
		internal PrintSettings(SyntaxEditor syntaxEditor) {
			this.syntaxEditor = syntaxEditor;
			
			printDocument = new PrintDocument();
			// FromPage 1 to ToPage 999 sets a page range that the user can narrow before printing.
			printDocument.PrinterSettings.FromPage = 1;
			printDocument.PrinterSettings.ToPage = 999;
			
			printDocument.BeginPrint += new PrintEventHandler(printDocument_BeginPrint);
			printDocument.EndPrint += new PrintEventHandler(printDocument_EndPrint);
			printDocument.PrintPage +=new PrintPageEventHandler(printDocument_PrintPage);
			
		}
		
		
		/// <summary>
		/// Called when printing has started.
		/// </summary>
		/// <param name="sender">The sender of the event.</param>
		/// <param name="e">A <see cref="PrintEventArgs"/> that contains the event data.</param>
		private void printDocument_BeginPrint(object sender, PrintEventArgs e) {
			
			// Setup selection
			printSelectionTextRange = new TextRange(0, Int32.MaxValue);
			if ((printDocument.PrinterSettings.PrintRange == PrintRange.Selection) && 
				(syntaxEditor.SelectedView.Selection.Length > 0)) {
				printSelectionTextRange = new TextRange(syntaxEditor.SelectedView.Selection.FirstOffset, syntaxEditor.SelectedView.Selection.LastOffset);
			}
			
			// Create the print view
			printView = new EditorView(syntaxEditor, EditorViewLocation.Default, true, printSelectionTextRange);
			// A separate view and line collection are used for printing, so the wrap width set
			// during printing does not change the on-screen layout.
			printView.SetDisplayLines(new DisplayLineCollection(this.syntaxEditor, true));
			
			// Set the proper initial page number
			printPageNumber = -1;
			
		}
		
		
		/// <summary>
		/// Called when printing has ended.
		/// </summary>
		/// <param name="sender">The sender of the event.</param>
		/// <param name="e">A <see cref="PrintEventArgs"/> that contains the event data.</param>
		private void printDocument_EndPrint(object sender, PrintEventArgs e) {
			printView.Dispose();
			// Cleared so that every job builds a new view in BeginPrint.
			printView = null;
		}
		
		
		/// <summary>
		/// Called when a page is printing.
		/// </summary>
		/// <param name="sender">The sender of the event.</param>
		/// <param name="e">A <see cref="PrintPageEventArgs"/> that contains the event data.</param>
		private void printDocument_PrintPage(object sender, PrintPageEventArgs e) {
			
			// Update the print view if it needs to be
			if (printView.Bounds != e.MarginBounds) {
				printView.Measure(e.Graphics, e.MarginBounds.Size);
				printView.Arrange(e.MarginBounds);
				printView.DisplayLines.SetAvailableWidth((wordWrap == WordWrapType.None) ? Int32.MaxValue : printView.TextAreaBounds.Width);
				printView.DisplayLines.Invalidate();
			}
			
			// Setup the first visible display line the first time printing (for this print job)
			if (printPageNumber == -1) {
				printPageNumber = 1;
				switch (printDocument.PrinterSettings.PrintRange) {
					case PrintRange.AllPages:
						break;
					case PrintRange.Selection:
						printView.FirstVisibleDisplayLineIndex = printView.DisplayLines.IndexOf(printSelectionTextRange.StartOffset);
						break;
					case PrintRange.SomePages:
						// Skip (FromPage - 1) full pages, so FromPage 3 with 50 lines per page
						// starts at display line 100. A first line past the end, or one below
						// zero, cancels the job before anything is drawn.
						int firstVisibleDisplayLine = (printView.VisibleDisplayLineCount * (printDocument.PrinterSettings.FromPage - 1));
						if (firstVisibleDisplayLine < 0)
							e.Cancel = true;
						else if (firstVisibleDisplayLine >= printView.DisplayLines.Count)
							e.Cancel = true;
						else if (printPageNumber > printDocument.PrinterSettings.ToPage)
							e.Cancel = true;
						if (e.Cancel)
							return;
						printView.FirstVisibleDisplayLineIndex = firstVisibleDisplayLine;
						break;
				}
			}
			
			// Print the page
			e.HasMorePages = printView.PrintNextPage(e.Graphics);
			// Widens the clip to the whole page so the title and page number can be drawn outside
			// the margin bounds.
			e.Graphics.SetClip(e.PageBounds);
			switch (printDocument.PrinterSettings.PrintRange) {
				case PrintRange.AllPages:
					break;
				case PrintRange.Selection:
					// Stop once the first line of the next page lies past the line holding the
					// last selected character. EndOffset - 1 is clamped to 0 so an empty range
					// still looks up a valid offset.
					if (printView.FirstVisibleDisplayLineIndex > printView.DisplayLines.IndexOf(Math.Max(0, printSelectionTextRange.EndOffset - 1)))
						e.HasMorePages = false;
					break;
				case PrintRange.SomePages:
					// printPageNumber is incremented only after this check, so this tests whether
					// the page after this one would be beyond ToPage. With FromPage 2 and ToPage
					// 3, page 1 of the job continues and page 2 stops.
					if (printDocument.PrinterSettings.FromPage + printPageNumber > printDocument.PrinterSettings.ToPage)
						e.HasMorePages = false;
					break;
			}
			
			// Draw the document title on the page
			Font normalFont = new Font("Courier New", 10f);
			StringFormat sf = DrawingHelper.GetStringFormat(StringAlignment.Center, StringAlignment.Near, StringTrimming.None, false, false);
			if (documentTitle != null) {
				// The title sits just above the top margin, one font height tall with a 5-unit
				// gap. It is not drawn when the title is null.
				Rectangle docTitleBounds = new Rectangle(e.MarginBounds.Left, e.MarginBounds.Top - normalFont.Height - 5, e.MarginBounds.Width, normalFont.Height);
				e.Graphics.DrawString(documentTitle, normalFont, SystemBrushes.WindowText, docTitleBounds, sf);
			}
			
			// Calculate total page count
			int totalPageCount;
			if (printDocument.PrinterSettings.PrintRange == PrintRange.SomePages)
				totalPageCount = printDocument.PrinterSettings.ToPage - printDocument.PrinterSettings.FromPage + 1;
			else {
				int totalDisplayLineCount = printView.DisplayLines.Count;
				if (printDocument.PrinterSettings.PrintRange == PrintRange.Selection)
					totalDisplayLineCount = printView.DisplayLines.IndexOf(Math.Max(0, printSelectionTextRange.EndOffset - 1)) - printView.DisplayLines.IndexOf(printSelectionTextRange.StartOffset) + 1;
				// Rounded up, so a partial last page is counted: 100 lines at 50 per page gives 2,
				// 101 gives 3. A zero lines-per-page count is treated as 1 to avoid dividing by zero.
				totalPageCount = (totalDisplayLineCount + ((printView.VisibleDisplayLineCount == 0) ? 1 : printView.VisibleDisplayLineCount) - 1) / ((printView.VisibleDisplayLineCount == 0) ? 1 : printView.VisibleDisplayLineCount);
			}

			// Draw the page number on the page
			Rectangle pageNumberBounds = new Rectangle(e.MarginBounds.Left, e.MarginBounds.Bottom + 4, e.MarginBounds.Width, normalFont.Height);
			// The post-increment shows the current page number and advances it for the next page.
			// {0} is the page number and {1} the estimated total.
			e.Graphics.DrawString(String.Format(pageTextFormat, printPageNumber++, totalPageCount), normalFont, SystemBrushes.WindowText, pageNumberBounds, sf);

			sf.Dispose();
			normalFont.Dispose();
		}
		
		/// <summary>
		/// Releases the unmanaged resources used by the <see cref="DisposableObject"/> and optionally releases the managed resources.
		/// </summary>
		/// <param name="disposing"><see langword="true"/> to release both managed and unmanaged resources; <see langword="false"/> to release only unmanaged resources.</param>
		protected override void Dispose(bool disposing) {
			if (disposing) {
				// Only the reference to the editor is released here. The print view is disposed in
				// EndPrint.
				syntaxEditor = null;
			}

			// Invoke the base class implementation
			base.Dispose(disposing);
		}
		
		/// <summary>
		/// Gets or sets the document title that appears at the top of every page.
		/// </summary>
		/// <value>The document title that appears at the top of every page.</value>
        [Category("Appearance"), Description("Designates the document title that should appear at the top of every page."), DefaultValue("Printed by Quanenia Software SyntaxEditor")]
        public string DocumentTitle {
			get { return documentTitle; }
			set { documentTitle = value; }
		}
		
		/// <summary>
		/// Returns a value indicating whether this instance is equal to a specified object.
		/// </summary>
		/// <param name="obj">An <b>Object</b> to compare to this instance.</param>
		/// <returns><see langword="true"/> if <i>obj</i> is an instance of <see cref="PrintSettings"/> and equals the value of this instance; otherwise, <see langword="false"/>.</returns>
		public override bool Equals(object obj) {
			// Only the title and page text format are compared. The visibility flags, word wrap
			// and outlining settings do not affect equality.
			if ((obj == null) || (!(obj is PrintSettings)))
				return false;
			PrintSettings left = this;
			PrintSettings right = (PrintSettings)obj;
			return ((left.DocumentTitle == right.DocumentTitle) &&
					(left.PageTextFormat == right.PageTextFormat));
		}

		/// <summary>
		/// Gets or sets whether to expand collapsed outlining nodes for printing.
		/// </summary>
		/// <value>
		/// <see langword="true"/> if collapsed outlining nodes are expanded upon printing; otherwise, <see langword="false"/>. The default value is <see langword="true"/>.
		/// </value>
		[Category("Appearance"), Description("Whether to expand collapsed outlining nodes for printing."), DefaultValue(true)]
		public bool ExpandOutliningNodes {
			get { return this.expandOutliningNodes; }
			set { this.expandOutliningNodes = value; }
		}
		
		/// <summary>
		/// Returns the hash code for this instance.
		/// </summary>
		/// <returns>A 32-bit signed integer that is the hash code for this instance.</returns>
		public override int GetHashCode() {
			// Uses the base hash, not the fields compared in Equals.
			return base.GetHashCode();
		}

		/// <summary>
		/// Gets or sets whether to show the line number margin on a page.
		/// </summary>
		/// <value>
		/// <see langword="true"/> if the line number margin is shown; otherwise, <see langword="false"/>. The default value is <see langword="false"/>.
		/// </value>
		[Category("Appearance"), Description("Whether to show the line number margin on a page."), DefaultValue(false)]
		public bool LineNumberMarginVisible {
			get { return this.lineNumberMarginVisible; }
			set { this.lineNumberMarginVisible = value; }
		}

		/// <summary>
		/// Gets or sets whether to show the outlining indicators on a page.
		/// </summary>
		/// <value>
		/// <see langword="true"/> if outlining indicators are shown; otherwise, <see langword="false"/>. The default value is <see langword="false"/>.
		/// </value>
		[Category("Appearance"), Description("Whether to show the outlining indicators on a page."), DefaultValue(false)]
		public bool OutliningIndicatorsVisible {
			get { return this.outliningIndicatorsVisible; }
			set { this.outliningIndicatorsVisible = value; }
		}
		
		/// <summary>
		/// Gets or sets the format to use when displaying the page number on a page.
		/// </summary>
		/// <value>The format to use when displaying the page number on a page.</value>
        [Category("Appearance"), Description("Designates the format to use when displaying the page number on a page."), DefaultValue("Page {0} of {1}")]
        public string PageTextFormat {
			get { return pageTextFormat; }
			set { pageTextFormat = value; }
		}
		
		/// <summary>
		/// Gets the instance of <see cref="PrintDocument"/> being used to control printing.
		/// </summary>
		/// <value>The instance of <see cref="PrintDocument"/> being used to control printing.</value>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public PrintDocument PrintDocument {
			get { return printDocument; }
		}
		
		/// <summary>
		/// Gets or sets whether to show the selection margin marks on a page.
		/// </summary>
		/// <value>
		/// <see langword="true"/> if the selection margin marks are shown; otherwise, <see langword="false"/>. The default value is <see langword="false"/>.
		/// </value>
		[Category("Appearance"), Description("Whether to show the selection margin marks on a page."), DefaultValue(false)]
		public bool SelectionMarginMarksVisible {
			get { return this.selectionMarginMarksVisible; }
			set { this.selectionMarginMarksVisible = value; }
		}
		
		/// <summary>
		/// Gets the number of pages that will be printed.
		/// </summary>
		/// <value>The number of pages that will be printed.</value>
		public int TotalPageCount {
			get {
				
				// Create the print view
				EditorView printView = new EditorView(syntaxEditor, EditorViewLocation.Default, true, new TextRange(0, Int32.MaxValue));
				printView.SetDisplayLines(new DisplayLineCollection(this.syntaxEditor, true));
				
				// Setup page dimensions
				System.Drawing.Printing.PageSettings pageSettings = printDocument.DefaultPageSettings;
				// Mirrors the margin bounds that PrintPage later receives, built from the default
				// page settings because no printer Graphics exists yet. The view is arranged
				// without the Measure call that printing makes.
				Rectangle pageRectangle = new Rectangle(pageSettings.Bounds.Left + pageSettings.Margins.Left,
					pageSettings.Bounds.Top + pageSettings.Margins.Top,
					pageSettings.Bounds.Width - pageSettings.Margins.Left - pageSettings.Margins.Right,
					pageSettings.Bounds.Height - pageSettings.Margins.Top - pageSettings.Margins.Bottom);
				printView.Arrange(pageRectangle);
				printView.DisplayLines.SetAvailableWidth((wordWrap == WordWrapType.None) ? Int32.MaxValue : printView.TextAreaBounds.Width);
				printView.DisplayLines.Invalidate();

				// Same rounding as during printing: rounded up to whole pages, with a zero
				// lines-per-page count treated as 1.
				int pageCount = (printView.DisplayLines.Count + ((printView.VisibleDisplayLineCount == 0) ? 1 : printView.VisibleDisplayLineCount) - 1) / ((printView.VisibleDisplayLineCount == 0) ? 1 : printView.VisibleDisplayLineCount);
				printView.Dispose();
				return pageCount;
			}
		}

		/// <summary>
		/// Gets or sets whether to show an end-of-line character in place of line feeds on a page.
		/// </summary>
		/// <value>
		/// <see langword="true"/> if an end-of-line character is displayed when encountering linefeeds; otherwise, <see langword="false"/>. The default value is <see langword="false"/>.
		/// </value>
		[Category("Appearance"), Description("Whether to show an end-of-line character in place of line feeds on a page."), DefaultValue(false)]
		public bool WhitespaceLineEndsVisible {
			get { return this.whitespaceLineEndsVisible; }
			set { this.whitespaceLineEndsVisible = value; }
		}

		/// <summary>
		/// Gets or sets whether to display a space glyph on a page in place of spaces.
		/// </summary>
		/// <value>
		/// <see langword="true"/> if a space glyph is displayed in place of spaces; otherwise, <see langword="false"/>. The default value is <see langword="false"/>.
		/// </value>
		[Category("Appearance"), Description("Whether to display a space glyph in place of spaces on a page."), DefaultValue(false)]
		public bool WhitespaceSpacesVisible {
			get { return this.whitespaceSpacesVisible; }
			set { this.whitespaceSpacesVisible = value; }
		}

		/// <summary>
		/// Gets or sets whether to display a tab glyph on a page in place of tabs.
		/// </summary>
		/// <value>
		/// <see langword="true"/> if a tab glyph is displayed in place of tabs; otherwise, <see langword="false"/>. The default value is <see langword="false"/>.
		/// </value>
		[Category("Appearance"), Description("Whether to display a tab glyph in place of tabs on a page."), DefaultValue(false)]
		public bool WhitespaceTabsVisible {
			get { return this.whitespaceTabsVisible; }
			set { this.whitespaceTabsVisible = value; }
		}
		
		/// <summary>
		/// Gets or sets the type of word wrapping to perform.
		/// </summary>
		/// <value>The type of word wrapping to perform.</value>
        [Category("Appearance"), Description("The type of word wrapping to perform."), DefaultValue(WordWrapType.Word)]
        public WordWrapType WordWrap {
			get { return wordWrap; }
			set { wordWrap = value; }
		}

		/// <summary>
		/// Gets or sets whether to draw a word wrap glyph along the right side of lines with soft line breaks.
		/// </summary>
		/// <value>
		/// <see langword="true"/> if word wrap glyphs are drawn; otherwise, <see langword="false"/>. The default value is <see langword="true"/>.
		/// </value>
		[Category("Appearance"), Description("Whether to draw a word wrap glyph along the right side of lines with soft line breaks."), DefaultValue(true)]
		public bool WordWrapGlyphVisible {
			get { return this.wordWrapGlyphVisible; }
			set { this.wordWrapGlyphVisible = value; }
		}

	}
	
}
