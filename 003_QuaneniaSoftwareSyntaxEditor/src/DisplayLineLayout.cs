using System;

namespace QuaneniaSoftware.SyntaxEditor
{
	/// <summary>
	/// Holds per-character screen layout for one display line, in add order, so indexes, offsets
	/// and X positions map to each other. Indexes past Count are synthesized: Count is the line
	/// end, later ones are virtual space.
	/// </summary>
	internal class DisplayLineLayout
	{
		private System.Collections.ArrayList charLayoutData;
		private int columnCount;
		/// <summary>
		/// int.MaxValue means no non-whitespace character has been added yet; the whitespace
		/// counters stop growing once it is set.
		/// </summary>
		private int firstNonWhitespaceIndex = int.MaxValue;
		private int firstWhitespaceCharCount;
		private byte lineEndCharWidth;
		private int startOffset;
		private byte tabSize;
		private byte virtualCharWidth;
		private bool virtualSpaceIsDocumentEnd;

		internal DisplayLineLayout(int startOffset, byte tabSize, byte lineEndCharWidth, byte virtualCharWidth, bool virtualSpaceIsDocumentEnd)
		{
			this.startOffset = startOffset;
			this.tabSize = tabSize;
			this.lineEndCharWidth = lineEndCharWidth;
			this.virtualCharWidth = virtualCharWidth;
			this.virtualSpaceIsDocumentEnd = virtualSpaceIsDocumentEnd;

			this.charLayoutData = new System.Collections.ArrayList();
		}

		/// <summary>
		/// Characters must be added in offset and X order, since the lookups binary-search the
		/// list. Returns the width actually stored, which can grow for a tab.
		/// </summary>
		internal short AddCharLayoutData(char ch, CharacterLayout charLayout)
		{
			// Track tab stop level (defined by non-tab whitespace)
			if (ch == '\t')
			{
				// Only leading tabs count toward the tab stop level, rounded up to the next
				// tabSize multiple; with tabSize 4 and 2 leading spaces, a tab brings the count to
				// 4.
				if (firstNonWhitespaceIndex == int.MaxValue)
					firstWhitespaceCharCount += tabSize - (firstWhitespaceCharCount % tabSize);

				// Make sure the tab aligns with a single or multiple character width tab stop
				short charWidth = charLayout.Width;
				int tabStopSize = this.tabSize * (int)charWidth;
				// Widens the tab so its right edge lands on a tab stop; with width 8, tabSize 4
				// and Right 40, the stop is 32, mod is 8 and 24 is added so Right becomes 64.
				int mod = charLayout.Right % tabStopSize;
				if (mod != 0)
					charLayout.Width += (short)Math.Max(0, tabStopSize - mod);

				// Columns advance to the next tab stop, so column 5 with tabSize 4 becomes 8.
				columnCount += tabSize - (columnCount % tabSize);
			}
			else if (ch == ' ')
			{
				if (firstNonWhitespaceIndex == int.MaxValue) 
					firstWhitespaceCharCount++;
				columnCount++;
			}
			else
			{
				// Track the index of the first non-whitespace character
				if (firstNonWhitespaceIndex == int.MaxValue) 
					firstNonWhitespaceIndex = charLayoutData.Count;
				columnCount++;
			}

			charLayoutData.Add(charLayout);
			return charLayout.Width;
		}

		internal int Count => charLayoutData.Count;

		internal int EndCharLeftX
		{
			get
			{
				if (charLayoutData.Count == 0) return 0;
				return ((CharacterLayout)charLayoutData[charLayoutData.Count - 1]).Left;
			}
		}

		internal int EndCharRightX
		{
			get
			{
				if (charLayoutData.Count == 0) return 0;
				return ((CharacterLayout)charLayoutData[charLayoutData.Count - 1]).Right;
			}
		}

		internal int EndOffset
		{
			get
			{
				if (charLayoutData.Count == 0) return startOffset;
				// Uses CharacterCount so one layout entry may span several document characters.
				return ((CharacterLayout)charLayoutData[charLayoutData.Count - 1]).Offset + ((CharacterLayout)charLayoutData[charLayoutData.Count - 1]).CharacterCount;
			}
		}

