using System;
using System.Collections;
using System.Text;

namespace QuaneniaSoftware.SyntaxEditor
{
/// <summary>
/// Defines a reader for text within a <see cref="StringBuilder"/> instance.
/// </summary>
public class StringBuilderTextBufferReader : ITextBufferReader
{
	//
	// Private internal classes
	//

	/// <summary>
    /// Represents a data structure for the StringBuilderTextBufferReader.
    /// </summary>
    internal struct StackData
    {
        /// <summary>
        /// A saved reader position. The line index is stored with the offset because Read and
        /// ReadReverse only track lines by counting the newlines they cross. Restoring the offset
        /// alone would leave LineIndex wrong.
        /// </summary>
        internal int LineIndex;
        internal int Offset;

        /// <summary>
        /// Initializes a new instance of the StringBuilderTextBufferReader.StackData struct.
        /// </summary>
        internal StackData(int lineIndex, int offset)
        {
            this.LineIndex = lineIndex;
            this.Offset    = offset;
        }
    }
    
    //
    // Private members
    //

    private int               length;
    private int               lineIndex;
    private int               offset;
    private StackData         stackData;
    private StringBuilder    text;
    
    private Stack stack = new Stack();
    
	//
    // Constructors/destructors
    //
    
    /// <summary>
    /// Initializes a new instance of the StringBuilderTextBufferReader class.
    /// </summary>
    public StringBuilderTextBufferReader(StringBuilder text, int lineIndex, int offset) {
        this.text      = text;
        // The line index is taken as given and never derived from offset. The caller must pass the
        // line that offset lies on, since every later line value is counted from it.
        this.lineIndex = lineIndex;
        this.offset    = offset;
        // Captured once, so later changes to the builder's length are not seen by IsAtEnd, Peek or
        // Read.
        length         = text.Length;
	}
	
	/// <summary>
	/// Returns a substring from the text.
	/// </summary>
	/// <param name="offset">The position within the <see cref="StringBuilderTextBufferReader"/> where the target substring starts.</param>
	/// <param name="length">The number of characters worth of text to return within the substring.</param>
	/// <returns>The requested substring.</returns>
	public string GetSubstring(int offset, int length) {
		// These offset and length are absolute positions in the builder and hide the fields of the
		// same name. The reader's current position is neither used nor moved.
		return text.ToString(offset, length);
	}

    //
    // Public properties
    //

    /// <summary>
    /// Returns a value indicating if the ReadIterator has stack entries.
    /// </summary>
    /// <value>
    /// <b>true</b> if the ReadIterator has stack entries; otherwise, <b>false</b>.
    /// </value>
    /// <remarks>This property is read only.</remarks>
    public bool HasStackEntries {
        get {
            return (stack.Count > 0);
        }
    }

    /// <summary>
    /// Returns a value indicating if the ReadIterator is at the end.
    /// </summary>
    /// <value>
    /// <b>true</b> if the ReadIterator is at the end; otherwise, <b>false</b>.
    /// </value>
    /// <remarks>This property is read only.</remarks>
    public bool IsAtEnd {
        get {
            // Uses >= so that an offset set beyond the text through the Offset setter still reads
            // as the end.
            return (offset >= length);
        }
    }

    /// <summary>
    /// Returns a value indicating if the ReadIterator is at the start.
    /// </summary>
    /// <value>
    /// <b>true</b> if the ReadIterator is at the start; otherwise, <b>false</b>.
    /// </value>
    /// <remarks>This property is read only.</remarks>
    public bool IsAtStart {
        get {
            // Uses <= so that a negative offset set through the Offset setter still reads as the
            // start.
            return (offset <= 0);
        }
    }

    /// <summary>
    /// Returns a value indicating if the text is solely whitespace after the offset on the current line.
    /// </summary>
    /// <value>
    /// <b>true</b> if the characters after the ReadIterator on the line are all whitespace; otherwise, <b>false</b>.
    /// </value>
    /// <remarks>This property is read only.</remarks>
    public bool IsWhitespaceOnlyAfterOnLine
    {
        get
        {
            // Starts at the current character, which is the next one Read would return. A newline
            // is itself whitespace, so it passes the first test and then ends the scan as true.
            // Running off the end also counts as true.
            for (int i = this.offset; i < this.length; i++)
            {
                if (!char.IsWhiteSpace(this.text[i]))
                    return false;

                if (text[i] == '\n')
                    return true;
            }

            return true;
        }
    }

    /// <summary>
    /// Returns a value indicating if the text is solely whitespace before the offset on the current line.
    /// </summary>
    /// <value>
    /// <b>true</b> if the characters before the ReadIterator on the line are all whitespace; otherwise, <b>false</b>.
    /// </value>
    /// <remarks>This property is read only.</remarks>
    public bool IsWhitespaceOnlyBeforeOnLine
    {
        get
        {
            // Starts at the character before the position and walks back. Reaching the start of
            // the text counts as true.
            for (int i = this.offset - 1; i >= 0; i--)
            {
                if (!char.IsWhiteSpace(this.text[i]))
                    return false;

                if (text[i] == '\n')
                    return true;
            }

            return true;
        }
    }

