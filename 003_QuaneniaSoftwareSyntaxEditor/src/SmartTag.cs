using System.Drawing;
using QuaneniaSoftware.Drawing;


namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents a smart tag.
	/// </summary>
	public class SmartTag {
		
		// Private member variables
		private Image image = null;
		/// <summary>
		/// Key is set only by the constructor and has no setter.
		/// </summary>
		private string key = null;
		private object tag = null;
		private string toolTipText = null;


		/// <summary>
		/// Initializes a new <see cref="SmartTag"/> class.
		/// </summary>
		/// <param name="key">A <see cref="string"/> value that specifies the smart tag key.</param>
		/// <param name="image">An <see cref="Image"/> that represents the smart tag.</param>
		/// <param name="toolTipText">A <see cref="string"/> that represents the tool tip text.</param>
		public SmartTag(string key, Image image, string toolTipText) {
			// No argument is checked; null image and null tool tip text are allowed and handled by
			// the popup.
			this.key = key;
			this.image = image;
			this.toolTipText = toolTipText;
		}


		/// <summary>
		/// Gets/sets the image.
		/// </summary>
		/// <value>An <see cref="Image"/> that represents the smart tag image.</value>
		public Image Image {
			get { return this.image; }
			set { this.image = value; }
		}

		/// <summary>
		/// Gets the key value.
		/// </summary>
		/// <value>A <see cref="string"/> instance that indicates the key value.</value>
		public string Key {
			get { return this.key; }
		}

		/// <summary>
		/// Gets/sets the object that contains data about the smart tag.  
		/// </summary>
		public object Tag {
			get { return this.tag; }
			set { this.tag = value; }
		}

		/// <summary>
		/// Gets/sets the tool tip text.
		/// </summary>
		/// <value>A <see cref="string"/> that represents the tool tip text.</value>
		public string ToolTipText {
			get { return this.toolTipText; }
			set { this.toolTipText = value; }
		}

	}

}
