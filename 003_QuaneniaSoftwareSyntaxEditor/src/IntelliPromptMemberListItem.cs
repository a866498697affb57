using QuaneniaSoftware.Drawing;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents a single item in an <see cref="IntelliPromptMemberListBox"/> control.
	/// </summary>
	[System.Serializable()]
	public class IntelliPromptMemberListItem {
		#region Private Fields

		/// <summary>
		/// Null means matching and insertion use Text instead, as the list box falls back to it.
		/// </summary>
		private string	autoCompletePostText;
		private string	autoCompletePreText;
		private string	description;
		/// <summary>
		/// -1 means no icon is drawn, even when the list has an ImageList.
		/// </summary>
		private int		imageIndex = -1;
		private object	tag;
		private string	text;
		private bool	visible = true;

		#endregion

		/// <summary>
		/// Initializes a new instance of the <see cref="IntelliPromptMemberListItem"/> class.
		/// </summary>
		/// <overload>Initializes a new instance of the <see cref="IntelliPromptMemberListItem"/> class.</overload>
		/// <param name="text">A <see cref="string"/> that specifies the item text.</param>
		/// <param name="imageIndex">A zero-based index into the associated <see cref="System.Windows.Forms.ImageList"/> for the item.</param>
		public IntelliPromptMemberListItem(string text, int imageIndex) : this(text, imageIndex, null, text, null, null) {}

		/// <summary>
		/// Initializes a new instance of the <see cref="IntelliPromptMemberListItem"/> class.
		/// </summary>
		/// <param name="text">A <see cref="string"/> that specifies the item text.</param>
		/// <param name="imageIndex">A zero-based index into the associated <see cref="System.Windows.Forms.ImageList"/> for the item.</param>
		/// <param name="tag">An <see cref="System.Object"/> that specifies the data associated with the item.</param>
		public IntelliPromptMemberListItem(string text, int imageIndex, object tag) : this(text, imageIndex, null, text, null, tag) {}

		/// <summary>
		/// Initializes a new instance of the <see cref="IntelliPromptMemberListItem"/> class.
		/// </summary>
		/// <param name="text">A <see cref="string"/> that specifies the item text.</param>
		/// <param name="imageIndex">A zero-based index into the associated <see cref="System.Windows.Forms.ImageList"/> for the item.</param>
		/// <param name="description">A <see cref="string"/> that specifies the verbose item description.</param>
		public IntelliPromptMemberListItem(string text, int imageIndex, string description) : this(text, imageIndex, description, text, null, null) {}

		/// <summary>
		/// Initializes a new instance of the <see cref="IntelliPromptMemberListItem"/> class.
		/// </summary>
		/// <param name="text">A <see cref="string"/> that specifies the item text.</param>
		/// <param name="imageIndex">A zero-based index into the associated <see cref="System.Windows.Forms.ImageList"/> for the item.</param>
		/// <param name="description">A <see cref="string"/> that specifies the verbose item description.</param>
		/// <param name="autoCompletePreText">A <see cref="string"/> that specifies the text that is inserted into the document before the caret when auto-complete is executed.</param>
		/// <param name="autoCompletePostText">A <see cref="string"/> that specifies the text that is inserted into the document after the caret when auto-complete is executed.</param>
		public IntelliPromptMemberListItem(string text, int imageIndex, string description, string autoCompletePreText, string autoCompletePostText) : this(text, imageIndex, description, autoCompletePreText, autoCompletePostText, null) {}

		/// <summary>
		/// Initializes a new instance of the <see cref="IntelliPromptMemberListItem"/> class.
		/// </summary>
		/// <param name="text">A <see cref="string"/> that specifies the item text.</param>
		/// <param name="imageIndex">A zero-based index into the associated <see cref="System.Windows.Forms.ImageList"/> for the item.</param>
		/// <param name="description">A <see cref="string"/> that specifies the verbose item description.</param>
		/// <param name="autoCompletePreText">A <see cref="string"/> that specifies the text that is inserted into the document before the caret when auto-complete is executed.</param>
		/// <param name="autoCompletePostText">A <see cref="string"/> that specifies the text that is inserted into the document after the caret when auto-complete is executed.</param>
		/// <param name="tag">An <see cref="System.Object"/> that specifies the data associated with the item.</param>
		public IntelliPromptMemberListItem(string text, int imageIndex, string description, string autoCompletePreText, string autoCompletePostText, object tag) {
			this.text					= text;
			this.imageIndex				= imageIndex;
			this.description			= description;
			this.autoCompletePostText	= autoCompletePostText;
			this.autoCompletePreText	= autoCompletePreText;
			this.tag					= tag;
		}

		/// <summary>
		/// Gets or sets whether the item is visible in the list or has been filtered out.
		/// </summary>
		[Category("Appearance"), DefaultValue(true), Description("Whether the item is visible in the list or has been filtered out.")]
		internal bool Visible {
			get { return this.visible; }
			set { this.visible = value; }
		}

		/// <summary>
		/// Gets or sets the text that is inserted into the document before the caret when auto-complete is executed.
		/// </summary>
		[Category("Behavior"), DefaultValue(null), Description("The text that is inserted into the document before the caret when auto-complete is executed.")]
		public string AutoCompletePreText {
			get { return this.autoCompletePreText; }
			set { this.autoCompletePreText = value; }
		}

		/// <summary>
		/// Gets or sets the text that is inserted into the document after the caret when auto-complete is executed.
		/// </summary>
		[Category("Behavior"), DefaultValue(null), Description("The text that is inserted into the document after the caret when auto-complete is executed.")]
		public string AutoCompletePostText {
			get { return this.autoCompletePostText; }
			set { this.autoCompletePostText = value; }
		}

		/// <summary>
		/// Gets or sets the verbose description of the item.
		/// </summary>
		[Category("Behavior"), DefaultValue(null), Description("A verbose description of the item.")]
		public string Description {
			get { return this.description; }
			set { this.description = value; }
		}

		/// <summary>
		/// Gets the desired width of the item.
		/// </summary>
		/// <param name="g">A <see cref="Graphics"/> object.</param>
		/// <param name="listBox">An <see cref="IntelliPromptMemberListBox"/>.</param>
		/// <returns>The desired width in pixels.</returns>
		protected internal virtual int GetDesiredWidth(Graphics g, IntelliPromptMemberListBox listBox) {
			// Measures only the text. The owning list box adds the icon margin and padding.
			return (int)g.MeasureString(this.text, listBox.Font).Width;
		}

		/// <summary>
		/// Gets or sets the index of an image within the ImageList to be displayed in the member list.
		/// </summary>
		[Category("Appearance"), DefaultValue(-1), Description("The index of an image within the ImageList to be displayed in the member list.")]
		public int ImageIndex {
			get { return this.imageIndex; }
			set { this.imageIndex = value; }
		}

		/// <summary>
		/// Renders a list item within the member list.
		/// </summary>
		/// <param name="e">A <see cref="DrawItemEventArgs"/> that contains the event data.</param>
		/// <param name="listBox">The <see cref="IntelliPromptMemberListBox"/> control associated with the member list.</param>
		protected internal virtual void OnRender(DrawItemEventArgs e, IntelliPromptMemberListBox listBox) {
			// The icon is drawn only when both an ImageList and an index are set. An out-of-range
			// index is not checked here.
			if ((listBox.ImageList != null) && (this.imageIndex != -1)) {
				listBox.ImageList.Draw(e.Graphics, e.Bounds.Left + 1, e.Bounds.Top, this.imageIndex);
			}
			StringFormat format = DrawingHelper.GetStringFormat(StringAlignment.Near, StringAlignment.Center, StringTrimming.None, false, false);
			// Highlight text colour is used only for a real selection. A virtual selection has no
			// highlight bar, so it keeps the normal text colour.
			if (((e.State & DrawItemState.Selected) == DrawItemState.Selected) && (!listBox.IsSelectionVirtual)) {
				// The text starts 5 pixels past the square icon column (row height wide), or 1
				// pixel in when there is no ImageList, matching the list box's highlight geometry.
				DrawingHelper.DrawString(e.Graphics, this.text, listBox.Font, SystemColors.HighlightText, new Rectangle(e.Bounds.Left + (listBox.ImageList != null ? e.Bounds.Height + 5 : 1), e.Bounds.Top, e.Bounds.Width, e.Bounds.Height), format);

			}
			else {
				DrawingHelper.DrawString(e.Graphics, this.text, listBox.Font, SystemColors.WindowText, new Rectangle(e.Bounds.Left + (listBox.ImageList != null ? e.Bounds.Height + 5 : 1), e.Bounds.Top, e.Bounds.Width, e.Bounds.Height), format);
			}
			// The StringFormat is created per paint and must be disposed to release its GDI+
			// handle.
			format.Dispose();
		}

		/// <summary>
		/// Gets or sets the object that contains data about the item.
		/// </summary>
		[Category("Data"), DefaultValue(null), Description("The object that contains data about the item."), TypeConverter(typeof(StringConverter))]
		public object Tag {
			get { return this.tag; }
			set { this.tag = value; }
		}

		/// <summary>
		/// Gets or sets the text displayed in the member list.
		/// </summary>
		[Category("Appearance"), DefaultValue(null), Description("The text displayed in the member list.")]
		public string Text {
			get { return this.text; }
			set { this.text = value; }
		}

		/// <summary>
		/// Returns a <see cref="string"/> containing the text that represents the current <see cref="IntelliPromptMemberListItem"/>.
		/// </summary>
		/// <returns>A <see cref="string"/> representing the current <see cref="IntelliPromptMemberListItem"/>.</returns>
		public override string ToString() {
			// ListBox shows this string and FindString searches it, so it must stay the display
			// text.
			return this.text;
		}
	}
}
