using System;
using System.Windows.Forms;
using QuaneniaSoftware.SyntaxEditor.Addons.Dynamic;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Handles bracket highlighting within the <see cref="EditorView"/>.
	/// </summary>
	public class BracketHighlighting {

		private IToken bracketToken;
		private IToken matchingBracketToken;
		private EditorView view;

		/// <summary>
		/// Initializes a new instance of the <see cref="BracketHighlighting"/> class.
		/// </summary>
		internal BracketHighlighting(EditorView view) {
			this.view = view;
		}

		/// <summary>
		/// Clears any bracket highlighting.
		/// </summary>
		internal void ClearHighlights() {
			// Each highlighted token's range is invalidated and repainted before the field is
			// cleared, so stale highlight paint is removed.
			if (this.bracketToken != null) {
				int index = view.SyntaxEditor.Document.Tokens.IndexOf(this.bracketToken.StartOffset);
				view.Invalidate(new TextRange(this.bracketToken.StartOffset, view.SyntaxEditor.Document.Tokens.GetTokenEndOffset(index)));
				this.bracketToken = null;
				view.SyntaxEditor.Update();
			}

			if (this.matchingBracketToken != null) {
				int index = view.SyntaxEditor.Document.Tokens.IndexOf(this.matchingBracketToken.StartOffset);
				view.Invalidate(new TextRange(this.matchingBracketToken.StartOffset, view.SyntaxEditor.Document.Tokens.GetTokenEndOffset(index)));
				this.matchingBracketToken = null;
				view.SyntaxEditor.Update();
			}
		}

		/// <summary>
		/// Searches backward for matching <see cref="DynamicToken"/> objects.
		/// </summary>
		internal DynamicToken SearchBackwardForMatchingDynamicBracket(TokenCollection tokens, int tokenIndex, LexicalPatternGroup startBracketPatternGroup, DynamicToken endBracket) {
			// Setup the match count
			int matchCount = 1;

			DynamicToken previousToken = tokens[tokenIndex] as DynamicToken;
			while (tokenIndex > 0) {
				// Get next token
				previousToken = tokens[--tokenIndex] as DynamicToken;

				// Check for DynamicToken
				if (previousToken != null) {
					// Check for another end bracket
					if (previousToken.LexicalPatternGroup == startBracketPatternGroup) {
						matchCount--;
						if (matchCount == 0) return previousToken;
					}
					else if (previousToken.LexicalPatternGroup == endBracket.LexicalPatternGroup)
						matchCount++;
					// A depth below zero means brackets are unbalanced, so no match is given.
					if (matchCount < 0) return null;	// No match
				}
			}

			// Not found
			return null;
		}

		/// <summary>
		/// Searches forward for matching <see cref="DynamicToken"/> objects.
		/// </summary>
		internal DynamicToken SearchForwardForMatchingDynamicBracket(TokenCollection tokens, int tokenIndex, DynamicToken startBracket, LexicalPatternGroup endBracketPatternGroup) {
			// Setup the match count
			int matchCount = 1;

			DynamicToken nextToken = tokens[tokenIndex] as DynamicToken;
			while (tokenIndex < tokens.Count - 1) {
				// Get next token
				nextToken = tokens[++tokenIndex] as DynamicToken;

				// Check for DynamicToken
				if (nextToken != null) {
					// Check for another end bracket
					if (nextToken.LexicalPatternGroup == endBracketPatternGroup) {
						matchCount--;
						if (matchCount == 0) return nextToken;
					}
					else if (nextToken.LexicalPatternGroup == startBracket.LexicalPatternGroup)
						matchCount++;
					if (matchCount < 0) return null;	// No match
				}
			}

			// Not found
			return null;
		}

		/// <summary>
		/// Sets the appropriate internal local with the specified token.
		/// </summary>
		/// <param name="isMatchingToken">Whether the token to set is the matching token.</param>
		/// <param name="oldToken">The old token.</param>
		/// <param name="newToken">The new token.</param>
		/// <param name="newTokenIndex">The index of the new token if it's within the collection; otherwise, -1.</param>
		private void SetBracketToken(bool isMatchingToken, IToken oldToken, IToken newToken, int newTokenIndex) {
			// The old range is repainted before the new one is drawn, so both changes appear even
			// when the two tokens overlap.
			bool hasUpdated = false;
			TokenCollection tokens = view.SyntaxEditor.Document.Tokens;

			if (oldToken != null) {
				int index = tokens.IndexOf(oldToken.StartOffset);
				view.Invalidate(new TextRange(oldToken.StartOffset, tokens.GetTokenEndOffset(index)));
				hasUpdated = true;
			}

			if (isMatchingToken)
				this.matchingBracketToken = newToken;
			else
				this.bracketToken = newToken;

			if (hasUpdated) view.SyntaxEditor.Update();

			if (newToken != null) {
				// -1 means the caller does not know the index, so it is looked up by start offset.
				if (newTokenIndex == -1) newTokenIndex = tokens.IndexOf(newToken.StartOffset);
				view.Invalidate(new TextRange(newToken.StartOffset, tokens.GetTokenEndOffset(newTokenIndex)));
				view.SyntaxEditor.Update();
			}
		}

		/// <summary>
		/// Updates bracket highlighting based on the current selection.
		/// </summary>
		internal void UpdateHighlightsFromSelection() {
			// Highlighting applies only to a caret with no selection and not in virtual space past
			// line end; otherwise all highlights are cleared.
			if ((!view.IsEditPositionVirtual(view.Selection.EndEditPosition, false)) && (view.Selection.Length == 0)) {
				TokenCollection tokens = view.SyntaxEditor.Document.Tokens;
				int selectionOffset = view.Selection.EndOffset;
				int tokenIndex = tokens.IndexOf(selectionOffset);
				IToken token = tokens[tokenIndex];

				// Get the base state of the machine
				bool setHighlights = false;
				IToken matchToken = null;

				DynamicToken dynToken = token as DynamicToken;
				LexicalPatternGroup startBracketPatternGroup = (dynToken != null ? dynToken.LexicalPatternGroup : null);

				bool useExclusiveStart = true;
				bool useExclusiveEnd = true;
				// In exclusive mode a bracket counts only when the caret touches it from outside:
				// just after an end bracket or just before a start bracket.
				if (!view.SyntaxEditor.BracketHighlightingInclusive) {
					useExclusiveStart = (view.Selection.EndOffset == tokens.GetTokenEndOffset(tokenIndex));
					useExclusiveEnd = (view.Selection.EndOffset == token.StartOffset);
				}
				// Either a paired token, matched by the text stream, or a DynamicToken whose
				// pattern group names a start or end bracket, matched by the depth searches below.
				if ((useExclusiveStart && token.IsPairedEnd) || (useExclusiveEnd && token.IsPairedStart) || (startBracketPatternGroup != null) && ((useExclusiveStart && (startBracketPatternGroup.StartBracket != null)) || (useExclusiveEnd && (startBracketPatternGroup.EndBracket != null)))) {
					// Get an iterator
					TextStream iterator = view.SyntaxEditor.Document.GetTextStream(selectionOffset);

					// Check to see if the token mathes
					if (useExclusiveStart && token.IsPairedEnd) {
						if (iterator.GoToPreviousMatchingToken(token))
							matchToken = iterator.Token;
					}
					else if (useExclusiveEnd && token.IsPairedStart) {
						if (iterator.GoToNextMatchingToken(token))
							matchToken = iterator.Token;
					}
					else if (startBracketPatternGroup.StartBracket != null)
						matchToken = SearchBackwardForMatchingDynamicBracket(tokens, tokenIndex, startBracketPatternGroup.StartBracket, (DynamicToken)token);
					else
						matchToken = SearchForwardForMatchingDynamicBracket(tokens, tokenIndex, (DynamicToken)token, startBracketPatternGroup.EndBracket);
					
					// Need to set the highlights
					setHighlights = true;
				}

				// Check for being between two tokens that could both highlight
				if ((!setHighlights) && (selectionOffset > 0) && (!tokens.TokenContains(tokenIndex, selectionOffset - 1))) {
					// Move to the token immediately preceding the caret
					selectionOffset--;
					// Relative lookup starts from the current index; -1 means no token holds the
					// previous offset.
					tokenIndex = tokens.IndexOfRelative(tokenIndex, selectionOffset);
					if (tokenIndex != -1) {
						token = tokens[tokenIndex];

						dynToken = token as DynamicToken;
						startBracketPatternGroup = (dynToken != null ? dynToken.LexicalPatternGroup : null);

						useExclusiveStart = true;
						useExclusiveEnd = true;
						if (!view.SyntaxEditor.BracketHighlightingInclusive) {
							useExclusiveStart = (view.Selection.EndOffset == tokens.GetTokenEndOffset(tokenIndex));
							useExclusiveEnd = (view.Selection.EndOffset == token.StartOffset);
						}
						if ((useExclusiveStart && token.IsPairedEnd) || (useExclusiveEnd && token.IsPairedStart) || (startBracketPatternGroup != null) && ((useExclusiveStart && (startBracketPatternGroup.StartBracket != null)) || (useExclusiveEnd && (startBracketPatternGroup.EndBracket != null)))) {
							// Get an iterator
							TextStream iterator = view.SyntaxEditor.Document.GetTextStream(selectionOffset);

							// Check to see if the token mathes
							if (useExclusiveStart && token.IsPairedEnd) {
								if (iterator.GoToPreviousMatchingToken(token))
									matchToken = iterator.Token;
							}
							else if (useExclusiveEnd && token.IsPairedStart) {
								if (iterator.GoToNextMatchingToken(token))
									matchToken = iterator.Token;
							}
							else if (startBracketPatternGroup.StartBracket != null)
								matchToken = SearchBackwardForMatchingDynamicBracket(tokens, tokenIndex, startBracketPatternGroup.StartBracket, (DynamicToken)token);
							else
								matchToken = SearchForwardForMatchingDynamicBracket(tokens, tokenIndex, (DynamicToken)token, startBracketPatternGroup.EndBracket);
							
							// Need to set the highlights
							setHighlights = true;
						}
					}
				}

				// Set override if needed
				if (!setHighlights) token = null;
		
				// Handlers may replace either token before it is applied.
				EditorViewBracketHighlightingEventArgs e = new EditorViewBracketHighlightingEventArgs(this.view, token, matchToken);
				view.SyntaxEditor.RaiseViewBracketHighlightingUpdateEvent(e);

				// Make sure the view and syntax state are updated
				if (this.bracketToken != e.BracketToken) {
					// The known index is passed only when the handler kept the found token; a
					// different token must be looked up.
					if (e.BracketToken == token) 
						SetBracketToken(false, this.bracketToken, e.BracketToken, tokenIndex);
					else
						SetBracketToken(false, this.bracketToken, e.BracketToken, -1);
				}
				if (this.matchingBracketToken != e.MatchingBracketToken)
					SetBracketToken(true, this.matchingBracketToken, e.MatchingBracketToken, -1);
			}
			else
				ClearHighlights();
		}

		/// <summary>
		/// Gets the token that represents the bracket that that matches the current position.
		/// </summary>
		public IToken BracketToken {
			get { return this.bracketToken; }
		}

        public bool IsHighlightedBracket(IToken token)
        {
            if (token == matchingBracketToken)
                return true;
            if (token == bracketToken)
                return true;
            return false;
        }
		/// <summary>
		/// Gets the token that represents the matching bracket if the current position is a bracket.
		/// </summary>
		public IToken MatchingBracketToken {
			get { return this.matchingBracketToken; }
		}
	}
}
