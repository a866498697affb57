using System;

namespace QuaneniaSoftware.SyntaxEditor.Addons.Dynamic {

	/// <summary>
	/// Represents the class that holds lexical pattern information.
	/// </summary>
	public class LexicalPattern : QuaneniaSoftware.ComponentModel.LogicalTreeNodeBase {
		
		private String pattern;

		private Object tag;

		/// <summary>
		/// Filled in when the pattern is compiled; the Pattern setter clears RegexCode only when no
		/// group is set, and leaves StartsWith alone.
		/// </summary>
		internal RegexCode RegexCode;
		internal CharClass StartsWith;

		/// <summary>
		/// Initializes a new instance of the <see cref="LexicalPattern"/> class.
		/// </summary>
		/// <param name="pattern">A <see cref="String"/> value containing the pattern to identify the block in internal stored format.</param>
		public LexicalPattern(String pattern) {
			this.pattern = pattern;
		}

		/// <summary>
		/// Gets the <see cref="LexicalPatternGroup"/> in which this pattern is stored.
		/// </summary>
		/// <value>The <see cref="LexicalPatternGroup"/> in which this pattern is stored.</value>
		public LexicalPatternGroup LexicalPatternGroup {
			// Null while the pattern belongs to no group.
			get { return this.Parent as LexicalPatternGroup; }
		}

		/// <summary>
		/// Gets or sets the pattern in logical regular expression style.
		/// </summary>
		/// <remarks>This property can be used to obtain the original pattern entered by the user prior to the regular expression parsing phase.</remarks>
		/// <value>The pattern in logical regular expression style.</value>
		public String Pattern {
			get { return pattern; }
			set {
				// Setting the same text returns early, so the compiled code stays valid.
				if (this.pattern == value) return;
				this.pattern = value;

				// Inside a group, invalidation is left to the group; a standalone pattern simply
				// drops its compiled code.
				if (this.LexicalPatternGroup != null) this.LexicalPatternGroup.InvalidateRegexs(this);
				else this.RegexCode = null;
			}
		}

		/// <summary>
		/// Gets or sets a <see cref="Object"/> that is associated with this pattern.
		/// </summary>
		/// <value>A <see cref="Object"/> that is associated with this pattern.</value>
		/// <remarks>You can use this property to associate your own <see cref="Object"/> with an <see cref="LexicalPattern"/>.</remarks>
		public Object Tag {
			get { return this.tag; }
			set { this.tag = value; }
		}

	}

}
