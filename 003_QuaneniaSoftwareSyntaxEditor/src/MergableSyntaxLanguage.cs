namespace QuaneniaSoftware.SyntaxEditor {

	using System;
	using System.ComponentModel;
	using Addons.Dynamic;

	/// <summary>
	/// Represents a syntax definition that can be merged with other syntax definitions.
	/// </summary>
	public abstract class MergableSyntaxLanguage : SyntaxLanguage {
		
		// Stores local variable values
		private byte lexicalParserLineLookAhead = 0;
		/// <summary>
		/// The default look-behind is 1 line, and the setter never lets it fall below 1, so every
		/// reparse begins at least one line before the change.
		/// </summary>
		private byte lexicalParserLineLookBehind = 1;
		private IWordBreakFinder wordBreakFinder;

		/// <summary>
		/// Initializes a new instance of a <see cref="MergableSyntaxLanguage" />.
		/// </summary>
		/// <param name="key">The key used internally to refer to the instance.</param>
		/// <exception cref="ArgumentNullException"><i>key</i> is a null reference (<b>Nothing</b> in Visual Basic).</exception> 
		/// <exception cref="ArgumentException"><i>key</i> is a zero-length string or only contains white space.</exception> 
		public MergableSyntaxLanguage(string key) : base(key) {
			this.wordBreakFinder = new DefaultWordBreakFinder();
		}

		/// <summary>
		/// Gets the merge lexical parser, which extends the default one for the language.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		protected internal abstract IMergableLexicalParser MergableLexicalParser {
			get ;
		}
		
		/// <summary>
		/// Creates a <see cref="IToken" /> instance of the lexer.
		/// </summary>
		/// <param name="startOffset">The start offset of the token.</param>
		/// <param name="length">The number of characters in the token.</param>
		/// <param name="lexicalParseFlags">A bitwise combination of zero or more <b>LexicalParseFlags</b> items.</param>
		/// <param name="parentToken">A reference to the parent token of this token or a null reference (<b>Nothing</b> in VB.NET) if there is no parent.</param>
		/// <param name="lexicalParseData">A reference to a <see cref="ITokenLexicalParseData" /> instance that contains lexical parse information about the token.</param>
		/// <returns>An <see cref="IToken" />.</returns>
		public virtual IToken CreateToken(int startOffset, int length, LexicalParseFlags lexicalParseFlags, IToken parentToken, ITokenLexicalParseData lexicalParseData) {
			return new MergableToken(startOffset, length, lexicalParseFlags, parentToken, lexicalParseData);
		}

		/// <summary>
		/// Gets or sets the number of lines to lexical parse through when a modification is made.
		/// </summary>
		/// <value>The number of lines to lexical parse through when a modification is made.</value>
		[Category("Behavior"), 
		Description("Indicates the number of lines to lexical parse through when a modification is made."), 
		DefaultValue((byte)0)]
		public byte LexicalParserLineLookAhead {
			get { return lexicalParserLineLookAhead; }
			// A byte is never negative, so this keeps any value from 0 to 255.
			set { lexicalParserLineLookAhead = Math.Max((byte)0, value); }
		}
		
		/// <summary>
		/// Gets or sets the number of lines back to start lexical parsing from when a modification is made.
		/// </summary>
		/// <value>The number of lines back to start lexical parsing from when a modification is made.</value>
		[Category("Behavior"), 
		Description("Indicates the number of lines back to start lexical parsing from when a modification is made."), 
		DefaultValue((byte)1)]
		public byte LexicalParserLineLookBehind {
			get { return lexicalParserLineLookBehind; }
			set { lexicalParserLineLookBehind = Math.Max((byte)1, value); }
		}

		/// <summary>
		/// Raises the <see cref="SyntaxLanguage.Changed" /> event.
		/// </summary>
		/// <param name="e">A <see cref="SyntaxLanguageEventArgs" /> that contains event data.</param>
		protected override void OnChanged(SyntaxLanguageEventArgs e) {
			// Check if this is at the root
			if (this.Parent == null) {
				// Find all languages
				SyntaxLanguageCollection languages = SyntaxLanguage.GetLanguageCollection(this);
				// Merging needs every language in the tree to be a MergableSyntaxLanguage. The
				// check runs only at the root and only when more than one language is present.
				if (languages.Count > 1) {
					// Ensure all languages are mergable
					foreach (SyntaxLanguage language in languages) {
						if (!(language is MergableSyntaxLanguage))
							throw new System.ApplicationException(String.Format(@"The language '{0}' must inherit 'MergableSyntaxLanguage' if it is to be merged with other languages.", language.Key));
					}
				}
			}
			base.OnChanged(e);
		}

		/// <summary>
		/// Performs the lexical parse preprocessing for this language, identifying the <see cref="TextRange">text range</see> that needs to be lexically parsed.
		/// </summary>
		/// <param name="document">A reference to the <see cref="Document" /> being parsed.</param>
		/// <param name="parseTextRange">A <see cref="TextRange" /> that indicates the region to parse.</param>
		/// <param name="parseTarget">A reference to a <see cref="ILexicalParseTarget" /> to store parsed results in.</param>
		/// <returns>A <see cref="TextRange" /> that indicates the actual text that was lexically parsed.</returns>
		/// <exception cref="ArgumentNullException"><i>document</i>, <i>parseTextRange</i>, or <i>parseTarget</i> is a null reference (<b>Nothing</b> in Visual Basic).</exception>
		public override TextRange PerformLexicalParse(Document document, TextRange parseTextRange, ILexicalParseTarget parseTarget) {
			// Perform lexical parse preprocessing for merging languages and pass it to the instance method so that it can preform the actual lexical parse
			return new MergableLexicalParser().PerformLexicalParse(document, parseTextRange, this.LexicalParserLineLookBehind, this.LexicalParserLineLookAhead, parseTarget);
		}

		/// <summary>
		/// Performs a semantic parse of the token stream.
		/// </summary>
		/// <param name="manager">A reference to an <see cref="MergableLexicalParserManager" />.</param>
		/// <returns>An <see cref="AstNode" /> that represents the root <see cref="CompilationUnit" /> for the syntax tree.</returns>
		/// <exception cref="ArgumentNullException"><i>manager</i> is a null reference (<b>Nothing</b> in Visual Basic.NET).</exception>
		/// <remarks>Languages should override it to implement its semantic parsing.</remarks>
		protected internal virtual object PerformSemanticParse(MergableLexicalParserManager manager) {
			// A language nested in a merged document must override this, or the semantic parse
			// throws.
			throw new NotImplementedException(String.Format("The language '{0}' has not implemented the 'PerformSemanticParse' method, which supports semantic parsing of merged languages.", this.Key));
		}

		/// <summary>
		/// Gets a reference to the <see cref="IWordBreakFinder" /> attached to this document.
		/// </summary>
		/// <returns>A reference to the <see cref="IWordBreakFinder" /> attached to this document.</returns>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public override IWordBreakFinder WordBreakFinder {
			get { return wordBreakFinder; }
		}
	}
}