		/// <summary>
		/// Reading this fixes the index at the current count when the line is all whitespace, so
		/// later non-whitespace adds no longer change it.
		/// </summary>
		internal int FirstNonWhitespaceIndex
		{
			get
			{
				// Set to count if it is not already set
				if (firstNonWhitespaceIndex == int.MaxValue)
					firstNonWhitespaceIndex = charLayoutData.Count;

				return firstNonWhitespaceIndex;
			}
		}

		internal int FirstWhitespaceCharCount => firstWhitespaceCharCount;

		/// <summary>
		/// Differs from the indexer only at Count, where it uses the virtual char width instead of
		/// the line-end width, so pure-whitespace lines space all trailing cells evenly.
		/// </summary>
		internal CharacterLayout GetPureWhitespaceCharacterLayout(int index)
		{
			if (index < this.charLayoutData.Count) 
				return (CharacterLayout)charLayoutData[index];
			else if (index == this.charLayoutData.Count)
				return new CharacterLayout(this.EndOffset, this.EndCharRightX, (short)this.virtualCharWidth);
			else
				return new CharacterLayout(this.EndOffset, this.EndCharRightX + this.virtualCharWidth + ((index - this.charLayoutData.Count - 1) * this.virtualCharWidth), (short)this.virtualCharWidth);
		}

		internal QuaneniaSoftware.Drawing.Range GetXLocationRangeForEditPositionRange(int displayLineIndex, QuaneniaSoftware.Drawing.Range positionRange)
		{
			EditPositionRange newRange = new EditPositionRange(displayLineIndex, positionRange.Min, displayLineIndex, positionRange.Max);

			// Int16.MaxValue as the end character means to the end of the line and maps to
			// int.MaxValue.
			return new QuaneniaSoftware.Drawing.Range(this[newRange.StartPosition.Character].Left, (newRange.EndPosition.Character == Int16.MaxValue ? int.MaxValue : this[newRange.EndPosition.Character].Left));
		}

		internal QuaneniaSoftware.Drawing.Range GetXLocationRangeForTextRange(TextRange textRange, bool hasHardLineBreak, bool allowFullLineBordersIfLineFeed)
		{
			// Calculate opening and closing X values
			int minValue = (textRange.FirstOffset < startOffset ? -1 : this[this.IndexOfOffset(textRange.FirstOffset)].Left);
			// With a hard line break and no full-line borders, a range may end one offset past
			// EndOffset and still close on this line, covering the line-end cell.
			int maxValue = (textRange.LastOffset > (this.EndOffset + (!hasHardLineBreak || allowFullLineBordersIfLineFeed ? 0 : 1)) ? int.MaxValue : this[this.IndexOfOffset(textRange.LastOffset)].Left);
			return new QuaneniaSoftware.Drawing.Range(minValue, maxValue);
		}

		/// <summary>
		/// Returns the index of the last entry whose offset is at or before the given offset, or
		/// Count when the offset is at or after the end.
		/// </summary>
		internal int IndexOfOffset(int offset)
		{
			int min = 0;
			int max = this.charLayoutData.Count;
			if (min == max) return min;
			if ((offset <= 0) || (max == -1)) return 0;

			// If the offset is after the last character, return the count
			if (offset >= this[max].Offset) return max;

			// Loop until a match is found; this is a binary search
			while (min < max)
			{
				// Calculate the middle
				int mid = (max + min) / 2;

				if (offset < this[mid].Offset) 
				{
					max = mid - 1;
					continue;
				}
				if (offset > this[mid].Offset)
				{
					min = mid + 1;
					continue;
				}
				return mid;
			}

			// The search can stop on an entry past the offset; stepping back one gives the entry
			// that contains it.
			return min - (this[min].Offset > offset ? 1 : 0);
		}

