/*
 * Extends the selection from the bracket at or just before the caret to its matching bracket. If
 * the token at the selection end is not a highlighted bracket, it looks at the token just before
 * it. For a highlighted bracket it uses the match the bracket highlighter already found.
 * Otherwise, when bracket highlighting is not inclusive, it searches the text stream for the
 * match.
 */
namespace QuaneniaSoftware.SyntaxEditor.Commands {

	/// <summary>
	/// Represents a command to select to the matching bracket.
	/// </summary>
	/// <seealso cref="SelectToMatchingBracketCommand" />
	/// <seealso cref="OpenScopeCommand" />
	/// <seealso cref="CloseScopeCommand" />
	public class SelectToMatchingBracketCommand : EditCommand {

		/// <summary>
		/// Executes the command.
		/// </summary>
		public override void Execute(EditCommandContext context) {
			TokenCollection tokens = context.Document.Tokens;
			BracketHighlighting bracketHighlighting = context.View.BracketHighlighting;

			int offset = context.View.Selection.EndOffset;
			int tokenIndex = context.Document.Tokens.IndexOf(offset);
			IToken token = context.Document.Tokens[tokenIndex];
			bool goneBack = false;

			// When the caret sits just after a bracket, the token at the caret is the one that
			// follows it. So the previous token is used instead, and goneBack records this so the
			// later branch can undo it.
			if ((!bracketHighlighting.IsHighlightedBracket(token)) && (offset > 0)) {
				if (!context.Document.Tokens.TokenContains(tokenIndex, offset - 1)) {
					token = context.Document.Tokens[--tokenIndex];
					goneBack = true;
				}
			}

			if (bracketHighlighting.IsHighlightedBracket(token)) {
				// A highlighted bracket with no known match leaves the selection unchanged.
				if (bracketHighlighting.MatchingBracketToken == null) return;
				if (token.IsPairedStart) {
					tokenIndex = context.Document.Tokens.IndexOf(bracketHighlighting.MatchingBracketToken.StartOffset);
					context.Selection.SelectRange(new TextRange(token.StartOffset, tokens.GetTokenEndOffset(tokenIndex)));
				}
				else {
					// For a closing bracket the range runs backwards, from the closing bracket's
					// end to the opening bracket's start.
					context.Selection.SelectRange(new TextRange(tokens.GetTokenEndOffset(tokenIndex), bracketHighlighting.MatchingBracketToken.StartOffset));
				}
			}
			else {
				if ((!context.SyntaxEditor.BracketHighlightingInclusive) && (!bracketHighlighting.IsHighlightedBracket(token))) {
					// Adjust the token index if we have backed up
					if (goneBack) token = context.Document.Tokens[++tokenIndex];

					if (token.IsPairedEnd) {
						TextStream stream = context.Document.GetTextStream(offset);
						if (stream.GoToPreviousMatchingToken(token)) {
							context.Selection.SelectRange(new TextRange(tokens.GetTokenEndOffset(tokenIndex), stream.Token.StartOffset));
						}
					}
					else {
						// Try moving forward
						if (goneBack) {
							// Only the token before the caret is tried as an opening bracket, and
							// the search starts at offset - 1.
							token = context.Document.Tokens[--tokenIndex];

							if (token.IsPairedStart) {
								TextStream stream = context.Document.GetTextStream(offset - 1);
								if (stream.GoToNextMatchingToken(token)) {
									context.Selection.SelectRange(new TextRange(token.StartOffset, tokens.GetTokenEndOffset(stream.TokenIndex)));
								}
							}
						}
					}
				}
			}
		}
	}
}
