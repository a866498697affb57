using System;
using System.Text;

namespace QuaneniaSoftware.SyntaxEditor
{
/// <summary>
/// Contains utility methods for text and string manipulation.
/// </summary>
internal class StringUtils 
{
    /// <summary>
    /// Converts the specified lines of text into a single string containing line termination.
    /// </summary>
    /// <param name="lines">A string array of lines.</param>
    /// <param name="lineTerminator">The line termination to use.</param>
    /// <returns>A single string containing all the lines with line termination.</returns>
    internal static string ConvertLinesToText(string[] lines, LineTerminator lineTerminator) {
        
        // An empty array gives an empty string. A single line is returned without a terminator.
        if (lines.Length == 0)
            return string.Empty;
            
        StringBuilder    text         = new StringBuilder(); 
        int              lineCount    = lines.Length;
        string           lineTerm     = GetLineTerminatorText(lineTerminator);

        // Terminators go only between lines, never after the last one, so ["a", "b", ""] gives
        // "a\nb\n". A trailing empty line is how a final terminator survives a round trip through
        // ConvertTextToLines.
        for (int i = 0; i < lineCount - 1; i++) {
            text.Append(lines[i]);
            text.Append(lineTerm);
        }

        text.Append(lines[lineCount - 1]);
        
        return text.ToString();
    }

    /// <summary>
    /// Converts spaces to tabs in the specified text in a quite efficient manner.
    /// </summary>
    /// <param name="text">A text string.</param>
    /// <param name="tabSize">The size of each tab.</param>
    /// <param name="onlyLineIndentation">A value indicating whether to only convert spaces to tabs within the line indentation.</param>
    /// <returns>The specified text with leading spaces changed to tabs.</returns>
    /// <remarks>This method is quite efficient in that it will only touch each character in the document once.</remarks>
    internal static string ConvertSpacesToTabs(string text, int tabSize, bool onlyLineIndentation) { 
        
        // Lines are rejoined with '\n' only, so any "\r\n" or '\r' terminators in the input are
        // not kept.
        string[]        lines      = ConvertTextToLines(text);
        StringBuilder   lineBuffer = new StringBuilder(); 

        for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++) {
            
            bool        lineIndentationPassed = false;
            int         spaceCount            = 0;
            int         columnIndex           = 0;

            // Clear the buffer for the next line
            lineBuffer.Remove(0, lineBuffer.Length);
            
            // Iterate through each character on the line
            string line = lines[lineIndex];

            for (int offset = 0; offset < line.Length; offset++) {
                
                char charCode = line[offset];
                
                // See if it is a space
                if ((charCode == ' ') && ((!lineIndentationPassed) || (!onlyLineIndentation))) {
                    spaceCount++;
                }
                else {
                    // If it is not a space, spaceCount contains the number of uncommitted spaces that need to be appended

                    // If there are uncommitted spaces, insert them into buffer
                    if (spaceCount > 0) {
                        // Pending spaces directly before a tab are dropped. They lie in the same
                        // tab cell, so the tab reaches the same stop without them.
                        if (charCode != '\t')
                            lineBuffer.Append(new string(' ', spaceCount));
                        spaceCount = 0;
                    }
                    
                    // Write the character to the buffer and see how it will affect the tab stop
                    lineBuffer.Append(charCode);
                    // A tab jumps to the next stop. Setting tabSize - 1 makes the increment below
                    // reach tabSize and reset to 0.
                    if (charCode == '\t')
                        columnIndex = tabSize - 1;
                    else
                        lineIndentationPassed = true;
                }

                // Check to see if the column index is on a tab stop
                if (++columnIndex == tabSize) {
                    
                    // Make sure that there are uncommitted spaces that need to be inserted into the buffer
                    if (spaceCount > 0) {
                        // Only a run that fills the whole cell since the last stop becomes a tab.
                        // With tabSize 4, "    x" becomes "\tx". In "ab  x" the two spaces end at
                        // the stop with spaceCount 2, so they are kept as spaces.
                        if (spaceCount == columnIndex)
                            lineBuffer.Append('\t');
                        else
                            lineBuffer.Append(new string(' ', spaceCount));
                        spaceCount = 0;
                    }

                    // Reset the column index since we are now back on a tab stop
                    columnIndex = 0;
                }
            }

            // Append any uncommitted spaces left at the end of the line
            if (spaceCount > 0)
                lineBuffer.Append(new string(' ', spaceCount));

            lines[lineIndex] = lineBuffer.ToString();
        }