		/// <summary>
		/// Chooses the nearest caret slot: an X in the right half of a cell goes to the next index.
		/// </summary>
		internal int IndexOfXLocationBestFit(int x, bool useVirtualSpace) 
		{
			if ((useVirtualSpace) && (x > this.EndCharRightX))
			{
				// Get the x location relative to the end char's right X position
				int relativeX = x - this.EndCharRightX - (this.lineEndCharWidth / 2);
				if (relativeX < 0) 
					return this.charLayoutData.Count;
				else
					return this.charLayoutData.Count + Math.Max(0, (x - this.EndCharRightX - this.lineEndCharWidth + (this.virtualCharWidth / 2)) / this.virtualCharWidth) + 1;
			}

			int min = 0;
			int max = this.charLayoutData.Count;
			if (min == max) return min;
			if ((x <= 0) || (max == -1)) return 0;

			// If the x location is past the last character's middle X position, return the count
			if (x >= (this[max].Left + this[max].Width / 2)) return max;

			// Loop until a match is found; this is a binary search
			while (min < max)
			{
				// Calculate the middle
				int mid = (max + min) / 2;

				if (x < (this[mid].Left + this[mid].Width / 2)) 
				{
					max = mid - 1;
					continue;
				}
				if (x > (this[mid].Left + this[mid].Width / 2)) 
				{
					min = mid + 1;
					continue;
				}
				return mid;
			}

			return min + ((this[min].Left + this[min].Width / 2) < x ? 1 : 0);
		}

		/// <summary>
		/// Returns the cell that contains X, unlike best-fit which rounds to the nearest boundary.
		/// </summary>
		internal int IndexOfXLocationBlock(int x, bool useVirtualSpace) 
		{
			if ((useVirtualSpace) && (x > this.EndCharRightX))
			{
				// Get the x location relative to the end char's right X position
				int relativeX = x - this.EndCharRightX;
				if (relativeX < this.lineEndCharWidth) 
					return this.charLayoutData.Count;
				else
				{
					relativeX -= this.lineEndCharWidth;
					return this.charLayoutData.Count + (relativeX / this.virtualCharWidth) + 1;
				}
			}

			int min = 0;
			int max = this.charLayoutData.Count;
			if (min == max) return min;
			if ((x <= 0) || (max == -1)) return 0;

			// If the x location is past the last character's Left X position, return the count
			if ((this[max].Left <= x)) return max;

			// Loop until a match is found; this is a binary search
			while (min < max)
			{
				// Calculate the middle
				int mid = (max + min) / 2;

				if (x < this[mid].Left) 
				{
					max = mid - 1;
					continue;
				}
				if (x > this[mid].Left) 
				{
					min = mid + 1;
					continue;
				}
				return mid;
			}

			return min - (this[min].Left > x ? 1 : 0);
		}

		internal bool IsVirtualChar(int index) => index >= Count;

		internal int StartOffset => startOffset;

		/// <summary>
		/// Whole tab stops of leading whitespace; 9 leading columns with tabSize 4 give level 2.
		/// </summary>
		internal int TabStopLevel => firstWhitespaceCharCount / tabSize;

		/// <summary>
		/// Never throws on a high index: Count gives a line-end cell of lineEndCharWidth at
		/// EndCharRightX, and each later index adds one virtualCharWidth.
		/// </summary>
		internal CharacterLayout this[int index]
		{
			get
			{
				if (index < this.charLayoutData.Count)
					return (CharacterLayout)charLayoutData[index];
				else if (index == this.charLayoutData.Count)
					return new CharacterLayout(this.EndOffset, this.EndCharRightX, (short)this.lineEndCharWidth);
				else
					return new CharacterLayout(this.EndOffset, this.EndCharRightX + this.lineEndCharWidth + ((index - this.charLayoutData.Count - 1) * this.virtualCharWidth), (short)this.virtualCharWidth);
			}
		}

		internal byte VirtualCharWidth => virtualCharWidth;

		internal bool VirtualSpaceIsDocumentEnd => virtualSpaceIsDocumentEnd;
	}
}
