using System.Drawing;
using QuaneniaSoftware.Drawing;

namespace QuaneniaSoftware.SyntaxEditor.Addons.PlainText {
	/// <summary>
	/// Implements a <see cref="SyntaxLanguage" /> for plain text.
	/// </summary>
	public class PlainTextSyntaxLanguage : MergableSyntaxLanguage {

		// Private Fields (1) 

		private PlainTextLexicalParser lexicalParser = new PlainTextLexicalParser();

		/// <summary>
		/// Initializes a new instance of the <b>PlainTextSyntaxLanguage</b> class.
		/// </summary>
		public PlainTextSyntaxLanguage() : base("Plain Text") {
			// This text is shown as a sample of the language; the line break is CRLF.
			ExampleText = "Plain text with\r\n2 lines.";

			// Define the lexical states of the language
			LexicalStates.Add(new DefaultLexicalState(PlainTextLexicalStateID.Default, "DefaultState"));

			// Set the starting lexical state
			this.DefaultLexicalState = this.LexicalStates["DefaultState"];

			// Set default highlighting styles
			this.LexicalStates["DefaultState"].DefaultHighlightingStyle = this.HighlightingStyles["DefaultStyle"];
			// Color.Empty leaves the shared style without an explicit foreground color.
			this.HighlightingStyles["DefaultStyle"].ForeColor = Color.Empty;
		}

		/// <summary>
		/// Returns a new <see cref="Token" /> representing the document end token.
		/// </summary>
		/// <param name="startOffset">The token start offset.</param>
		/// <param name="lexicalState">The <see cref="ILexicalState" /> for which this <see cref="ILexicalParser" /> is active.</param>
		/// <returns>A <see cref="Token" />.</returns>
		public override IToken CreateDocumentEndToken(int startOffset, ILexicalState lexicalState) {
			// The token is zero length and uses the DocumentEnd ID, so
			// PlainTextToken.IsDocumentEnd and IsWhitespace both report true.
			return new PlainTextToken(startOffset, 0, LexicalParseFlags.None, null, new LexicalStateAndIDTokenLexicalParseData(lexicalState, PlainTextTokenID.DocumentEnd));
		}

		/// <summary>
		/// Returns a new <see cref="Token" /> representing an invalid token.
		/// </summary>
		/// <param name="startOffset">The token start offset.</param>
		/// <param name="length">The token length.</param>
		/// <param name="lexicalState">The <see cref="ILexicalState" /> for which this <see cref="ILexicalParser" /> is active.</param>
		/// <returns>A <see cref="Token" />.</returns>
		public override IToken CreateInvalidToken(int startOffset, int length, ILexicalState lexicalState) {
			// Invalid is ID 0, which makes PlainTextToken.IsInvalid true for these tokens.
			return new PlainTextToken(startOffset, length, LexicalParseFlags.None, null, new LexicalStateAndIDTokenLexicalParseData(lexicalState, PlainTextTokenID.Invalid));
		}

		/// <summary>
		/// Returns a new <see cref="Token" /> based on the specified data.
		/// </summary>
		/// <param name="startOffset">The token start offset.</param>
		/// <param name="length">The token length.</param>
		/// <param name="lexicalParseFlags">A set of <see cref="LexicalParseFlags" />, or <see cref="LexicalParseFlags.None" /> if there are none.</param>
		/// <param name="parentToken">The parent <see cref="IToken" />, or <see langword="null" /> if there is none.</param>
		/// <param name="lexicalParseData">An <see cref="ITokenLexicalParseData" /> that describes the token.</param>
		/// <returns>A <see cref="Token" />.</returns>
		public override IToken CreateToken(int startOffset, int length, LexicalParseFlags lexicalParseFlags, IToken parentToken, ITokenLexicalParseData lexicalParseData) {
			// Every lexed token is built here as a PlainTextToken, so the ID-based Key,
			// IsWhitespace and IsInvalid apply to all of them.
			return new PlainTextToken(startOffset, length, lexicalParseFlags, parentToken, lexicalParseData);
		}

		/// <summary>
		/// Returns the <see cref="HighlightingStyle" /> for the given <see cref="IToken" />.
		/// </summary>
		/// <param name="token">An <see cref="IToken" /> instance.</param>
		/// <returns>A <see cref="HighlightingStyle" />, or <see langword="null" /> if there is none.</returns>
		public override HighlightingStyle GetHighlightingStyle(IToken token) {
			// Return the highlighting style for the default lexical state
			return this.HighlightingStyles["DefaultStyle"];
		}

		/// <summary>
		/// Gets the key associated with the token with the specified ID.
		/// </summary>
		/// <param name="tokenID">The token ID.</param>
		/// <returns>The token key as a string.</returns>
		/// <remarks>This method is used to save memory when streaming tokens.</remarks>
		public override string GetTokenString(int tokenID) {
			// Keys come from the constant names, so 5 gives "Identifier" and an unknown ID gives
			// null.
			return PlainTextTokenID.GetTokenKey(tokenID);
		}

		/// <summary>
		/// Gets an optional <see cref="IMergableLexicalParser" /> instance.
		/// </summary>
		/// <value>An <see cref="IMergableLexicalParser" /> instance.</value>
		protected internal override IMergableLexicalParser MergableLexicalParser {
			get {
				// The same parser instance is returned on every call; one parser serves the whole
				// language.
				return this.lexicalParser;
			}
		}
	}
}
