using System;
using System.Collections.Specialized;
using System.Windows.Forms;


namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents a keypress based <see cref="Trigger"/>.
	/// </summary>
	public class KeyPressTrigger : Trigger {

		private char character;
		private LexicalStateCollection validLexicalStates;

		// Xml load info
		private KeyPressTriggerXmlLoadInfo xmlLoadInfo;

		/// <summary>
		/// Initializes a new instance of the <see cref="KeyPressTrigger"/> class.
		/// </summary>
		/// <param name="key">The key to this new instance.</param>
		/// <param name="allowInReadOnlyMode">A value indicating whether it should be run when the document is read-only.</param>
		/// <param name="character">The character.</param>
		public KeyPressTrigger(string key, bool allowInReadOnlyMode, char character) : base(key, allowInReadOnlyMode) {
			this.character = character;
			// Starts empty; which states are valid is filled later, from Xml or by code.
			this.validLexicalStates = new LexicalStateCollection(this);
		}

		/// <summary>
		/// Returns or sets info for use only during the Xml loading process.
		/// </summary>
		internal KeyPressTriggerXmlLoadInfo XmlLoadInfo {
			get { return this.xmlLoadInfo; }
			set { this.xmlLoadInfo = value; }
		}

		/// <summary>
		/// Gets the character for the trigger.
		/// </summary>
		/// <value>A <see cref="char"/>.</value>
		public char Character {
			get { return this.character; }
		}
		
		/// <summary>
		/// Returns a <see cref="String"/> that represents the current <see cref="KeyPressTrigger"/>.
		/// </summary>
		/// <returns>
		/// A <see cref="String"/> that represents the current <see cref="KeyPressTrigger"/>.
		/// </returns>
		public override string ToString() {
			return "KeyPressTrigger{" + String.Format("Key='{0}', Character='{1}'", this.Key, this.character) + "}";
		}

		/// <summary>
		/// Gets the collection of <see cref="LexicalState"/> objects that represent <see cref="SyntaxLanguage"/> lexical states in which this <see cref="Trigger"/> instance is valid.
		/// </summary>
		public LexicalStateCollection ValidLexicalStates {
			get { return this.validLexicalStates; }
		}
	}

	/// <summary>
	/// Represents additional load info used when constructing Xml.
	/// </summary>
	internal class KeyPressTriggerXmlLoadInfo {
		internal StringCollection ValidLexicalStateKeys = new StringCollection();
	}

}
