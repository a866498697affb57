using System;

namespace QuaneniaSoftware.SyntaxEditor.Addons.Dynamic {

	/// <summary>
	/// Defines the load info that is used when a <see cref="LexicalScope"/> is being loaded from an XML language definition.
	/// </summary>
	internal class LexicalScopeXmlLoadInfo {

		internal Boolean BracketHighlight = false;
		/// <summary>
		/// Color.Empty stands for no back colour set, which the default keeps.
		/// </summary>
		internal System.Drawing.Color StateTransitionChildLanguageBackColor = System.Drawing.Color.Empty;
		internal String StateTransitionFilename;
		/// <summary>
		/// The group is held directly, while the target state and file are held as a key and a
		/// filename.
		/// </summary>
		internal LexicalPatternGroup StateTransitionLexicalPatternGroup;
		internal String StateTransitionLexicalStateKey;

		/// <summary>
		/// Initializes a new instance of the <see cref="LexicalScopeXmlLoadInfo"/> class.
		/// </summary>
		public LexicalScopeXmlLoadInfo() {}
		
	}

}
