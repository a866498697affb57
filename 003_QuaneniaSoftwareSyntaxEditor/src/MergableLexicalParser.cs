namespace QuaneniaSoftware.SyntaxEditor {
	using System;
	using System.Collections;
	using System.Diagnostics;

	/// <summary>
	/// Implements a mergable lexical parser that supports lexical scopes.
	/// </summary>
	internal class MergableLexicalParser {

		// Stores the trace switch
		private static TraceSwitch traceSwitch = new TraceSwitch("MergablePushLexicalParserCoordinator", "QuaneniaSoftware.SyntaxEditor.MergablePushLexicalParserCoordinator", "Info");

		/// <summary>
		/// Writes the specified stack debug information.
		/// </summary>
		/// <param name="lexicalScopeStack">The lexical scope stack array list.</param> 
		/// <param name="lexicalStateStack">The lexical state stack array list.</param> 
		/// <param name="parentToken">The parent token reference.</param> 
		private void DebugStacks(ArrayList lexicalScopeStack, ArrayList lexicalStateStack, IToken parentToken) {
			// Writes each scope/state stack level and then the parent token chain to the trace
			// output, only when the switch is at verbose level. Both stacks are indexed together,
			// so they must have equal length.
			ILexicalScope lexicalScope;
			ILexicalState lexicalState;
			// Dump the stacks
			for (int i = 0; i < lexicalScopeStack.Count; i++) {
				lexicalScope = (ILexicalScope)lexicalScopeStack[i];
				lexicalState = (ILexicalState)lexicalStateStack[i];
				Trace.WriteLineIf(MergableLexicalParser.traceSwitch.TraceVerbose, String.Format("  Stack {0} : State: {1} {2}", i, lexicalState.Language.Key, lexicalState.Key));
				// Only dynamic scopes expose an end pattern group, so other scope types print just
				// their state line.
				if (lexicalScope is QuaneniaSoftware.SyntaxEditor.Addons.Dynamic.DynamicLexicalScope) {
					QuaneniaSoftware.SyntaxEditor.Addons.Dynamic.DynamicLexicalScope dynamicLexicalScope = (QuaneniaSoftware.SyntaxEditor.Addons.Dynamic.DynamicLexicalScope)lexicalScope;
					if (dynamicLexicalScope.EndLexicalPatternGroup != null)
						Trace.WriteLineIf(MergableLexicalParser.traceSwitch.TraceVerbose, String.Format("{0}Scope: {1}", new String(' ', 12), dynamicLexicalScope.EndLexicalPatternGroup.TokenKey));
				}
			}
			// Walks from the given token up to the root, printing keys on one line as "a -> b ->
			// ".
			if (parentToken != null) {
				// Dump the tokens up to the root
				while (parentToken != null) {
					Trace.WriteIf(MergableLexicalParser.traceSwitch.TraceVerbose, String.Format("{0} -> ", parentToken.Key));
					parentToken = parentToken.ParentToken;
				}
				Trace.WriteLineIf(MergableLexicalParser.traceSwitch.TraceVerbose, string.Empty);
			}
		}

		/// <summary>
		/// Performs the lexical parse preprocessing for a mergable language, identifying the points in the text range that need to be lexically parsed.
		/// </summary>
		/// <param name="document">A reference to the <see cref="Document" /> being parsed.</param>
		/// <param name="parseTextRange">A <see cref="TextRange" /> that indicates the region to parse.</param>
		/// <param name="lexicalParserLineLookBehind">The number of lines to backup from the first line in the parse text range and begin the lexical parse.</param>
		/// <param name="lexicalParserLineLookAhead">The number of lines to parse beyond the last line in the parse text range.</param>
		/// <param name="parseTarget">The target of the lexical parse.</param>
		/// <returns>A <see cref="TextRange" /> that indicates the actual text that was lexically parsed.</returns>
		/// <exception cref="ArgumentNullException"><i>document</i>, <i>parseTextRange</i>, or <i>parseTarget</i> is a null reference (<b>Nothing</b> in Visual Basic).</exception> 
		internal TextRange PerformLexicalParse(Document document, TextRange parseTextRange, int lexicalParserLineLookBehind, int lexicalParserLineLookAhead, ILexicalParseTarget parseTarget) {
			int startLineIndex;
			// The parse is line based. The range is widened to whole lines, LookBehind lines
			// earlier and LookAhead lines later, with both ends clamped to the document.
			int endLineIndex = document.Lines.IndexOf(parseTextRange.EndOffset);
			
			// Determine the parse start line index
			if (document.Lines[endLineIndex].Contains(parseTextRange.StartOffset))
				startLineIndex = Math.Max(0, endLineIndex - lexicalParserLineLookBehind);
			else
				startLineIndex = Math.Max(0, document.Lines.IndexOf(parseTextRange.StartOffset) - lexicalParserLineLookBehind);
			
			// Find offset data
			int startOffset = document.Lines[startLineIndex].StartOffset;
			// The +1 takes in the line terminator. For example, with a line ending at offset 49 in
			// a 50-character document, endOffset is Math.Min(50, 50) = 50.
			int endOffset = Math.Min(document.Length, document.Lines[Math.Min(document.Lines.Count - 1, endLineIndex + lexicalParserLineLookAhead)].EndOffset + 1);

			// Find the starting point for lexically parsing
			IToken apexAdherentToken = null;
			// A restart inside the document must resume at a token boundary, so the start moves
			// back to the start of the token covering it.
			if (startOffset > 0) {
				apexAdherentToken = document.Tokens.GetTokenAtOffset(startOffset);
				if (apexAdherentToken.StartOffset < startOffset)
					startOffset = apexAdherentToken.StartOffset;
			}
			
			// These grow to cover every token whose result differs from the stored one, and the
			// caller gets them back as the range actually changed.
			int changeOffset = parseTextRange.StartOffset;
			int changeEndOffset = parseTextRange.EndOffset;

			// Perform the lexical parse
			ITextBufferReader reader = new StringBuilderTextBufferReader(document.GetCoreTextBuffer(), 0, startOffset);
			bool stopParse = false;
			MergableSyntaxLanguage rootLanguage = (MergableSyntaxLanguage)document.Language;
			MergableSyntaxLanguage language = rootLanguage;
			MergableSyntaxLanguage lastLanguage = rootLanguage;
			LexicalParseFlags lastLexicalParseFlags = LexicalParseFlags.None;
			ITokenLexicalParseData lexicalParseData;
			LexicalParseFlags lexicalParseFlags;
			ArrayList lexicalScopeStack = new ArrayList();
			ILexicalState lexicalState;
			ArrayList lexicalStateStack = new ArrayList();
			MatchType matchType = MatchType.ExactMatch;
			IToken parentToken;
			int pendingLexicalScopeIndex = 0;
			int pendingLexicalStateIndex = 0;
			MergableSyntaxLanguage parseTargetLanguage = language;
			int tokenStartOffset;
			IToken token;
			IToken lastToken = null;
			int lastTokenLength = 0;
			
			// Rebuilds the scope and state stacks from the resume token's parent chain, innermost
			// first, so index 0 is always the current scope. This matches how the main loop
			// inserts at 0.
			if ((startOffset > 0) && (apexAdherentToken != null)) {
				language = (MergableSyntaxLanguage)apexAdherentToken.Language;
				lexicalState = apexAdherentToken.LexicalState;
				parentToken = apexAdherentToken.ParentToken;
				
				// Build stacks
				while (parentToken != null) {
					ILexicalScope scopeForStack;
					// A scope that switched state through a transition is restored as its child
					// scope and state, so parsing resumes inside the embedded language.
					if ((parentToken.LexicalScope != null) && (parentToken.LexicalScope.LexicalStateTransition != null))
						scopeForStack = parentToken.LexicalScope.LexicalStateTransition.ChildLexicalScope;
					else
						scopeForStack = parentToken.LexicalScope;
					lexicalScopeStack.Add(scopeForStack);
					if ((parentToken.LexicalScope != null) && (parentToken.LexicalScope.LexicalStateTransition != null))
						lexicalStateStack.Add(parentToken.LexicalScope.LexicalStateTransition.ChildLexicalState);
					else if (parentToken.DeclaringLexicalState.LexicalStateTransitionLexicalState != null)
						lexicalStateStack.Add(parentToken.DeclaringLexicalState.LexicalStateTransitionLexicalState);
					else
						lexicalStateStack.Add(parentToken.DeclaringLexicalState);
					parentToken = parentToken.ParentToken;
				}
				// The parent chain was used up while building the stacks, so the parent token is
				// reset to the resume token's parent.
				parentToken = apexAdherentToken.ParentToken;

				// Set the current lexical state based on the stack
				if (lexicalStateStack.Count > 0)
					lexicalState = (ILexicalState)lexicalStateStack[0];
				else
					lexicalState = rootLanguage.DefaultLexicalState;
				language = (MergableSyntaxLanguage)lexicalState.Language;
			} else {
				lexicalState = rootLanguage.DefaultLexicalState;
				parentToken = null;
			}

			parseTarget.OnPreParse(startOffset);

			while (!reader.IsAtEnd) {

				tokenStartOffset = reader.Offset;
				
				// Find a scope match
				lexicalParseData = null;
				lexicalParseFlags = LexicalParseFlags.None;
				pendingLexicalStateIndex = 0;
				// First checks for a scope end in enclosing scopes that belong to another
				// language, so an embedded language can be closed by its host's end pattern before
				// its own lexer runs.
				while (pendingLexicalStateIndex < lexicalStateStack.Count) {
					ILexicalScope lexicalScope = (ILexicalScope)lexicalScopeStack[pendingLexicalStateIndex];
					if ((lexicalScope.LexicalState == null) || (lexicalScope.LexicalState.Language != language)) {
						matchType = lexicalScope.IsScopeEnd(reader, ref lexicalParseData);
						if (matchType != MatchType.NoMatch) {
							lexicalParseFlags = LexicalParseFlags.ScopeEnd;
							break;
						}
					}
					// Ancestor checks stop at the first scope that disables them, which keeps an
					// outer end pattern from cutting into an inner scope.
					if ((lexicalParseData != null) || !lexicalScope.AncestorEndScopeCheckEnabled)
						break;
					pendingLexicalStateIndex++;
				}
				
				// Try a nested scope match
				if (lexicalParseData == null) {
					// pendingLexicalStateIndex is reused here as the child state index. Later code
					// depends on it still pointing at the matched child state.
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
						if ((lexicalScope.LexicalState == null) || (lexicalScope.LexicalState.Language != language))
							break;
						matchType = lexicalScope.IsScopeEnd(reader, ref lexicalParseData);
						if (matchType != MatchType.NoMatch)
							lexicalParseFlags = LexicalParseFlags.ScopeEnd;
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
						// A child state with a transition state is entered as a direct transition,
						// which switches to that state's language.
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
				
				// LanguageStart goes on the first token after a transition into a different
				// language.
				if (((lastLexicalParseFlags & LexicalParseFlags.DirectStateTransition) == LexicalParseFlags.DirectStateTransition) || ((lastLexicalParseFlags & LexicalParseFlags.ScopeStateTransitionStart) == LexicalParseFlags.ScopeStateTransitionStart)) {
					if (language != lastLanguage)
						lexicalParseFlags |= LexicalParseFlags.LanguageStart;
				}
				
				// Determine the parse lexical parse flags that we'll use for old scope end control
				lastLexicalParseFlags = lexicalParseFlags & (LexicalParseFlags.ScopeStart | LexicalParseFlags.ScopeEnd | LexicalParseFlags.DirectStateTransition | LexicalParseFlags.ScopeStateTransitionStart | LexicalParseFlags.ScopeStateTransitionEnd);
				// Closing the outermost scope, or a scope whose next outer state uses another
				// language, ends the embedded language. The previous token is flagged LanguageEnd
				// and sent again. When the same token also starts a language, the two cancel out.
				if ((lastLexicalParseFlags == LexicalParseFlags.ScopeEnd) || (lastLexicalParseFlags == LexicalParseFlags.ScopeStateTransitionEnd)) {
					if (lastToken != null) {
						if (pendingLexicalStateIndex == lexicalStateStack.Count - 1) {
							if (parseTargetLanguage != language) {
								if ((lexicalParseFlags & LexicalParseFlags.LanguageStart) == LexicalParseFlags.LanguageStart)
									lexicalParseFlags &= ~LexicalParseFlags.LanguageStart;
								else {
									lastToken.SetFlag(LexicalParseFlags.LanguageEnd, true);
									parseTarget.OnTokenParsed(lastToken, lastTokenLength);
								}
							}
						} else if (((ILexicalState)lexicalStateStack[pendingLexicalStateIndex + 1]).Language != language) {
							if ((lexicalParseFlags & LexicalParseFlags.LanguageStart) == LexicalParseFlags.LanguageStart)
								lexicalParseFlags &= ~LexicalParseFlags.LanguageStart;
							else {
								lastToken.SetFlag(LexicalParseFlags.LanguageEnd, true);
								parseTarget.OnTokenParsed(lastToken, lastTokenLength);
							}
						}
					}
				}
				
				// Store the last token's length
				lastTokenLength = reader.Offset - tokenStartOffset;
				
				// Handle the new token
				lastToken = language.CreateToken(tokenStartOffset, lastTokenLength, lexicalParseFlags | (matchType == MatchType.LooseMatch ? LexicalParseFlags.LooseMatch : LexicalParseFlags.None), parentToken, lexicalParseData);
				// A true result means the token differs from the stored one, so the changed range
				// grows to cover it.
				if (parseTarget.OnTokenParsed(lastToken, reader.Offset - tokenStartOffset)) {
					if (lastToken.StartOffset < changeOffset) 
						changeOffset = lastToken.StartOffset;
					if (reader.Offset > changeEndOffset) 
						changeEndOffset = reader.Offset;
				} else if (reader.Offset >= endOffset) {
					// Try to stop the lexical parse early
					token = lastToken.ParentToken;
					if (token == null)
						// There was no ancestor change token found, so stop parsing
						stopParse = true;
					else {
						if (token.StartOffset >= changeOffset) {
							while (token.ParentToken != null) {
								token = token.ParentToken;
								if (token.StartOffset < changeOffset )
									break;
							}
							if (token == null)
								// There was no ancestor containing the change offset, so stop parsing
								stopParse = true;
						} else
							// Stop parsing
							stopParse = true;
					}
				}

				// See if the lexical state changed and update if so
				switch (lexicalParseFlags) {
					case LexicalParseFlags.ScopeStart:
					case LexicalParseFlags.DirectStateTransition:
						parentToken = lastToken;
						// Uses the indices left by the nested match search. Both stacks grow at
						// index 0.
						lexicalState = lexicalState.ChildLexicalStates[pendingLexicalStateIndex];
					
						lexicalScopeStack.Insert(0, lexicalState.LexicalScopes[pendingLexicalScopeIndex]);
						lexicalStateStack.Insert(0, lexicalState);

						// If we entered a state transition using a scope, change the state into a language to be parsed using its own lexer
						if (lexicalParseFlags == LexicalParseFlags.DirectStateTransition) {
							lexicalState = lexicalState.LexicalStateTransitionLexicalState;
							lexicalStateStack[0] = lexicalState;
						}
						
						lastLanguage = language;
						language = (MergableSyntaxLanguage)lexicalState.Language;
						break;
					case LexicalParseFlags.ScopeEnd:
					case LexicalParseFlags.ScopeStateTransitionStart:
					case LexicalParseFlags.ScopeStateTransitionEnd:
						// Steps the parent token up once for each ancestor scope closed above the
						// matched one, then removes those levels together with the matched one.
						for (int i = 0; i < pendingLexicalStateIndex; i++)
							parentToken = parentToken.ParentToken;
						
						lexicalScopeStack.RemoveRange(0, pendingLexicalStateIndex + 1);
						lexicalStateStack.RemoveRange(0, pendingLexicalStateIndex + 1);
						
						switch (lexicalParseFlags) {
							case LexicalParseFlags.ScopeStateTransitionStart:
								lexicalState = lastToken.LexicalScope.LexicalStateTransition.ChildLexicalState;
								lexicalScopeStack.Insert(0, lastToken.LexicalScope.LexicalStateTransition.ChildLexicalScope);
								lexicalStateStack.Insert(0, lexicalState);
								break;
							case LexicalParseFlags.ScopeStateTransitionEnd:
								// The end of a transition scope is re-read in the outer state, so
								// the reader rewinds to the start of the token and the same text
								// is tokenized again.
								parentToken = parentToken.ParentToken;
								
								// Back up and resume lexical parsing using an earlier lexical state
								while (reader.Offset > lastToken.StartOffset)
									reader.ReadReverse();
								
								if (lexicalStateStack.Count > 0)
									lexicalState = (ILexicalState)lexicalStateStack[0];
								else
									lexicalState = rootLanguage.DefaultLexicalState;
								break;
							default:
								parentToken = parentToken.ParentToken;
								
								if (lexicalStateStack.Count > 0)
									lexicalState = (ILexicalState)lexicalStateStack[0];
								else
									lexicalState = rootLanguage.DefaultLexicalState;
								break;
						}
						lastLanguage = language;
						language = (MergableSyntaxLanguage)lexicalState.Language;
						break;
				}
				
				// Check if we're stopping the lexical parse early
				if (stopParse)
					break;
			}
			
			// Create a special end token
			if (reader.IsAtEnd) {
				lastToken = language.CreateDocumentEndToken(reader.Offset, lexicalState);
				parseTarget.OnTokenParsed(lastToken, 0);
			}
			
			parseTarget.OnPostParse();
			
			return new TextRange(changeOffset, changeEndOffset);
		}
	}
}
