using System;

namespace QuaneniaSoftware.SyntaxEditor.Addons.Dynamic {

	/// <summary>
	/// Defines the load info that is used when a <see cref="LexicalPatternGroup"/> is being loaded from an XML language definition.
	/// </summary>
	internal class LexicalPatternGroupXmlLoadInfo {

		/// <summary>
		/// Brackets and style are held as keys, not objects; every field starts null.
		/// </summary>
		internal String EndBracketKey;
		internal String HighlightingStyleKey;
		internal String StartBracketKey;
		internal String Type;

		/// <summary>
		/// Initializes a new instance of the <see cref="LexicalPatternGroupXmlLoadInfo"/> class.
		/// </summary>
		public LexicalPatternGroupXmlLoadInfo() {}

	}

}
