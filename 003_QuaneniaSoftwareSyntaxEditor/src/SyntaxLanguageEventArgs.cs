using System;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// Represents syntax language events.
	/// </summary>
	public class SyntaxLanguageEventArgs : EventArgs {

		private SyntaxLanguage	language;

		/// <summary>
		/// Initializes a new instance of the <see cref="SyntaxLanguageEventArgs"/> class.
		/// </summary>
		/// <param name="language">The event source.</param>
		public SyntaxLanguageEventArgs(SyntaxLanguage language) {
			this.language = language;
		}

		/// <summary>
		/// Gets the event source.
		/// </summary>
		public SyntaxLanguage Language {
			get {
				return language;
			}
		}

		/// <summary>
		/// Returns a <see cref="String"/> that represents the current <see cref="object"/>.
		/// </summary>
		/// <returns>
		/// A <see cref="String"/> that represents the current <see cref="object"/>.
		/// </returns>
		public override string ToString() {
			return "SyntaxLanguageEventArgs{" +
				string.Format("Language={0}", this.language) +
				"}";
		}
	}
}
