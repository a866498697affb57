using System;
using System.Collections;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents a collection of <see cref="AutoReplaceEntry"/> objects.
	/// </summary>
	public class AutoReplaceEntryCollection : ReadOnlyCollectionBase {
	
		private bool caseSensitive = false;

		/// <summary>
		/// Initializes a new instance of the <see cref="AutoReplaceEntryCollection"/> class.
		/// </summary>
		public AutoReplaceEntryCollection() {
		}

		/// <summary>
		/// Checks the text prior to the caret to determine if automatic replacement should occur.
		/// </summary>
		/// <param name="document">The <see cref="Document"/>.</param>
		/// <param name="language">The <see cref="SyntaxLanguage"/>.</param>
		/// <param name="startOffset">The document offset to initiate the search.</param>
		/// <param name="keyChar">The typed character.</param>
		/// <returns>An <see cref="AutoReplaceEventArgs"/> when an auto replacement is required, otherwise <see langword="null"/>.</returns>
		internal AutoReplaceEventArgs CheckAutoReplace(Document document, SyntaxLanguage language, int startOffset, char keyChar) {
			// Offset zero has no preceding text, so no word can end before the caret.
			if (startOffset <= 0) return null;

			// Get characters that represent a word
			CharClass wordChars = CharClass.Word;
			if (language != null) {
				DefaultWordBreakFinder defWordBreakFinder = language.WordBreakFinder as DefaultWordBreakFinder;
				if (defWordBreakFinder != null) wordChars.AddRange(defWordBreakFinder.WordContainsAdditionalCharacters);
			}

			// If the character typed is part of a word, ignore it
			if (wordChars.Contains(keyChar)) return null;

			// Setup the word text hashmap and gets the stream to use for returning words
			Hashtable wordText = new Hashtable();
			TextStream stream = document.GetTextStream(startOffset);
			// The first call seeds the table with the nearest run before the caret; -1 means the
			// caret is at the document start or at a line start.
			int maxWordTextLength = GetPreviousWord(stream, wordText, -1, wordChars);
			if (maxWordTextLength == -1) return null;
			bool foundMatchingEntryLength = false;

			// Loop through the entries
			foreach (AutoReplaceEntry entry in this) {
				// Look for a word that is at least as long as required length of the FindText
				while ((!foundMatchingEntryLength) && (entry.FindText.Length > maxWordTextLength)) {
					int wordTextLength = this.GetPreviousWord(stream, wordText, maxWordTextLength, wordChars);
					foundMatchingEntryLength = (wordTextLength == -1);
					if (wordTextLength != -1) maxWordTextLength = wordTextLength;
				}
				
				// Check to see if the text matches the entry
				string text = wordText[entry.FindText.Length] as string;
				if (text != null) {
					// Determine if a case-sensitive compare is required
					if (caseSensitive) {
						if (text != entry.FindText) continue;

						// Return the operation details
						return new AutoReplaceEventArgs(entry, startOffset - text.Length, text.Length, keyChar);
					}
					else {
						// Do a case-insensitive check
						if (text.ToLower() == entry.FindText.ToLower())
							return new AutoReplaceEventArgs(entry, startOffset - text.Length, text.Length, keyChar);
					}
				}
			}

			// Not found
			return null;
		}

		/// <summary>
		/// Returns the text of the previous word.
		/// </summary>
		/// <param name="stream">A <see cref="TextStream"/> that tracks the document offset making the request.</param>
		/// <param name="wordText">A hashmap to store the text being returned</param>
		/// <param name="maxWordTextLength">The maximum length of any text generated.</param>
		/// <param name="wordChars">The characters that represent a word.</param>
		/// <returns>The length of the max word text available in the hashmap.</returns>
		private int GetPreviousWord(TextStream stream, Hashtable wordText, int maxWordTextLength, CharClass wordChars) {
			// Make sure we aren't at the start of the document
			if (stream.Offset == 0) return -1;

			// Make sure we don't search past the previous line (return false)
			if (stream.PeekCharacterReverse() == '\n') return -1;

			// Move to the end of the previous word
			string addText;
			// offsetStart marks where this step began; the text read is from the new stream
			// position up to here.
			int offsetStart = stream.Offset;
			// Two kinds of run: a run of word characters, or one non-word character followed by
			// any word characters directly before it.
			if (wordChars.Contains(stream.PeekCharacterReverse())) {
				while ((stream.Offset > 0) && (wordChars.Contains(stream.PeekCharacterReverse()))) {
					stream.ReadCharacterReverse();
				}
			}
			else {
				// The character read here only moves the stream; addText is overwritten below from
				// the document substring.
				addText = stream.ReadCharacterReverse().ToString();
				while (stream.Offset > 0) {
					char tempChar = stream.PeekCharacterReverse();
					// Make sure we don't search past the previous line (return false)
					if ((tempChar == '\n') || (!wordChars.Contains(tempChar))) break;
					stream.ReadCharacterReverse();
				}

			}
			// The new run comes before the text already gathered, so it is prefixed to the
			// previous table entry. Example: previous entry "(" at length 1 and a new run "foo"
			// give "foo(" at length 4.
			addText = stream.Document.GetSubstring(stream.Offset, offsetStart - stream.Offset);
			if (maxWordTextLength != -1)
				addText = addText + (string)wordText[maxWordTextLength];

			maxWordTextLength = addText.Length;
			wordText[maxWordTextLength] = addText;

			// The returned length is the new longest key in the table.
			return maxWordTextLength;
		}

		/// <summary>
		/// Searches the collection for an entry with a matching find text.
		/// </summary>
		/// <param name="findText">The text being searched for.</param>
		/// <returns>The index of the entry with a matching FindText property when one is found, otherwise -1.</returns>
		private int IndexOf(string findText) {
			// Compares by ordinal string equality regardless of CaseSensitive, so "If" and "if"
			// are stored as separate entries.
			for (int i = 0; i < InnerList.Count; i++)
				if (this[i].FindText == findText) return i;

			// Not found
			return -1;
		}

		/// <summary>
		/// Reverses a string (MBCS-safe).
		/// </summary>
		/// <param name="text">The text value to be reversed.</param>
		/// <returns>The reversed text value.</returns>
		private string ReverseString(string text) {
			string returnValue = string.Empty;
			foreach (char c in text)
				returnValue = c + returnValue;

			return returnValue;
		}

		/// <summary>
		/// Adds an <see cref="AutoReplaceEntry"/> to the collection.
		/// </summary>
		/// <param name="item">An <see cref="AutoReplaceEntry"/>.</param>
		/// <returns>The index of the added item.</returns>
		public int Add(AutoReplaceEntry item) {
			// Determine if it already exists
			int index = IndexOf(item.FindText);
			if (index != -1) {
				InnerList[index] = item;
				return index;
			}

			// Determine where it belongs in the list
			for (index = 0; index < InnerList.Count; index++) {
				// CompareTo is culture-aware, so the sort order follows the current culture.
				if (item.FindText.CompareTo(this[index].FindText) < 0) {
					InnerList.Insert(index, item);
					return index;
				}
			}

			// Add at the end since it didn't go anywhere else
			return InnerList.Add(item);
		}

		/// <summary>
		/// Adds a range of <see cref="AutoReplaceEntry"/> objects to the collection.
		/// </summary>
		/// <param name="items">A <see cref="AutoReplaceEntry"/> array.</param>
		public void AddRange(AutoReplaceEntry[] items) {
			foreach (AutoReplaceEntry item in items)
				this.Add(item);
		}

		/// <summary>
		/// Returns or sets a value indicating whether case is important when checking text.
		/// </summary>
		public bool CaseSensitive {
			get { 
				return this.caseSensitive; 
			}
			set {
				// Changing case sensitivity does not re-sort or merge entries already stored.
				if (this.caseSensitive == value) return;

				// Store new value
				this.caseSensitive = value;
			}
		}

		/// <summary>
		/// Removes all items from the collection.
		/// </summary>
		public void Clear() {
			InnerList.Clear();
		}

		/// <summary>
		/// Returns whether the collection contains a specific item.
		/// </summary>
		/// <param name="item">An <see cref="AutoReplaceEntry"/>.</param>
		/// <returns><see langword="true"/> if the item is found in the collection; otherwise, <see langword="false"/>.</returns>
		public bool Contains(AutoReplaceEntry item) {
			return InnerList.Contains(item);
		}

		/// <summary>
		/// Return the zero-based index of the specified item.
		/// </summary>
		/// <param name="item">An <see cref="AutoReplaceEntry"/>.</param>
		/// <returns>The zero-based index of the item.</returns>
		public int IndexOf(AutoReplaceEntry item) {
			return InnerList.IndexOf(item);
		}

		/// <summary>
		/// Removes the specified <see cref="AutoReplaceEntry"/> object from the collection.
		/// </summary>
		/// <param name="item">A <see cref="AutoReplaceEntry"/>.</param>
		public void Remove(AutoReplaceEntry item) {
			InnerList.Remove(item);
		}

		/// <summary>
		/// Gets an <see cref="AutoReplaceEntry"/> at the specified index.
		/// </summary>
		public AutoReplaceEntry this[int index] {
			get {
				return (AutoReplaceEntry)InnerList[index];
			}
		}
		
	}
}
