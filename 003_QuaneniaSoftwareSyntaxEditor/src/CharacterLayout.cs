using System;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Used to define the layout of an individaul character.
	/// </summary>
	internal struct CharacterLayout {
		private int characterCount;
		private int left;
		private int offset;
		/// <summary>
		/// Width is a short, so a single layout spans at most 32767 pixels.
		/// </summary>
		private short width;

		/// <summary>
		/// Initializes a new instance of the <see cref="CharacterLayout"/> structure.
		/// </summary>
		/// <param name="offset">The document offset of the character.</param>
		/// <param name="left">The pixel-based left position of the character in the view.</param>
		/// <param name="width">The pixel-based width of the character in the view.</param>
		internal CharacterLayout(int offset, int left, short width) : this(offset, left, width, 1) {}

		/// <summary>
		/// Initializes a new instance of the <see cref="CharacterLayout"/> structure.
		/// </summary>
		/// <param name="offset">The document offset of the character.</param>
		/// <param name="left">The pixel-based left position of the character in the view.</param>
		/// <param name="width">The pixel-based width of the character in the view.</param>
		/// <param name="characterCount">The number of characters represented by this instance.</param>
		internal CharacterLayout(int offset, int left, short width, int characterCount) {
			this.offset = offset;
			this.left = left;
			this.width = width;
			this.characterCount = characterCount;
		}

		/// <summary>
		/// Returns the number of characters represented by this instance.
		/// </summary>
		internal int CharacterCount {
			get {
				return this.characterCount;
			}
		}
		
		/// <summary>
		/// Gets the pixel-based left position of the character in the view.
		/// </summary>
		internal int Left {
			get {
				return this.left;
			}
		}

		internal bool IsOutliningContraction {
			get {
				// Any layout standing for more than one character is taken as a collapsed
				// outlining section.
				return (this.characterCount > 1);
			}
		}
		
		/// <summary>
		/// Gets the document offset of the character.
		/// </summary>
		internal int Offset {
			get {
				return this.offset;
			}
		}

		/// <summary>
		/// Returns the pixel-based left position for the character to the right of this character.
		/// </summary>
		internal int Right {
			get {
				// Right is the next character's left edge: left 40 and width 8 give 48.
				return this.left + this.width;
			}
		}

		/// <summary>
		/// Gets or sets the pixel-based width of the character in the view.
		/// </summary>
		internal short Width {
			get {
				return this.width;
			}
			set {
				this.width = value;
			}
		}

		/// <summary>Converts the layout to a String.</summary>
		/// <returns>A String containing the offset and left position.</returns>
		public override string ToString() {
			return "{Offset=" + this.offset.ToString() + ",Left=" + this.left.ToString() + "}";
		}
	}
}
