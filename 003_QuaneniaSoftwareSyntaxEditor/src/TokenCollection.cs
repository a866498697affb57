using System;
using System.Collections;
namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// Represents a special collection containing tokens.
	/// </summary>
	public class TokenCollection : ReadOnlyCollectionBase, ILexicalParseTarget {

		private ArrayList deletedTokens = new ArrayList();	// The collection of tokens that were deleted
		private int count;					// The number of tokens in this collection
		private int currentParseIndex;		// The collection index of the token being parsed
		private Document document;			// The document that owns this collection

		/// <summary>
		/// Initializes a new instance of the <c>TokenCollection</c> class.
		/// </summary>
		internal TokenCollection(Document document) {
			this.document = document;
			Clear();
		}

		#region ILexicalParseTarget Interface Implementation

		/// <summary>
		/// Invoked after parsing has finished.
		/// </summary>
		void ILexicalParseTarget.OnPostParse() {
		}

		/// <summary>
		/// Invoked when parsing is starting.
		/// </summary>
		/// <param name="startOffset">The offset at which parsing is starting.</param>
		void ILexicalParseTarget.OnPreParse(int startOffset) {
			currentParseIndex = IndexOf(startOffset);
		}

		/// <summary>
		/// Invoked when a token has been parsed.
		/// Returns a value indicating if the token was accepted.
		/// </summary>
		/// <param name="newToken">The newly parsed token.</param>
		/// <param name="length">The length of the parsed data.</param>
		bool ILexicalParseTarget.OnTokenParsed(IToken newToken, int length) {
			
			// Set first token of index
			IToken currentToken;
			int currentTokenIndex = currentParseIndex;
			
			// Verify that the token starts at or in the token at currentParseIndex
			// Otherwise, since tokens can be split upon insertion, the current index can be off a bit
			if (TokenContains(currentTokenIndex, newToken.StartOffset)) {
				currentToken = this[currentTokenIndex];
			}
			else if ((currentTokenIndex > 0) && (TokenContains(currentTokenIndex - 1, newToken.StartOffset))) {
				currentToken = this[--currentTokenIndex];
			}
			else {
				currentTokenIndex = IndexOf(newToken.StartOffset);
				currentToken = this[currentTokenIndex];
			}

			// The next parsed token is expected to fall at the following index; the checks above
			// correct this guess when splits have shifted indexes.
			currentParseIndex = currentTokenIndex + 1;

			// If the token starts after the end of the current token (i.e. there is whitespace in between the tokens...)
			if (newToken.StartOffset != currentToken.StartOffset) {
				// Increase the length
				length += newToken.StartOffset - currentToken.StartOffset;
				// Move the start offset to be the end of the last token
				newToken.StartOffset = currentToken.StartOffset;
			}

			// Lengths here come from neighbouring start offsets, not from IToken.Length, so a
			// token's extent is always defined by where the next token begins.
			if (length == GetTokenLength(currentTokenIndex)) {
				// Verify that the tokens differ before aborting lexical parsing and possibly repainting
				if (currentToken.ParseDataEquals(newToken)) {
					// Returning false tells the lexer that the existing tokens already match, so
					// parsing can stop here.
					return false;
				}
				else {
					if (document.DeletedTokenTrackingEnabled) deletedTokens.Add(InnerList[currentTokenIndex]);
					InnerList[currentTokenIndex] = newToken;
					return true;
				}
			}
			else if (length < GetTokenLength(currentTokenIndex)) {
				// A shorter new token keeps the tail of the old one as a separate token, which the
				// lexer will visit next through currentParseIndex.
				Split(currentTokenIndex, length);
				InnerList[currentTokenIndex] = newToken;
				return true;
			}

			// We don't have to worry about the case where the token already equals the new token, since only the offset will change
			if (document.DeletedTokenTrackingEnabled) deletedTokens.Add(InnerList[currentTokenIndex]);
			InnerList[currentTokenIndex] = newToken;

			int nextTokenIndex = currentTokenIndex;
			// If the next index occurs after a few tokens, get it quickly, otherwise, use IndexOfRelative
			if (!TokenContains(currentTokenIndex, newToken.StartOffset + length - 1)) {
				// For a nearby end offset a linear walk from the current index is used; otherwise
				// a binary search over the whole list.
				if (Math.Abs(this[currentTokenIndex].StartOffset - (newToken.StartOffset + length - 1)) < 50) {
					// Get token relative
					nextTokenIndex = IndexOfRelative(currentTokenIndex, newToken.StartOffset + length - 1);
				}
				else {
					// Get token from start
					nextTokenIndex = IndexOf(newToken.StartOffset + length - 1);
				}
			}

			// If any tokens lie between the tokens being merged
			if (currentTokenIndex + 1 < nextTokenIndex) {
				// Remove them
				if (document.DeletedTokenTrackingEnabled) {
					// Tokens are removed one at a time only so each can be recorded for
					// repainting; without tracking, a single RemoveRange is used.
					while (currentTokenIndex + 1 < nextTokenIndex) {
						deletedTokens.Add(this[currentTokenIndex + 1]);
						InnerList.RemoveAt(currentTokenIndex + 1);
						--nextTokenIndex;
					}
				} else {
					InnerList.RemoveRange(currentTokenIndex + 1, nextTokenIndex - (currentTokenIndex + 1));
				}
			}

			// After the removals the token whose range holds the new token's end sits right after
			// it.
			nextTokenIndex = currentTokenIndex + 1;
			IToken nextToken = this[nextTokenIndex];

			// Verify whether to merge with next token, to avoid unnecessary painting
			if ((nextToken.StartOffset + GetTokenLength(nextTokenIndex)) == (newToken.StartOffset + length)) {
				if (document.DeletedTokenTrackingEnabled) deletedTokens.Add(this[nextTokenIndex]);
				InnerList.RemoveAt(nextTokenIndex);
			}
			else {
				// Otherwise the following token keeps its end offset and its start moves to the
				// new token's end. Length must be computed before StartOffset changes, since
				// EndOffset depends on it.
				nextToken.Length = nextToken.EndOffset - (newToken.StartOffset + length);
				nextToken.StartOffset = newToken.StartOffset + length;
			}

			// The cached count must follow every change to InnerList, because all length and
			// containment helpers read it.
			count = InnerList.Count;
			return true;
		}

		#endregion // ILexicalParseTarget Interface Implementation

		/// <summary>
		/// Clears all tokens from the collection.
		/// </summary>
		internal void Clear() {
			deletedTokens.Clear();
			// Tokens discarded by a reset are recorded so views can repaint the lines they
			// covered.
			if (document.DeletedTokenTrackingEnabled) deletedTokens.AddRange(InnerList);
			InnerList.Clear();
			// An empty document gets no invalid token, only the end token, so the list is never
			// empty and its last item is always the document end token.
			if (document.Length > 0) InnerList.Add(document.Language.CreateInvalidToken(0, document.Length, document.Language.DefaultLexicalState));
			InnerList.Add(document.Language.CreateDocumentEndToken(document.Length, document.Language.DefaultLexicalState));
			count = InnerList.Count;
		}

		/// <summary>
		/// Increments all token offsets by the specified delta.
		/// </summary>
		/// <param name="startIndex">The starting index.</param>
		/// <param name="offsetDelta">The offset amount to increment by.</param>
		internal void IncrementOffsets(int startIndex, int offsetDelta) {
			if (offsetDelta == 0) return;
			for (int i = startIndex; i < count; i++)
				this[i].StartOffset = this[i].StartOffset + offsetDelta;
		}
		
		/// <summary>
		/// Invoked when the document's text has changed.
		/// </summary>
		/// <param name="e">An event arguments object containing event information.</param>
		internal void NotifyDocumentTextChanged(DocumentModificationEventArgs e) {
			// If lexical parse is disabled, simply need to make token collection contain valid tokens
			if (!document.LexicalParsingEnabled) {
				Clear();
				return;
			}

			deletedTokens.Clear();
			int index = IndexOf(e.Modification.StartOffset);
			bool previousTokenSplit = false;
			// True when the change starts inside a token rather than on its boundary; such a token
			// is split or shortened instead of shifted.
			bool currentTokenSplit = (this[index].StartOffset != e.Modification.StartOffset);
			bool nextTokenSplit = true;
			int lengthDelta = e.Modification.LengthDelta;

			// Is this a document reset operation
			if (e.Modification.HasFlag(DocumentModificationFlags.TextReplacement)) {
				previousTokenSplit = true;
				// Start fresh
				Clear();
				return;
			}
			// Is a deletion operation
			else if (e.Modification.HasFlag(DocumentModificationFlags.Delete)) {
				// We want to support tokens deleted/left split on free space [empty tokens] so we program defensively to solve this
				int invalidEndIndex = IndexOf(e.Modification.DeletionEndOffset - 1);

				// The following must come before altering any offsets
				if (invalidEndIndex < count - 1) {
					// Decided before offsets change: the token after the deleted range is split
					// unless it starts exactly at the deletion end.
					nextTokenSplit = this[invalidEndIndex + 1].StartOffset != e.Modification.DeletionEndOffset;
				}
				else {
					// When the deletion reaches the last token, the split depends on whether text
					// remains after the deletion end.
					nextTokenSplit = e.Modification.DeletionEndOffset != document.Length;
				}

				// Delete token
				if (index == invalidEndIndex) {	// Falls inside a single token
					// The deletion covers exactly one whole token, so that token is removed
					// outright.
					if ((!currentTokenSplit) && (!nextTokenSplit)) {
						// Completely remove text range
						if (document.DeletedTokenTrackingEnabled) deletedTokens.Add(this[index]);
						InnerList.RemoveAt(index);
						count = InnerList.Count;
					}
					else if ((currentTokenSplit) && (nextTokenSplit) && (e.Modification.HasFlag(DocumentModificationFlags.Insert))) {
						// This is a replace operation [delete then insert]
						previousTokenSplit = true;
						// Split at start of text range
						Split(index, e.Modification.StartOffset - this[index].StartOffset);
					}
					else {
						IToken currentToken = this[index];
						// A deletion starting at the token's start leaves the token starting at
						// the modification offset, so it must be shifted only by the inserted
						// length further below.
						if (!currentTokenSplit) previousTokenSplit = true;
						currentToken.Length -= e.Modification.DeletedText.Length;
					}
				}
				else {	// Spans multiple tokens (empty tokens, merged tokens)
					// Arrange invalid tokens as top and bottom indexes, both inclusive
					int topInvalidIndex = index;
					int bottomInvalidIndex = invalidEndIndex;
					if (currentTokenSplit) {
						// Contract top invalid index
						IToken topInvalidToken = this[index];
						// The top token keeps only the text before the deletion.
						topInvalidToken.Length = e.Modification.StartOffset - topInvalidToken.StartOffset;
						topInvalidIndex++;
					}
					if (nextTokenSplit) {
						// Contract bottom invalid index
						IToken bottomInvalidToken = this[invalidEndIndex];
						// The bottom token keeps only the text after the deletion and now starts
						// at the old deletion end; later offset shifting moves it into place.
						bottomInvalidToken.Length -= e.Modification.DeletionEndOffset - bottomInvalidToken.StartOffset;
						bottomInvalidToken.StartOffset = e.Modification.DeletionEndOffset;
						bottomInvalidIndex--;
					}
					// Remove all tokens in between
					if (topInvalidIndex <= bottomInvalidIndex) {
						if (document.DeletedTokenTrackingEnabled) {
							for (int i = topInvalidIndex; i <= bottomInvalidIndex; i++) deletedTokens.Add(this[i]);
						}
						// Whole tokens inside the deleted range go; the top and bottom are
						// excluded when they were kept in part.
						InnerList.RemoveRange(topInvalidIndex, bottomInvalidIndex - topInvalidIndex + 1);
						count = InnerList.Count;
					}
				}
			}
			// Must be an insert operation without a delete operation
			else if ((currentTokenSplit) && (e.Modification.HasFlag(DocumentModificationFlags.Insert))) {
				// Split at start of text range
				Split(index, e.Modification.StartOffset - this[index].StartOffset);
			}

			// Set the first index [the index in the middle of the text range [never include text range's end index]]
			int firstIndex = index + (currentTokenSplit ? 1 : 0);

			// We now want to reparse after the invalid text region

			// If inserting, insert a new token for the text range
			if (e.Modification.HasFlag(DocumentModificationFlags.Insert)) {
				// The inserted text becomes one invalid token in the default state for the lexer
				// to reparse.
				InnerList.Insert(firstIndex, document.Language.CreateInvalidToken(e.Modification.StartOffset, e.Modification.InsertionEndOffset - e.Modification.StartOffset, document.Language.DefaultLexicalState));
				count = InnerList.Count;
				firstIndex++;
			}

			// If the token following the text range starts at the modification start, shift it only by the inserted length
			if ((previousTokenSplit) && (firstIndex < count)) {
				// This token already sits at the modification start, so adding the full length
				// delta would subtract the deleted length twice.
				this[firstIndex++].StartOffset += e.Modification.InsertedText.Length;
			}

			// Increment offsets
			IncrementOffsets(firstIndex, lengthDelta);
		}

		/// <summary>
		/// Print the collection of tokens to the trace output.
		/// </summary>
		/// <remarks>
		/// To turn on tracing, open the .exe.config file and make sure that the trace switches, trace listeners, etc. are setup correctly.
		/// </remarks>
		internal void PrintCollection() {
			int lastEOffset = 0;
			System.Diagnostics.Trace.WriteLine("--- TOKEN COLLECTION " + new String('-', 50));
			for (int i = 0; i < count; i++) {
				IToken token = this[i];
				if (token.IsDocumentEnd) {
					System.Diagnostics.Trace.WriteLine(String.Format("{0:d5}-{0:d5}: Key={1}, {2}", token.StartOffset, token.Key, "<End of Document>"));
				}
				else {
					if ((GetTokenLength(i) <= 0)) {
						System.Diagnostics.Trace.WriteLine("Error: The token must be a length greater than 0.");
						break;
					}
					System.Diagnostics.Trace.WriteLine(String.Format("{0:d5}-{1:d5}: Key={2}, {3}", token.StartOffset, this[i + 1].StartOffset - 1, token.Key, document.GetSubstring(token.StartOffset, GetTokenLength(i), LineTerminator.Newline).Replace("\n", " {\\n}")));
				}
				// Each token must start where the previous one ended; any gap or overlap means the
				// list is out of sync with the document.
				if (token.StartOffset != lastEOffset) {
					System.Diagnostics.Trace.WriteLine("Error: The sequence of tokens is corrupt.");
					break;
				}
				lastEOffset = GetTokenEndOffset(i);
			}
			System.Diagnostics.Trace.WriteLine("--- TOKEN COLLECTION END " + new String('-', 52));
		}

		/// <summary>
		/// Splits the token at the specified index.
		/// The token at the specified index will be shortened, and a new token will be created and added.
		/// </summary>
		/// <param name="index">The zero-based index of the token to split.</param>
		/// <param name="length">The length in characters of the first token.</param>
		private void Split(int index, int length) {
			IToken sourceToken = this[index];
			// The clone takes the remainder, so the two pieces together cover the original range.
			// E.g. splitting start 20, length 8 at 3 gives 20..23 and 23..28.
			IToken newToken = sourceToken.Clone(sourceToken.StartOffset + length, sourceToken.Length - length);
			InnerList.Insert(index + 1, newToken);
			count = InnerList.Count;
			sourceToken.Length = length;
		}

		/// <summary>
		/// Copies the elements of the <c>TokenCollection</c> into a new <see cref="IToken"/> array.
		/// </summary>
		/// <returns>An <see cref="IToken"/> array containing copies of the elements of the <c>TokenCollection</c>.</returns>
		internal IToken[] ToArray() {
			return (IToken[])InnerList.ToArray(typeof(IToken));
		}

		/// <summary>
		/// Gets a list of <see cref="IToken"/>s that are scheduled to be deleted.
		/// </summary>
		/// <value>An object implementing the <see cref="IList"/> interface and containing a recordset of tokens scheduled to be deleted.</value>
		/// <remarks>If lexical parsing triggers a change to repaint, the paint tokens key and the deleted tokens list key can be compared
		/// to determine which view lines need to be invalidated.</remarks>
		public IList DeletedTokens {
			get { return deletedTokens; }
		}

		/// <summary>
		/// Gets the document that owns this token collection.
		/// </summary>
		/// <value>The <see cref="Document"/> that owns this token collection.</value>
		public Document Document {
			get { return document; }
		}

		/// <summary>
		/// Returns the token surrounding the specified offset.
		/// </summary>
		/// <param name="offset">The offset to retrieve the token at.</param>
		public IToken GetTokenAtOffset(int offset) {
			return this[IndexOf(offset)];
		}

		/// <summary>
		/// Gets the end offset of the token at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index of the token.</param>
		/// <returns>The end offset (exclusive) of the token at the specified index.</returns>
		public int GetTokenEndOffset(int index) {
			// The last token is the document end token, whose end is the document length.
			if (index < count - 1) return this[index + 1].StartOffset;
			else return document.Length;
		}

		/// <summary>
		/// Gets the length of the token at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index of the token.</param>
		/// <returns>The length of the token at the specified index.</returns>
		public int GetTokenLength(int index) {
			// The document end token always has length zero.
			if (index < count - 1) return this[index + 1].StartOffset - this[index].StartOffset;
			else return 0;
		}

		/// <summary>
		/// Gets the <see cref="TextRange"/> of the token at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index of the token.</param>
		/// <returns>The <see cref="TextRange"/> of the token at the specified index.</returns>
		public TextRange GetTokenTextRange(int index) {
			if (index < count - 1) return new TextRange(this[index].StartOffset, this[index + 1].StartOffset);
			else return new TextRange(document.Length);
		}

		/// <summary>
		/// Returns the index of the token surrounding the specified offset.
		/// </summary>
		/// <param name="offset">The offset to retrieve the token at.</param>
		public int IndexOf(int offset) {
			int minIndex = 0;
			int maxIndex = count - 1;
			// With a single token, only the document end token, every offset maps to it.
			if (minIndex == maxIndex) return minIndex;		// Can't estimate equality
			else if (offset <= 0) return 0;
			else if (maxIndex == -1) return 0;
			else if (offset >= this[maxIndex].StartOffset) {
				return maxIndex;
			}
			else {
				int index;
				while (minIndex < maxIndex) {
					index = (maxIndex + minIndex) / 2;
					if (offset < this[index].StartOffset)
						maxIndex = index - 1;
					else if (offset > this[index].StartOffset)
						minIndex = index + 1;
					else
						return index;
				}
			}
			// The search can stop one past the token that holds the offset; stepping back picks
			// the token whose start is at or before it.
			return minIndex - ((this[minIndex].StartOffset > offset) ? 1 : 0);
		}

		/// <summary>
		/// Returns the index of a <see cref="IToken"/> of the token surrounding the specified offset, starting from the index of existing token specified.
		/// </summary>
		/// <param name="tokenIndex">The index of the <see cref="IToken"/> to start from.</param>
		/// <param name="offset">The offset to retrieve the token at.</param>
		/// <returns>The index of the token surrounding the specified offset or -1 if the index or offset is less than 0.</returns>
		public int IndexOfRelative(int tokenIndex, int offset) {
			// Walks one token at a time from tokenIndex, so it is cheap only when the target is
			// near. Returns -1 when no token holds the offset.
			if (TokenContains(tokenIndex, offset)) return tokenIndex;
			else if (offset < this[tokenIndex].StartOffset) {
				while (tokenIndex > 0) {
					// We move left
					if (TokenContains(--tokenIndex, offset))
						return tokenIndex;
				}
			}
			else {
				while (tokenIndex + 1 < count) {
					// We move right
					if (TokenContains(++tokenIndex, offset))
						return tokenIndex;
				}
			}
			return -1;
		}

		/// <summary>
		/// Gets the token at the specified index.
		/// </summary>
		/// <value>The <see cref="IToken"/> at the given index.</value>
		public IToken this[int index] {
			get {
				return (IToken)InnerList[index];
			}
		}

		/// <summary>
		/// Returns a value indicating whether the token at the specified index contains the specified offset.
		/// </summary>
		/// <param name="index">The index of the token.</param>
		/// <param name="offset">The offset to determine existence at.</param>
		/// <returns><c>true</c> if token contains the specified offset; otherwise, <c>false</c>.</returns>
		public bool TokenContains(int index, int offset) {
			// The document end token holds every offset at or past the document length.
			if (index < count - 1) {
				return ((offset >= this[index].StartOffset) && (offset < this[index + 1].StartOffset));
			}
			else return (offset >= document.Length);
		}

	}
}