        // Convert the lines back to text
        return StringUtils.ConvertLinesToText(lines, LineTerminator.Newline);
    }

	/// <summary>
	/// Converts tabs to spaces in the specified text.
	/// </summary>
	/// <param name="text">A text string.</param>
	/// <param name="tabSize">The size of each tab.</param>
	/// <param name="onlyLineIndentation">A value indicating whether to only convert tabs to spaces within the line indentation.</param>
	/// <returns>The specified text with tabs changed to spaces.</returns>
	internal static string ConvertsTabsToSpaces(string text, int tabSize, bool onlyLineIndentation) {
		
		string[]		lines		= ConvertTextToLines(text);
		StringBuilder	lineBuffer	= new StringBuilder(); 
		
		for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++) {
			
			bool	lineIndentationPassed = false;
			int		columnIndex			  = 0;
			
			// Clear the buffer for the next line
			lineBuffer.Remove(0, lineBuffer.Length);
			
			// Iterate through each character on the line
			string line = lines[lineIndex];
			for (int offset = 0; offset < line.Length; offset++) {
				
				char charCode = line[offset];
				
				// See if it is a tab
				if ((charCode == '\t') && (!lineIndentationPassed || !onlyLineIndentation)) {
					// A tab expands to the spaces left before the next stop. At column 1 with
					// tabSize 4 it writes 3 spaces.
					lineBuffer.Append(new string(' ', tabSize - columnIndex));
					// Set one short of the stop so the increment below wraps the column to 0.
					columnIndex = tabSize - 1;
				}

				else {
					lineBuffer.Append(charCode);
					// Spaces do not end the indentation, but any other character does.
					if (charCode != ' ')
						lineIndentationPassed = true;
				}
				
				// Check to see if the column index is on a tab stop
				if (++columnIndex == tabSize) 
					columnIndex = 0;
			}

			lines[lineIndex] = lineBuffer.ToString();
		}
		
