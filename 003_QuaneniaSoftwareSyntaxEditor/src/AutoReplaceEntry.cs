using QuaneniaSoftware.ComponentModel;
using System;


namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// Represents an entry used in automatic replacement.
	/// </summary>
	public class AutoReplaceEntry : DisposableObject {

		/// <summary>
		/// The entry is only a pair of strings; no null or empty check is made here, and the
		/// collection later reads FindText.Length, so a null find text fails there rather than
		/// here.
		/// </summary>
		private string findText;
		private string replaceText;
		
		/// <summary>
		/// Initializes a new instance of the <see cref="AutoReplaceEntry"/> class.
		/// </summary>
		/// <param name="findText">The text to find.</param>
		/// <param name="replaceText">The replacement text.</param>
		public AutoReplaceEntry(string findText, string replaceText) {
			this.findText = findText;
			this.replaceText = replaceText;
		}

		/// <summary>
		/// Gets the text to find.
		/// </summary>
		/// <value>The find text.</value>
		public string FindText {
			get {
				return this.findText;
			}
		}

		/// <summary>
		/// Gets the replacement text.
		/// </summary>
		/// <value>The replacement text.</value>
		public string ReplaceText {
			get {
				return this.replaceText;
			}
		}

		/// <summary>
		/// Returns a <see cref="String"/> that represents the current <see cref="AutoReplaceEntry"/>.
		/// </summary>
		/// <returns>
		/// A <see cref="String"/> that represents the current <see cref="AutoReplaceEntry"/>.
		/// </returns>
		public override string ToString() {
			// Null find or replace text is written as an empty value by String.Format, so ToString
			// never throws for a half-filled entry.
			return "{" + String.Format("FindText='{0}', ReplaceText='{1}'", this.findText, this.replaceText) + "}";
		}

	}
}
