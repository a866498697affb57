using System;
using System.Drawing;
using System.Windows.Forms;
using QuaneniaSoftware.Drawing;
using Range = QuaneniaSoftware.Drawing.Range;

namespace QuaneniaSoftware.SyntaxEditor
{
	/// <summary>
	/// Provides data for the event fired when a user margin is being painted.
	/// </summary>
	public class UserMarginPaintEventArgs : PaintEventArgs
	{
		private Rectangle displayLineBounds;	// The boundaries of the display line
		private int displayLineIndex;			// The index of the display line
		private Range documentLineDisplayLineIndexRange;	// The range of indices for the display lines within the document line
		private int documentLineIndex;			// The index of the document line
		private Font font;						// The font that text will be drawn with
		/// <summary>
		/// Empty until a handler sets a color.
		/// </summary>
		private Color foreColor = Color.Empty;	// The foreground color that text will be drawn with
		/// <summary>
		/// The handler may set a font, color and text here to change what is drawn in the margin.
		/// </summary>
		private string text;					// The text that will be drawn
		private EditorView view;				// The view

		/// <summary>
		/// Initializes a new instance of the <see cref="UserMarginPaintEventArgs"/> class.
		/// </summary>
		/// <param name="g">The graphics surface to draw into.</param>
		/// <param name="clipRect">The clipping rectangle.</param>
		/// <param name="view">The view.</param>
		/// <param name="documentLineIndex">The document line index.</param>
		/// <param name="documentLineDisplayLineIndexRange">The document line display line index range.</param>
		/// <param name="displayLineIndex">The display line index.</param>
		/// <param name="displayLineBounds">The display line boundaries.</param>
		internal UserMarginPaintEventArgs(Graphics g, Rectangle clipRect, 
			EditorView view, int documentLineIndex, Range documentLineDisplayLineIndexRange, 
			int displayLineIndex, Rectangle displayLineBounds) : base(g, clipRect)
		{
			this.view = view;
			this.documentLineIndex = documentLineIndex;
			this.documentLineDisplayLineIndexRange = documentLineDisplayLineIndexRange;
			this.displayLineIndex = displayLineIndex;
			this.displayLineBounds = displayLineBounds;
		} // UserMarginPaintEventArgs

		/// <summary>
		/// Gets the display line boundaries.
		/// </summary>
		/// <value>A <see cref="Rectangle"/>.</value>
		public Rectangle DisplayLineBounds
		{
			get
			{
				return displayLineBounds;
			}
		} // DisplayLineBounds

		/// <summary>
		/// Gets the display line index.
		/// </summary>
		/// <value>An <see cref="Int32"/>.</value>
		        public int DisplayLineIndex
        {
            get
            {
                return displayLineIndex;
            }
        } // DisplayLineIndex
        
		/// <summary>
		/// Gets the document line display line index range.
		/// </summary>
		/// <value>A <see cref="Range"/>.</value>
		public Range DocumentLineDisplayLineIndexRange
		{
			get
			{
				return documentLineDisplayLineIndexRange;
			}
		} // DocumentLineDisplayLineIndexRange
		
		/// <summary>
		/// Gets the document line index.
		/// </summary>
		/// <value>An <see cref="Int32"/>.</value>
		        public int DocumentLineIndex
        {
            get
            {
                return documentLineIndex;
            }
        } // DocumentLineIndex
        
		/// <summary>
		/// Gets whether the display line is the first display line for the document line.
		/// </summary>
		/// <value>A <see cref="Boolean"/>.</value>
		public bool IsFirstDisplayLineForDocumentLine
		{
			get
			{
				// A document line that fits on one display line has the same Min and Max, so the
				// first and last checks are both true.
				return (displayLineIndex == documentLineDisplayLineIndexRange.Min);
			}
		} // IsFirstDisplayLineForDocumentLine
		
		/// <summary>
		/// Gets whether the display line is the last display line for the document line.
		/// </summary>
		/// <value>A <see cref="Boolean"/>.</value>
		public bool IsLastDisplayLineForDocumentLine
		{
			get
			{
				return (displayLineIndex == documentLineDisplayLineIndexRange.Max);
			}
		} // IsLastDisplayLineForDocumentLine
		
		/// <summary>
		/// Gets or sets the font that text will be drawn with.
		/// </summary>
		/// <value>A <see cref="Font"/> instance.</value>
		public Font Font 
		{
            get
            {
                return font;
            }
            set
            {
                font = value;
            }
		} // Font
		
		/// <summary>
		/// Gets or sets the foreground color that text will be drawn with.
		/// </summary>
		/// <value>A <see cref="Color"/>.</value>
		public Color ForeColor 
		{
            get
            {
                return foreColor;
            }
            set
            {
                foreColor = value;
            }
		} // ForeColor
		
		/// <summary>
		/// Gets or sets the text that is being drawn.
		/// </summary>
		/// <value>A <see cref="String"/>.</value>
		public string Text 
		{
            get
            {
                return text;
            }
            set
            {
                text = value;
            }
		} // Text
		
		/// <summary>
		/// Gets the view.
		/// </summary>
		/// <value>An instance of the <see cref="EditorView"/> class.</value>
		public EditorView View
		{
			get
			{
				return view;
			}
		} // View
				
	} // UserMarginPaintEventArgs
}
