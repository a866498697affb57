using System;
using System.Collections.Specialized;
using System.Drawing;

namespace QuaneniaSoftware.SyntaxEditor.Addons.Dynamic {

	/// <summary>
	/// Defines the load info that is used when a <see cref="LexicalState"/> is being loaded from an XML language definition.
	/// </summary>
	internal class LexicalStateXmlLoadInfo {

		internal StringCollection ChildStateKeys;
		internal String DefaultHighlightingStyleKey;
		internal Color StateTransitionChildLanguageBackColor;
		internal String StateTransitionFilename;

		/// <summary>
		/// Initializes a new instance of the <see cref="LexicalStateXmlLoadInfo"/> class.
		/// </summary>
		public LexicalStateXmlLoadInfo() {
			// Starts empty, not null, so keys can be added at once.
			this.ChildStateKeys = new StringCollection();
			// The style key starts at "DefaultStyle" unless the loader assigns another.
			this.DefaultHighlightingStyleKey = "DefaultStyle";
			// Color.Empty stands for no back colour set.
			this.StateTransitionChildLanguageBackColor = Color.Empty;
		}

	}

}
