using System;

namespace QuaneniaSoftware.SyntaxEditor.Addons.Dynamic {

	/// <summary>
	/// Represents the class that holds lexical macro information.
	/// </summary>
	public class LexicalMacro : QuaneniaSoftware.ComponentModel.LogicalTreeNodeBase, QuaneniaSoftware.ComponentModel.IKeyedLogicalTreeNode {

		private String key;
		/// <summary>
		/// Built on first use and then reused; Pattern cannot change after construction, so the
		/// cache never needs clearing.
		/// </summary>
		private RegexNode regexNode;
		private String pattern;

		private Object tag;

		/// <summary>
		/// Initializes a new instance of the <see cref="LexicalMacro"/> class.
		/// </summary>
		/// <param name="key">A <see cref="String"/> value containing the unique key that identifies the macro that can be used within patterns.</param>
		/// <param name="pattern">A <see cref="String"/> value containing the pattern that should be substituted into patterns when the macro is referenced.</param>
		public LexicalMacro(String key, String pattern) {
			this.key     = key;
			this.pattern = pattern;
		}

		/// <summary>
		/// Returns a <see cref="RegexNode"/> to use for parsing containing the expanded macro values.
		/// </summary>
		/// <param name="macroMap">The <see cref="IRegexMacroMap"/> containing all macros.</param>
		/// <returns>A <see cref="RegexNode"/> to use for parsing containing the expanded macro values.</returns>
		internal RegexNode GetRegexNode(IRegexMacroMap macroMap) {
			// Nothing is cached when parsing throws, so each later call parses the pattern again
			// and fails again.
			if (this.regexNode == null) {
				try {
					// The macro map lets this macro refer to other macros by key; macros always
					// parse case sensitive.
					this.regexNode = new RegexParser().ParsePatternAndExpandMacros(this.Pattern, false, false, macroMap, CaseSensitivity.Sensitive);
				}
				catch (InvalidRegexPatternException e) {
					// The key and pattern are added to the message so an error in a nested macro
					// names the macro it came from.
					throw new InvalidRegexPatternException(e.Message + Environment.NewLine + String.Format("The error occurred in lexical macro '{0}' in pattern '{1}'.", this.Key, this.Pattern));
				}
			}
			
			return this.regexNode;
		}
		
		/// <summary>
		/// Gets the unique key for this object.
		/// </summary>
		/// <value>A <see cref="String"/> containing the unique key for this object.</value>
		public String Key {
			get { return this.key; }
		}

		/// <summary>
		/// Gets the logical pattern containing lexical macros represented by this object.
		/// </summary>
		/// <value>The logical pattern containing lexical macros represented by this object.</value>
		public String Pattern {
			get { return this.pattern; }
		}

		/// <summary>
		/// Gets or sets an <see cref="Object"/> that is associated with this object.
		/// </summary>
		/// <value>An <see cref="Object"/> that is associated with this object.</value>
		public Object Tag {
			get { return this.tag; }
			set { this.tag = value; }
		}

		/// <summary>
		/// Returns a <see cref="String"/> containing the text representation of this instance.
		/// </summary>
		/// <returns>A <see cref="String"/> to display in the UI.</returns>
		public override String ToString () {
			// Only the key is shown; the pattern can be long.
			return "LexicalMacro{" + "Key='" + this.key + "'" + "}";
		}

	}

}
