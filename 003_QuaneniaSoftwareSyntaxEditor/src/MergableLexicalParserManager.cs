namespace QuaneniaSoftware.SyntaxEditor {

	using System;
	using System.Collections;
	using System.Diagnostics;

	/// <summary>
	/// Implements a class to manage lexically parsing a <see cref="MergableSyntaxLanguage" />.
	/// </summary>
	public class MergableLexicalParserManager {
		
		// Stores the trace switch
	    private static TraceSwitch traceSwitch = new TraceSwitch("LexicalParser", "QuaneniaSoftware.SyntaxEditor.LexicalParser", "Info");

		// Stores local values
		private MergableSyntaxLanguage  language;
		/// <summary>
		/// Offset at which the current child language ends. IsAtEnd reports the end there so a
		/// child semantic parser stops at its boundary. It is reset to the reader length for each
		/// child.
		/// </summary>
		private int                     languageEndOffset;
		private MergableSyntaxLanguage  lastLanguage;
		private LexicalParseFlags       lastLexicalParseFlags;
		private IToken                  lastToken;
		private ITokenLexicalParseData  lexicalParseData;
		private LexicalParseFlags       lexicalParseFlags;
		private ArrayList               lexicalScopeStack = new ArrayList();
		private ILexicalState           lexicalState;
		private ArrayList               lexicalStateStack = new ArrayList();
		/// <summary>
		/// Tokens created while the reader has stack entries, meaning it is peeking ahead.
		/// GetNextToken replays them instead of lexing again.
		/// </summary>
		private ArrayList               lookAheadTokenStack = new ArrayList();
		private IToken                  parentToken;
		private int                     pendingLexicalScopeIndex;
		private int                     pendingLexicalStateIndex;
		private ITextBufferReader       reader;
		private MatchType               matchType = MatchType.ExactMatch;
		private MergableSyntaxLanguage  rootLanguage;
		private string                  sourceKey;
		private int                     startOffset;
		private IToken                  token;
		/// <summary>
		/// When set, GetNextToken hands back lastToken once more. This lets ProcessChildLanguage
		/// give the pending token back to the parser.
		/// </summary>
		private bool                    useLastToken;
		private AstNodeList             languageTransitionNodes = new AstNodeList(null);

	   	/// <summary>
		/// Initializes a new instance of a MergableLexicalParserManager class.
		/// </summary>
		public MergableLexicalParserManager(ITextBufferReader reader, MergableSyntaxLanguage rootLanguage, string sourceKey) {
			// Initialize
			this.reader = reader;
			this.rootLanguage = rootLanguage;
			this.language = rootLanguage;
			this.lastLanguage = rootLanguage;
			this.sourceKey = sourceKey;
			this.languageEndOffset = reader.Length;

			// Set the default lexical state and parent token
			this.lexicalState = rootLanguage.DefaultLexicalState;
			this.parentToken = null;
		}
		
		/// <summary>
		/// Gets the next token in the lexical parse.
		/// </summary>
		/// <returns>An IToken interface.</returns>
		public IToken GetNextToken() {
			// If we're supposed to re-use the last token, do so now
			if (this.useLastToken) {
				this.useLastToken = false;
				return this.lastToken;
			}
			
			// Check if we're looking ahead, and if so return it
			foreach (IToken match in lookAheadTokenStack) {
				// Replays the first look-ahead token not yet passed, moving the reader over its
				// text. The entry is dropped only once no look-ahead remains.
				if (match.StartOffset >= reader.Offset) {
					while (reader.Offset < match.EndOffset)
						reader.Read();
					if (!reader.HasStackEntries) {
						lookAheadTokenStack.RemoveAt(0);
						lastToken = match;
						if (match.HasFlag(LexicalParseFlags.LanguageChange) && !match.HasFlag(LexicalParseFlags.LanguageStart))
							languageEndOffset = Math.Min(match.EndOffset, languageEndOffset);
					}
					return match;
				}
			}
			
			// Determine if we need to change the lexical state after a token was returned
			if (this.token != null) {
				// State changes for a token are applied lazily, on the next call, so callers see
				// each token before the stacks move. Look-ahead replays skip this step.
				switch (lastLexicalParseFlags) {
					case LexicalParseFlags.ScopeStart:
					case LexicalParseFlags.DirectStateTransition:
						this.parentToken = this.token;
						this.lexicalState = this.lexicalState.ChildLexicalStates[this.pendingLexicalStateIndex];
					
						this.lexicalScopeStack.Insert(0, this.lexicalState.LexicalScopes[this.pendingLexicalScopeIndex]);
						this.lexicalStateStack.Insert(0, this.lexicalState);

						// If we entered a state transition using a scope, change the state into a language to be parsed using its own lexer
						if (this.lastLexicalParseFlags == LexicalParseFlags.DirectStateTransition) {
							this.lexicalState = this.lexicalState.LexicalStateTransitionLexicalState;
							this.lexicalStateStack[0] = this.lexicalState;
						}

						// Update language
						this.lastLanguage = this.language;
						this.language = (MergableSyntaxLanguage)this.lexicalState.Language;
						break;
					case LexicalParseFlags.ScopeEnd:
					case LexicalParseFlags.ScopeStateTransitionStart:
					case LexicalParseFlags.ScopeStateTransitionEnd:
						for (int i = 0; i < pendingLexicalStateIndex; i++)
							this.parentToken = this.parentToken.ParentToken;

						this.lexicalScopeStack.RemoveRange(0, pendingLexicalStateIndex + 1);
						this.lexicalStateStack.RemoveRange(0, pendingLexicalStateIndex + 1);

						switch (lastLexicalParseFlags) {
							case LexicalParseFlags.ScopeStateTransitionStart:
								this.lexicalState = this.token.LexicalScope.LexicalStateTransition.ChildLexicalState;
								this.lexicalScopeStack.Insert(0, this.token.LexicalScope.LexicalStateTransition.ChildLexicalScope);
								this.lexicalStateStack.Insert(0, this.lexicalState);
								break;
							case LexicalParseFlags.ScopeStateTransitionEnd:
									this.parentToken = this.parentToken.ParentToken;

									// Back up and resume lexical parsing using an earlier lexical state
									while (reader.Offset > this.token.StartOffset)
										reader.ReadReverse();

									if (this.lexicalStateStack.Count > 0)
										this.lexicalState = (ILexicalState)this.lexicalStateStack[0];
									else
										this.lexicalState = this.rootLanguage.DefaultLexicalState;
								break;
							default:
									this.parentToken = this.parentToken.ParentToken;

									if (this.lexicalStateStack.Count > 0)
										this.lexicalState = (ILexicalState)this.lexicalStateStack[0];
									else
										this.lexicalState = this.rootLanguage.DefaultLexicalState;
								break;
						}

						// Update language
						this.lastLanguage = this.language;
						this.language = (MergableSyntaxLanguage)this.lexicalState.Language;
						break;
				}
			}
			
			// Mark where we start the token
			this.startOffset = reader.Offset;
			
			// Find a scope match
			lexicalParseData = null;
			this.lexicalParseFlags = LexicalParseFlags.None;
			pendingLexicalStateIndex = 0;
			while (pendingLexicalStateIndex < lexicalStateStack.Count) {
				ILexicalScope lexicalScope = (ILexicalScope)lexicalScopeStack[pendingLexicalStateIndex];
				// Unlike the one-shot parser, the ancestor-check stop here applies only to scopes
				// of other languages.
				if ((lexicalScope.LexicalState == null) || (lexicalScope.LexicalState.Language != this.language)) {
					matchType = lexicalScope.IsScopeEnd(reader, ref lexicalParseData);
					if (matchType != MatchType.NoMatch) {
						lexicalParseFlags = LexicalParseFlags.ScopeEnd;
						break;
					}
					if (!lexicalScope.AncestorEndScopeCheckEnabled)
						break;
				}
				if (lexicalParseData != null)
					break;
				pendingLexicalStateIndex++;
			}

			// Try a nested scope match
			if (lexicalParseData == null) {
				pendingLexicalStateIndex = 0;
				while (pendingLexicalStateIndex < lexicalState.ChildLexicalStates.Count) {
					ILexicalState lexicalStateToCheck = lexicalState.ChildLexicalStates[pendingLexicalStateIndex];
					pendingLexicalScopeIndex = 0;
					while (pendingLexicalScopeIndex < lexicalStateToCheck.LexicalScopes.Count) {
						ILexicalScope lexicalScope = lexicalStateToCheck.LexicalScopes[pendingLexicalScopeIndex];
						matchType = lexicalScope.IsScopeStart(reader, ref lexicalParseData);
						if (matchType != MatchType.NoMatch) {
							lexicalParseFlags = LexicalParseFlags.ScopeStart;
							break;
						}
						
						pendingLexicalScopeIndex++;
					}
					if (lexicalParseData != null)
						break;
					pendingLexicalStateIndex++;
				}
			}
			
			// Find a new match using the lexical state
			if (lexicalParseData == null) 
				matchType = ((MergableSyntaxLanguage)lexicalState.Language).MergableLexicalParser.GetNextTokenLexicalParseData(reader, lexicalState, ref lexicalParseData);

			// Check if an ancestor scope is closed
			if (lexicalParseData == null) {
				pendingLexicalStateIndex = 0;
				while (pendingLexicalStateIndex < lexicalStateStack.Count) {
					ILexicalScope lexicalScope = (ILexicalScope)lexicalScopeStack[pendingLexicalStateIndex];
					if ((lexicalScope.LexicalState == null) || (lexicalScope.LexicalState.Language != this.language))
						break;
					matchType = lexicalScope.IsScopeEnd(reader, ref lexicalParseData);
					if (matchType != MatchType.NoMatch)
						this.lexicalParseFlags = LexicalParseFlags.ScopeEnd;
					if ((lexicalParseData != null) || !lexicalScope.AncestorEndScopeCheckEnabled)
						break;
					pendingLexicalStateIndex++;
				}
			}

			// Get the default token, which should be set to a fallback state
			if (lexicalParseData == null)
				lexicalParseData = ((MergableSyntaxLanguage)lexicalState.Language).MergableLexicalParser.GetLexicalStateDefaultTokenLexicalParseData(reader, lexicalState);

			// See if this scope needs to be parsed using its own language
			switch (lexicalParseFlags) {
				case LexicalParseFlags.ScopeStart:
					if (lexicalState.ChildLexicalStates[pendingLexicalStateIndex].LexicalStateTransitionLexicalState != null)
						lexicalParseFlags = LexicalParseFlags.DirectStateTransition;
					break;
				case LexicalParseFlags.ScopeEnd:
					// Ensure there was a scope to end
					if (lexicalParseData.LexicalScope != null) {
						if (lexicalParseData.LexicalScope.Parent is LexicalScopeLexicalStateTransition)
							lexicalParseFlags = LexicalParseFlags.ScopeStateTransitionEnd;
						else if (lexicalParseData.LexicalScope.LexicalStateTransition != null)
							lexicalParseFlags = LexicalParseFlags.ScopeStateTransitionStart;
					}
					break;
			}
			
			// Check if we're going to change from the root language to another one that gets parsed using its own lexer
			if (((this.lastLexicalParseFlags & LexicalParseFlags.DirectStateTransition) == LexicalParseFlags.DirectStateTransition) || ((this.lastLexicalParseFlags & LexicalParseFlags.ScopeStateTransitionStart) == LexicalParseFlags.ScopeStateTransitionStart)) {
				if (language != lastLanguage) {
					// LanguageChange marks a boundary that a semantic parser can see. Together
					// with LanguageStart it marks entry into a child language.
					lexicalParseFlags |= LexicalParseFlags.LanguageStart | LexicalParseFlags.LanguageChange;
				}
			}
			
			// Determine the parse lexical parse flags that we'll use for old scope end control
			this.lastLexicalParseFlags = lexicalParseFlags & (LexicalParseFlags.ScopeStart | LexicalParseFlags.ScopeEnd | LexicalParseFlags.DirectStateTransition | LexicalParseFlags.ScopeStateTransitionStart | LexicalParseFlags.ScopeStateTransitionEnd);
			switch (this.lastLexicalParseFlags) {
				case LexicalParseFlags.ScopeEnd:
				case LexicalParseFlags.ScopeStateTransitionEnd:
					if (token != null) {
						if (pendingLexicalStateIndex == lexicalStateStack.Count - 1) {
							// Here the boundary is measured against the root language, not the
							// language the target was parsing.
							if (this.rootLanguage != language) {
								if ((lexicalParseFlags & LexicalParseFlags.LanguageStart) == LexicalParseFlags.LanguageStart)
									lexicalParseFlags &= ~LexicalParseFlags.LanguageStart;
								else 
									token.SetFlag(LexicalParseFlags.LanguageEnd, true);
								lexicalParseFlags |= LexicalParseFlags.LanguageChange;
							}
						} else if (((ILexicalState)lexicalStateStack[pendingLexicalStateIndex + 1]).Language != language) {
							if ((lexicalParseFlags & LexicalParseFlags.LanguageStart) == LexicalParseFlags.LanguageStart)
								lexicalParseFlags &= ~LexicalParseFlags.LanguageStart;
							else 
								token.SetFlag(LexicalParseFlags.LanguageEnd, true);
							lexicalParseFlags |= LexicalParseFlags.LanguageChange;
						}
					}
					break;
			}
			
			// Handle the new token
			this.token = language.CreateToken(startOffset, reader.Offset - startOffset, lexicalParseFlags | (matchType == MatchType.LooseMatch ? LexicalParseFlags.LooseMatch : LexicalParseFlags.None), this.parentToken, lexicalParseData);

			// See if we're looking ahead
			if (reader.HasStackEntries)
				lookAheadTokenStack.Add(this.token);
			else
				lastToken = this.token;
			
			// Store the language end offset
			if (this.token.HasFlag(LexicalParseFlags.LanguageChange) && !this.token.HasFlag(LexicalParseFlags.LanguageStart))
				languageEndOffset = Math.Min(this.token.EndOffset, languageEndOffset);

			return this.token;
		}
		
		/// <summary>
		/// Gets if the cursor is at the end of the character stream.
		/// </summary>
		/// <returns><b>true</b> if the cursor is at the end of the character stream; otherwise, <b>false</b>.</returns>
		public bool IsAtEnd {
			get {
				// Outside look-ahead, the end is reached at the language boundary, not only at the
				// end of the buffer.
				if (lastToken != null && !reader.HasStackEntries)
					return this.lastToken.EndOffset >= this.languageEndOffset;
				return reader.IsAtEnd;
			}
		}
		
		/// <summary>
		/// Merges all of the language transition nodes back into the root AST node.
		/// </summary>
		/// <returns>An <see cref="IAstNode" />.</returns>
		public IAstNode MergeLanguageTransitionNodes(IAstNode rootNode) {
			if (rootNode == null)
				return null;
			
			// Sort nodes
			this.languageTransitionNodes.SortByStartOffset();

			// Insert
			foreach (IAstNode languageTransitionNode in this.languageTransitionNodes) {
				// Make sure it has the right source key if it's a compilation unit
				if (languageTransitionNode is ICompilationUnit)
					((ICompilationUnit)languageTransitionNode).SourceKey = this.sourceKey;
				
				// If the node has a start offset, insert it into the node tree
				if (languageTransitionNode.HasStartOffset) {
					IAstNode parentNode = rootNode.FindNodeRecursive(languageTransitionNode.StartOffset);
					if (parentNode != null) {
						// Re-parent the node in case it exists somewhere else and let base classes setup encapsulation
						parentNode.ChildNodes.Add(languageTransitionNode, 1);
						
						// Mark the compilation unit that we have a node transition
						ICompilationUnit compilationUnit = (ICompilationUnit)languageTransitionNode.FindAncestor(typeof(ICompilationUnit));
						if (compilationUnit != null)
							compilationUnit.HasLanguageTransitions = true;
					}
				}

				// Check if we have a root compilation unit AND a merged compilation unit; in which case add the errors to the root
				if ((rootNode is ICompilationUnit) && (languageTransitionNode is ICompilationUnit) && ((ICompilationUnit)languageTransitionNode).HasErrors) {
					// Errors are copied into an array first, so adding to the root's list does not
					// change the collection being walked when the two are shared.
					SyntaxError[] errors = new SyntaxError[((ICompilationUnit)languageTransitionNode).SyntaxErrors.Count];
					((ICompilationUnit)languageTransitionNode).SyntaxErrors.CopyTo(errors, 0);
					foreach (SyntaxError error in errors)
						((ICompilationUnit)rootNode).SyntaxErrors.Add(error);
				}
			}
			
			return rootNode;
		}

		/// <summary>
		/// Performs a semantic parse on the specified root syntax language, maintaining the lexical state stack AND calling additional semantic parsers for other merged languages.
		/// </summary>
		/// <param name="rootLanguage">A reference to the root <see cref="MergableSyntaxLanguage" />.</param>
		/// <param name="reader">A reference to the <see cref="ITextBufferReader" /> to perform lexical and semantic parsing on.</param>
		/// <param name="sourceKey">The source key is typically used as the name of the AST root node.</param>
		/// <returns>An <see cref="IAstNode" /> that represents the root of a node tree, typically an <see cref="ICompilationUnit" />.</returns>
		public static object PerformSemanticParse(MergableSyntaxLanguage rootLanguage, ITextBufferReader reader, string sourceKey) {
			MergableLexicalParserManager lexicalParserManager = new MergableLexicalParserManager(reader, rootLanguage, sourceKey);
			// The root language drives the whole parse through this manager. Child languages reach
			// it through ProcessChildLanguage.
			object globalCompilationUnit = rootLanguage.PerformSemanticParse(lexicalParserManager);
			if (globalCompilationUnit is ICompilationUnit)
				((ICompilationUnit)globalCompilationUnit).SourceKey = sourceKey;
			if (globalCompilationUnit is IAstNode)
				globalCompilationUnit = lexicalParserManager.MergeLanguageTransitionNodes((IAstNode)globalCompilationUnit);
			return globalCompilationUnit;
		}
		
		/// <summary>
		/// Processes a child language by performing a lexical AND semantic parse, returning the next token.
		/// </summary>
		/// <param name="token">A reference to the language-containing token in which to begin the lexical AND semantic parse from.</param>
		/// <returns>An <see cref="IToken" />.</returns>
		public IToken ProcessChildLanguage(IToken token) {
			// Prepare
			this.useLastToken = true;
			this.languageEndOffset = reader.Length;

			// Perform semantic parse
			IAstNode astNode = null;
			if (token.Language is MergableSyntaxLanguage) {
				astNode = ((MergableSyntaxLanguage)token.Language).PerformSemanticParse(this) as IAstNode;
				if (astNode != null) {
					astNode.StartOffset = token.StartOffset;
				}
			}
			
			// Check whether the token was re-used
			if (this.lastToken == token)
				this.useLastToken = false;
			else {
				// Re-use the token that we were using before
				this.useLastToken = true;
				if (this.lastToken != null)
					this.lastToken.SetFlag(LexicalParseFlags.LanguageChange, false);
			}

			// Get the next token, which should use the current lexer state OR the first token in the lookaheads
			token = this.GetNextToken();
			this.languageEndOffset = reader.Length;

			// If we had an AST node, add it as a child of the AST node in which the language appears within
			if (astNode != null) {
				// The child node ends where the next token of the parent language starts.
				astNode.EndOffset = token.StartOffset;
				
				// Create a language transition AST node to wrap the one generated from the child language
				LanguageTransitionAstNode languageTransitionNode = new LanguageTransitionAstNode(astNode.TextRange);
				languageTransitionNode.ChildNodes.Add(astNode);
				this.languageTransitionNodes.Add(languageTransitionNode);
			}

			return token;
		}

		/// Gets the key defining the source of this parser.
		public string SourceKey {
			get { return sourceKey; }
		}

		/// <summary>
		/// Gets a reference to the <see cref="ITextBufferReader" /> being used.
		/// </summary>
		/// <value>A reference to the <see cref="ITextBufferReader" /> being used.</value>
		public ITextBufferReader TextBufferReader {
			get { return reader; }
		}
	}
}