    /// <summary>
    /// Returns the length of the ReadIterator.
    /// </summary>
    /// <value>The length of the ReadIterator.</value>
    /// <remarks>This property is read only.</remarks>
    public int Length {
        get {
            return length;
        }
    }

    /// <summary>
    /// Returns the line index of the ReadIterator.
    /// </summary>
    /// <value>The line index of the ReadIterator.</value>
    /// <remarks>This property is read only.</remarks>
    public int LineIndex {
        get {
            return lineIndex;
        }
    }

    /// <summary>
    /// Gets or sets the current offset position of the ReadIterator.
    /// </summary>
    /// <value>
    /// The current offset position of the ReadIterator.
    /// </value>
    public int Offset {
        get {
            return offset;
        }
        set 
        {
            // Only the offset moves and LineIndex is not recalculated. A caller that jumps here
            // must also keep the line index right, for example by restoring both with Pop.
            this.offset = value;
        }
    }

    /// <summary>
    /// Returns the offset delta of the ReadIterator.
    /// </summary>
    /// <value>The offset delta of the ReadIterator.</value>
    /// <remarks>This property is read only.</remarks>
    public int OffsetDelta
    {
        get
        {
            return 0;
        }
    }

    /// <summary>
    /// Peeks at the next character in the ReadIterator.
    /// </summary>
    /// <returns>The character at the next position of the ReadIterator, or a null character if the iterator is at its end.</returns>
    public char Peek() {

        if (offset < length)  
            return text[offset];
        else
            return '\0';
    }
    
	/// <summary>
    /// Peeks at the next character in the ReadIterator.
    /// </summary>
    /// <returns>The character at the offset relative to the current position of the ReadIterator, or a null character if the iterator is at its end.</returns>
    public char Peek(int count) {

        // count is one-based, so Peek(1) is the same as Peek(). With offset 5 and count 3 this
        // reads text[7].
        if (offset + count - 1 < length)  
            return text[offset + count - 1];
        else
            return '\0';
    }

    /// <summary>
    /// Peeks at the character prior to the current character in the ReadIterator.
    /// </summary>
    /// <returns>The character at the previous position of the ReadIterator, or a null character if the iterator is at its start.</returns>
    public char PeekReverse() {
        if (offset > 0)  
            return text[offset - 1];
        else
            return '\0';
    }

    /// <summary>
    /// Pops the last-saved property values off the internal stack.
    /// </summary>
    /// <returns><b>true</b> if the ReadIterator has stack entries to pop; otherwise, <b>false</b>.</returns>
    public bool Pop() {

        if (stack.Count > 0) {
            stackData       = (StackData)stack.Pop();
            lineIndex       = stackData.LineIndex;
            offset          = stackData.Offset;
            return true;
        }
        else
            return false;
    }
    
    /// <summary>
    /// Pops all of the property values off the internal stack.
    /// </summary>
    /// <returns><b>true</b> if the ReadIterator has stack entries to pop; otherwise, <b>false</b>.</returns>
    public bool PopAll() {

        if (stack.Count == 0)
            return false;

        // Discards every entry except the oldest, which Pop then restores. The reader returns to
        // the first saved position and the stack ends empty.
        while (stack.Count > 1)
        {
            stack.Pop();
        }

        return this.Pop();
    }

    /// <summary>
    /// Pushes the current property values onto the internal stack.
    /// </summary>
    public void Push() {
        // Each Push should be matched by a Pop, or by a PopAll, to keep saved positions from
        // piling up.
        stack.Push(new StackData(lineIndex, offset));
    }

    /// <summary>
    /// Reads the next character in the ReadIterator.
    /// </summary>
    /// <returns>The character at the next position of the ReadIterator, or a null character if the iterator is at its end.</returns>
    public char Read() {
        if (offset < length) {
            // The line index increases after reading the '\n', so it names the line the reader is
            // now on. A lone '\r' does not change it.
            if (text[offset] == '\n')
                lineIndex++;
            return text[offset++];
        }
        else
            return '\0';
    }

    /// <summary>
    /// Reads the previous character in the ReadIterator.
    /// </summary>
    /// <returns>The character at the previous position of the ReadIterator, or a null character if the iterator is at its start.</returns>
    public char ReadReverse() {
        if (offset > 0) {
            // Steps back before testing, so the character checked is the one being stepped over.
            // This mirrors Read, so a Read followed by ReadReverse leaves LineIndex unchanged.
            if (text[--offset] == '\n')
                lineIndex--;
            return text[offset];
        }
        else
            return '\0';
    }

    /// <summary>
    /// Returns a value containing the contents of this StringBuilderTextBufferReader instance.
    /// </summary>
    /// <returns>The contents of this StringBuilderTextBufferReader instance.</returns>
    public override string ToString() {   
        // Returns the whole buffer, not only the text from the current offset.
        return text.ToString();
    }

}

}
