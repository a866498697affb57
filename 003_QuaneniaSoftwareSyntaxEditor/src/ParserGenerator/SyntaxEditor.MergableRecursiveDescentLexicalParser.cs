using QuaneniaSoftware.Text;
using QuaneniaSoftware.Text.Parsing;

namespace QuaneniaSoftware.SyntaxEditor.ParserGenerator {
    /// <summary>
    /// Provides a lexical parser that can parse child languages using a <see cref="MergableLexicalParserManager"/>.
    /// </summary>
    public class MergableRecursiveDescentLexicalParser : RecursiveDescentLexicalParser {
        private MergableSyntaxLanguage		language;
        private MergableLexicalParserManager	manager;

        /// <summary>
        /// Initializes a new instance of <see cref="MergableRecursiveDescentLexicalParser"/>.
        /// </summary>
        /// <param name="language">The language that the parser is for.</param>
        /// <param name="manager">The parser manager that contains this parser.</param>
        public MergableRecursiveDescentLexicalParser(MergableSyntaxLanguage language, MergableLexicalParserManager manager) : base(manager.TextBufferReader) {
            this.language = language;
            this.manager = manager;
        }


        /// <summary>
        /// Returns the next token in the lexical grammar.
        /// </summary>
		/// <returns>The next token.</returns>
		protected override IToken GetNextTokenCore() {
			// The offset is captured before anything else so the document-end token is placed at
			// the reader's position.
			int i = this.TextBufferReader.Offset;
			if (!this.IsAtEnd)
				// Get from manager
				return this.manager.GetNextToken();
			else
				// Return a document end token
				if (this.Token != null)
					return this.language.CreateDocumentEndToken(i, this.Token.LexicalState);
				else
					return this.language.CreateDocumentEndToken(i, this.language.DefaultLexicalState);
		}


        /// <summary>
        /// Gets a <see cref="string"/> containing a source representation of the given token and its ID.
        /// </summary>
        /// <param name="tokenID">The ID of a token.</param>
        /// <returns>
        /// A <see cref="string"/> containing a source representation of the given token and its ID.
        /// If the ID is not recognized or no representation is available, a <see langword="null"/> reference is returned.
        /// </returns>
        public override string GetTokenString(int tokenID) {
            return this.language.GetTokenString(tokenID);
        }
        
        
        /// <summary>
        /// Gets whether the end of the text has been reached.
        /// </summary>
        /// <value>
        /// <see langword="true"/> if the end of the text has been reached; otherwise <see langword="false"/>.
        /// </value>
        public override bool IsAtEnd { get {
                // End of input is decided by the manager, which spans merged child languages, not
                // by this parser's own reader.
                return this.manager.IsAtEnd;
            }
        }


        /// <summary>
        /// Gets the language that the parser is for.
        /// </summary>
        /// <value>The language that the parser is for.</value>
        public MergableSyntaxLanguage Language { get {
                return this.language;
            }
        }


        /// <summary>
        /// Gets the parser manager that contains this parser.
        /// </summary>
        /// <value>The parser manager that contains this parser.</value>
        public MergableLexicalParserManager Manager { get {
                return this.manager;
            }
        }


        /// <summary>
        /// Processes the child language.
        /// </summary>
		/// <returns>The next token after the child language.</returns>
        protected override IToken ProcessChildLanguage() {
			// The manager parses the embedded language starting at the language-start look-ahead
			// token. It returns the first token after that language.
			return this.manager.ProcessChildLanguage(this.LookAheadToken);
        }
    }
}
