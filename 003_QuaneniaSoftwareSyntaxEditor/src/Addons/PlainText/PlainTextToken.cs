namespace QuaneniaSoftware.SyntaxEditor.Addons.PlainText {
	/// <summary>
	/// Represents a <see cref="PlainTextSyntaxLanguage" /> <see cref="IToken" />.
	/// </summary>
	internal class PlainTextToken : MergableToken {

		/// <summary>
		/// Initializes a new instance of the <see cref="PlainTextToken" /> class.
		/// </summary>
		public PlainTextToken(int startOffset, int length, LexicalParseFlags lexicalParseFlags, IToken parentToken, ITokenLexicalParseData lexicalParseData) 
			: base(startOffset, length, lexicalParseFlags, parentToken, lexicalParseData) {
		}

		/// <summary>
		/// Returns a new <see cref="IToken" /> with the same values as this one.
		/// </summary>
		/// <param name="startOffset">The token start offset.</param>
		/// <param name="length">The token length.</param>
		/// <returns>A new <see cref="IToken" /> with the same values as this one.</returns>
		public override IToken Clone(int startOffset, int length) {
			// Only the range changes; flags, parent and parse data are passed through as they are.
			return new PlainTextToken(startOffset, length, this.LexicalParseFlags, this.ParentToken, this.LexicalParseData);
		}

		/// <summary>
		/// Gets whether this token represents the document end token.
		/// </summary>
		/// <value><see langword="true" /> if this token is the document end token; otherwise, <see langword="false" />.</value>
		public override bool IsDocumentEnd {
			get {
				// This relies on DocumentEnd being the ID set by
				// PlainTextSyntaxLanguage.CreateDocumentEndToken.
				return this.ID == PlainTextTokenID.DocumentEnd;
			}
		}

		/// <summary>
		/// Gets whether this token represents an invalid token.
		/// </summary>
		/// <value><see langword="true" /> if this token is an invalid token; otherwise, <see langword="false" />.</value>
		public override bool IsInvalid {
			get {
				// ID 0 is Invalid, matching CreateInvalidToken.
				return this.ID == PlainTextTokenID.Invalid;
			}
		}

		/// <summary>
		/// Gets whether this token represents whitespace.
		/// </summary>
		/// <value><see langword="true" /> if this token is a whitespace token; otherwise, <see langword="false" />.</value>
		public override bool IsWhitespace {
			get {
				switch (this.ID) {
					// DocumentEnd, Whitespace and LineTerminator count as whitespace; Default,
					// Identifier, Number and Invalid do not.
					case PlainTextTokenID.DocumentEnd:
					case PlainTextTokenID.Whitespace:
					case PlainTextTokenID.LineTerminator:
						return true;
					default:
						return false;
				}
			}
		}

		/// <summary>
		/// Gets the key associated with the token's ID.
		/// </summary>
		/// <value>
		/// A <see cref="string" /> containing the key.
		/// </value>
		public override string Key { 
			get {
				// The key is resolved by reflection on every access, for example "Number" for ID
				// 6.
				return PlainTextTokenID.GetTokenKey(this.ID);
			}
		}

		/// <summary>
		/// Returns a string that represents the current object.
		/// </summary>
		/// <returns>A string that represents the current object.</returns>
		/// <filterpriority>2</filterpriority>
		public override string ToString() {
			// This label appears only in debugging output.
			return this.ToString("Plain Text Token"); // intentionally not localized
		}
	}
}