		// Convert the lines back to text
		return StringUtils.ConvertLinesToText(lines, LineTerminator.Newline);
	}

    /// <summary>
    /// Converts the specified text into an array of lines.
    /// </summary>
    /// <param name="text">A text string.</param>
    /// <returns>
    /// An array of lines.
    /// </returns>
    internal static string[] ConvertTextToLines(string text) {
        // The splitting style is chosen from the first terminator only.
        int i = text.IndexOfAny(new char[] {'\r', '\n'});
        if (i != -1) {
            // If the first terminator is a lone '\r', every '\r' becomes a break. Otherwise every
            // '\r' is removed and only '\n' splits. So in "a\r\nb\rc" the later lone '\r' is
            // dropped and the lines are "a" and "bc".
            if (text[i] == '\r')
                if ((i + 1 >= text.Length) || (text[i + 1] != '\n'))
                    return text.Replace('\r', '\n').Split('\n');

            return text.Replace("\r", string.Empty).Split('\n');
        }
        else
            return new string[] {text};
    }

    /// <summary>
    /// Deletes blank lines from the specified text.  A blank line is considered a line with no code or only whitespace characters.
    /// </summary>
    /// <param name="text">The original string that will have its blank lines removed.</param>
    /// <returns><b>true</b> if any blank lines were removed, <b>false</b> otherwise.</returns>
    /// <remarks>Line terminators used in the original text are not preserved.</remarks>
    internal static bool DeleteBlankLines(ref string text)
    {
        string[] lines = ConvertTextToLines(text);

        StringBuilder buffer = new StringBuilder();
        int originalTextLength = text.Length;

        for (int index = 0; index < lines.Length; index++)
        {
            // Only add the line if it contains content
            if (lines[index].Trim().Length > 0)
            {
                buffer.Append(lines[index]);
                buffer.Append('\n');
            }
        }

        // Remove the trailing '\n'
        if ((buffer.Length > 0) && (!text.EndsWith("\n")))
            buffer.Remove(buffer.Length - 1, 1);

        text = buffer.ToString();
        // Change is judged by length alone, so terminators rewritten to '\n' also count as a
        // change.
        return (text.Length != originalTextLength);
    }
    
    /// <summary>
    /// Deletes horizontal whitespace in the specified text.
    /// </summary>
    /// <param name="text">A text string.</param>
    /// <returns>The specified text with all horizontal whitespace that is located on a line of code removed.</returns>
    internal static string DeleteHorizontalWhitespace(string text) {
        
		string[]		lines		= ConvertTextToLines(text);
		StringBuilder	lineBuffer	= new StringBuilder(); 

        bool needTrimming = false;
		// First pass: look for any line with two whitespace characters in a row. The search stops
		// at the first one found.
		for (int lineIndex = 0; (!needTrimming) && (lineIndex < lines.Length); lineIndex++) {

            bool whitespaceExists = false;

            // Iterate through each character on the line
            string line = lines[lineIndex];
            for (int offset = 0; offset < line.Length; offset++) {

                char charCode = line[offset];

                // See if the character is whitespace
                if ((whitespaceExists) && (char.IsWhiteSpace(charCode))) {
                    needTrimming = true;
                    break;
                }
                else
                    whitespaceExists = char.IsWhiteSpace(charCode);
            }
        }

        for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++) {
            // If such a run exists, every line is trimmed and each run is reduced to its first
            // character. Otherwise all spaces and tabs are removed from every line, so "a b"
            // becomes "ab".
            if (needTrimming) {
                
                // Trim the line
			    string line = lines[lineIndex];
                // The line holds no terminator, so trimming it yields a single line.
                StringUtils.TrimSurroundingWhitespace(ref line);

                // Clear the buffer for the next line
                lineBuffer.Remove(0, lineBuffer.Length);

                // Iterate through each character on the line
                bool sequenceOfSpacesOccur = false;
                for (int offset = 0; offset < line.Length; offset++) {

                    char charCode = line[offset];

                    // See if this is the start of a new sequence of spaces
                    if ((!sequenceOfSpacesOccur) || (!char.IsWhiteSpace(charCode))) {
                        sequenceOfSpacesOccur = char.IsWhiteSpace(charCode);
                        lineBuffer.Append(charCode);
                    }
                }

                lines[lineIndex] = lineBuffer.ToString();

            }
            else
                lines[lineIndex] = lines[lineIndex].Replace(" ", string.Empty).Replace("\t", string.Empty);
        }
        
		// Convert the lines back to text
		return StringUtils.ConvertLinesToText(lines, LineTerminator.Newline);
    }
    
    /// <summary>
    /// Finds the first offset on a line that is not an indentation character.
    /// </summary>
    /// <param name="document">A <see cref="Document"/>.</param>
    /// <param name="startOffset">The start offset to search from.</param>
    internal static int FindFirstNonIndentationCharacterOnLine(Document document, int startOffset) {
        int snapshotLength = document.Length;
        // Only space and tab are skipped, so on a line holding nothing else the result is the
        // offset of its terminator. The document length is returned if only spaces and tabs
        // remain.
        for (int offset = startOffset; offset < snapshotLength; offset++) {
            switch (document[offset]) {
                case '\t':
                case ' ':
                    continue;
                default:
                    return offset;
            }
        }

        return snapshotLength;
    }
    
	/// <summary>
	/// Returns the indent amount represented by characters within a text range.
	/// </summary>
	/// <param name="document">A <see cref="Document"/>.</param>
	/// <param name="textRange">A text range within the <see cref="Document" /> that contains whitespace characters.</param>
    /// <returns>The indent amount.</returns>
    internal static int GetIndentAmount(Document document, TextRange textRange) {
		int result = 0;
		int tabSize = document.TabSize;
		
		int offset = textRange.StartOffset;
		while (offset < textRange.EndOffset) {
			switch (document[offset++]) {
				case '\t':
					// A tab advances to the next multiple of tabSize. With tabSize 4, an amount of
					// 2 becomes 4 and 4 becomes 8.
					result += tabSize - (result % tabSize);
					break;
				case ' ':
					result++;
					break;
				default:
					// Counting stops at the first character that is neither tab nor space, and the
					// rest of the range is ignored.
					return result;
			}
		}
		
		return result;
    }

	/// <summary>
	/// Determines the line terminator used within a text string.
	/// </summary>
	/// <param name="text">A text string.</param>
	/// <returns>A member of the <see cref="LineTerminator" /> enumeration.</returns>
	internal static LineTerminator GetLineTerminator(string text) {
		
		// Judged by the first terminator only. Text without one reports Newline.
		int i = text.IndexOfAny(new char[] {'\r', '\n'});
		if (i != -1) {
			if (text[i] == '\r') {
				if ((i + 1 < text.Length) && (text[i + 1] == '\n'))
					return LineTerminator.CarriageReturnNewline;
				else
					return LineTerminator.CarriageReturn;
			}
			else
				return LineTerminator.Newline;
		}
		else
			return LineTerminator.Newline;
	}

	/// <summary>
	/// Returns a string representing a line termination object.
	/// </summary>
	/// <param name="lineTerminator">A <see cref="LineTerminator"/> object.</param>
	/// <returns>A string representing the line termination object.</returns>
	internal static string GetLineTerminatorText(LineTerminator lineTerminator) {
		
		switch (lineTerminator) {
			case LineTerminator.CarriageReturnNewline:
				return "\r\n";
			case LineTerminator.Newline:
				return "\n";
			case LineTerminator.CarriageReturn:
				return "\r";
				
			default:
				// Unlisted values fall back to "\r\n".
				return "\r\n";
		}
	}

	/// <summary>
	/// Returns information, in the form of tab stops, about the whitespace characters within a text range.
	/// </summary>
	/// <param name="document">A <see cref="Document"/>.</param>
	/// <param name="textRange">A text range within the <see cref="Document" /> that contains whitespace characters.</param>
	/// <returns>The number of tab stops.</returns>
	internal static int GetTabStopLevel(Document document, TextRange textRange) {
		// Integer division rounds down, so an indent of 6 with tabSize 4 is level 1.
		return StringUtils.GetIndentAmount(document, textRange) / document.TabSize;
	}
	
	/// <summary>
	/// Trims leading whitespace from each line of text.
	/// </summary>
	/// <param name="text">A text string.</param>
	/// <returns><b>true</b> if at least one line was trimmed; otherwise, <b>false</b>.</returns>
	internal static bool TrimLeadingWhitespace(ref string text) {
        var whitespaceChars = new char[] { ' ', '\t' };
		string[] lines = ConvertTextToLines(text);
		bool result = false;
		for (int index = 0; index < lines.Length; index++) {
			if ((lines[index].Length > 0) && char.IsWhiteSpace(lines[index][0])) {
				result = true;
				lines[index] = lines[index].TrimStart(whitespaceChars);
			}
		}
		
		// The text is rewritten only when a line changed. When it is, every terminator becomes
		// '\n'.
		if (result)
			text = StringUtils.ConvertLinesToText(lines, LineTerminator.Newline);
		
		return result;
	}
	
	/// <summary>
	/// Trims whitespace from the start and end of each line of text.
	/// </summary>
	/// <param name="text">A text string.</param>
	/// <returns><b>true</b> if at least one line was trimmed; otherwise, <b>false</b>.</returns>
	internal static bool TrimSurroundingWhitespace(ref string text) {
        var whitespaceChars = new char[] { ' ', '\t' };
		string[] lines = ConvertTextToLines(text);
		bool result = false;
		for (int index = 0; index < lines.Length; index++) {
			if (lines[index].Length > 0)
				if (char.IsWhiteSpace(lines[index][0]) || char.IsWhiteSpace(lines[index][lines[index].Length - 1])) {
					result = true;
					lines[index] = lines[index].Trim(whitespaceChars);
				}
		}
		
		// The text is rewritten only when a line changed. When it is, every terminator becomes
		// '\n'.
		if (result)
			text = StringUtils.ConvertLinesToText(lines, LineTerminator.Newline);
		
		return result;
	}

	/// <summary>
	/// Trims trailing whitespace from each line of text.
	/// </summary>
	/// <param name="text">A text string.</param>
	/// <returns><b>true</b> if at least one line was trimmed; otherwise, <b>false</b>.</returns>
	internal static bool TrimTrailingWhitespace(ref string text) {
        var whitespaceChars = new char[] { ' ', '\t' };
		string[] lines = ConvertTextToLines(text);
		bool result = false;
		for (int index = 0; index < lines.Length; index++) {
			if ((lines[index].Length > 0) && char.IsWhiteSpace(lines[index][lines[index].Length - 1])) {
				result = true;
				lines[index] = lines[index].TrimEnd(whitespaceChars);
			}
		}
		
		// The text is rewritten only when a line changed. When it is, every terminator becomes
		// '\n'.
		if (result)
			text = StringUtils.ConvertLinesToText(lines, LineTerminator.Newline);
		
		return result;
	}
}

}
