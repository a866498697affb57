using System;
using System.Collections.Specialized;
using System.Windows.Forms;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents a <see cref="Trigger"/> that initiates automatic replacement of text.
	/// </summary>
	public class AutoReplaceTrigger : Trigger {

		private CharClass characters;
		/// <summary>
		/// Defaults to true, so a global entry list is used unless this is turned off.
		/// </summary>
		private bool allowGlobalLookup = true;
		private LexicalStateCollection validLexicalStates;

			// Xml load info
		private AutoReplaceTriggerXmlLoadInfo xmlLoadInfo;

		/// <summary>
		/// Initializes a new instance of the <see cref="AutoReplaceTrigger"/> class.
		/// </summary>
		/// <param name="key">The key to this new instance.</param>
		/// <param name="characters">The characters used to invoke replacement.</param>
		public AutoReplaceTrigger(string key, CharClass characters) : base(key, false) {
			this.characters = characters;
			// The lexical-state collection is owned by this trigger and is created empty; no
			// states are added here.
			this.validLexicalStates = new LexicalStateCollection(this);
		}

		/// <summary>
		/// Returns or sets info for use only during the Xml loading process.
		/// </summary>
		internal AutoReplaceTriggerXmlLoadInfo XmlLoadInfo {
			get { return this.xmlLoadInfo; }
			set { this.xmlLoadInfo = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether a global <see cref="AutoReplaceEntry"/> collection can be used as a default if the current <see cref="Document"/> state object is not available.
		/// </summary>
		/// <remarks>This value defaults to <see langword="true"/>.</remarks>
		/// <value><see langword="true"/> if a global <see cref="AutoReplaceEntry"/> collection can be used if the current <see cref="Document"/> state object is not available; otherwise, <see langword="false"/>.</value>
		public bool AllowGlobalLookup {
			get { return this.allowGlobalLookup; }
			set { this.allowGlobalLookup = value; }
		}

		/// <summary>
		/// Gets the characters that are used to invoke the trigger.
		/// </summary>
		/// <value>A <see cref="CharClass"/> that contains the characters that are used to trigger automatic replacement..</value>
		public CharClass Characters {
			get { return this.characters; }
		}
		
		/// <summary>
		/// Returns a <see cref="String"/> that represents the current <see cref="AutoReplaceTrigger"/>.
		/// </summary>
		/// <returns>
		/// A <see cref="String"/> that represents the current <see cref="AutoReplaceTrigger"/>.
		/// </returns>
		public override string ToString() {
			return "AutoReplaceTrigger{" + String.Format("Key='{0}', Characters='{1}'", this.Key, this.characters) + "}";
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
	internal class AutoReplaceTriggerXmlLoadInfo {
		internal StringCollection ValidLexicalStateKeys = new StringCollection();
	}

}
