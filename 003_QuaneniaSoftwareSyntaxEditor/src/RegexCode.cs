/*
 * Runs a compiled pattern against an ITextBufferReader by interpreting an int array of opcodes and
 * their inline arguments with a backtracking loop. Match sets up the reader and direction.
 * MatchCore then walks the codes until opcode 29, and the Match and Text helpers consume
 * characters forward or, when rightToLeft is set, backward. Three growable int stacks carry the
 * run state: the int stack holds loop and group bookkeeping, the track stack holds undo records
 * each topped by a code position, and the capture stack lists filled capture slots so backtracking
 * can clear them. A failing op pops the track stack and re-enters the op that pushed the record,
 * with a backtrack flag added to its opcode.
 */
namespace QuaneniaSoftware.SyntaxEditor {

  // Represents a set of compiled expression code and the information needed to interpret that code.
  internal class RegexCode {

    // Bit flag values
    private const int
      BackTrack = 0x40, // BackTrack
      BackTrackNegative = 0x80; // BackTrackNegative
    /// <summary>
    /// The compiler ORs Insensitive and AutoCorrect into character and string opcodes. BackTrack
    /// (0x40) and BackTrackNegative (0x80) are added to an opcode when a track record sends control
    /// back to it, so 16 returns as 80 and 17 as 145.
    /// </summary>
    internal const int
      Insensitive = 0x100,
      AutoCorrect = 0x200;

    // Fields
    private int codePosition;
    /// <summary>
    /// Opcodes with their inline arguments; an op and its arguments occupy consecutive slots, and
    /// Seek skips past them by the op's word count.
    /// </summary>
    private int[] codes;
    /// <summary>
    /// Two slots per capture group, start offset then end offset, each -1 while unset.
    /// </summary>
    private int[] captures;
    /// <summary>
    /// Slot indexes in the order they were captured, so Uncapture clears the most recent one first.
    /// </summary>
    private int[] captureStack;
    private int captureStackSize;
    /// <summary>
    /// Loop and group bookkeeping: saved offsets, iteration counts and saved stack sizes, pushed
    /// and popped in pairs by matching opcodes.
    /// </summary>
    private int[] intStack;
    private int intStackSize;
    /// <summary>
    /// Current op value, which carries a BackTrack or BackTrackNegative flag when it is reached by
    /// backtracking.
    /// </summary>
    private int opCode;
    /// <summary>
    /// Direction given at construction; the working rightToLeft field is changed by opcodes 30, 31,
    /// 94 and 95 during a run, so each run restarts from this value.
    /// </summary>
    private bool originalRightToLeft;
    private ITextBufferReader reader;
    private bool rightToLeft;
    /// <summary>
    /// Literal strings and class lookup strings, referenced by index from opcode arguments.
    /// </summary>
    private string[] stringTable;
    /// <summary>
    /// Backtrack records: zero to two saved values followed by the code position of the op that
    /// pushed them, negated when the op used PushTrackNegative.
    /// </summary>
    private int[] trackStack;
    private int trackStackSize;
    /// <summary>
    /// Class used by the word, non-word and boundary opcodes 9, 10, 32 and 33.
    /// </summary>
    private CharClass wordCharClass = CharClass.Word;

    // Methods
    internal RegexCode(int[] codes, string[] stringTable, bool rightToLeft, int captureCount) {
      // The stacks start small; the Push methods double them on demand and Match shrinks them back
      // to these sizes after each run.
      this.codes = codes;
      this.stringTable = stringTable;
      this.originalRightToLeft = rightToLeft;
      intStack = new int[20];
      trackStack = new int[40];
      captureStack = new int[4];
      // Two slots per capture (start and end), all starting at -1 to mean not captured.
      captures = new int[captureCount * 2];
      for (int index = 0; index < captures.Length; index++)
        captures[index] = -1;
    }

    // Captures an intermediate result
    private void Capture(int slotIndex, int startPosition, int endPosition) {
      // Doubles the capture stack when it is full, copying only the live entries.
      if (captureStackSize >= captureStack.Length) {
        int[] destinationArray = new int[(2 * captureStack.Length)];
        System.Array.Copy(captureStack, 0, destinationArray, 0, captureStackSize);
        captureStack = destinationArray;
      }

      // Overwrites any earlier result in the slot, and records the slot on the stack so
      // backtracking can clear it.
      captures[slotIndex * 2] = startPosition;
      captures[slotIndex * 2 + 1] = endPosition;
      captureStack[captureStackSize++] = slotIndex;
    }

    // Pops the last captured result (which is the result of the last group that completed successfully)
    private void Uncapture() {
      // Sets the most recently captured slot back to -1; an earlier value for that slot is not
      // restored.
      int slotIndex = captureStack[--captureStackSize];
      captures[slotIndex * 2] = -1;
      captures[slotIndex * 2 + 1] = -1;
    }

    // Gets an argument of the current op code
    private int GetOpCodeArgument(int index) {
      // Index 1 is the first word after the opcode and index 2 the second.
      return codes[codePosition + index];
    }

    // Moves the opcode pointer to the step at the specified position and retrieves it
    private void GoTo(int position) {
      // Jumps to an absolute position taken from an argument; Seek uses this with a relative
      // delta.
      codePosition = position;
      opCode = codes[codePosition];
    }

    // Tries to perform a match using this regular expression against the specified text
    // Returns the type of match that was found
    internal MatchType Match(ITextBufferReader targetReader, bool allowZeroLengthMatch) {

      // Prepare matching
      reader = targetReader;
      // Each run starts from the stored direction, because the lookbehind opcodes change
      // rightToLeft during a run.
      rightToLeft = originalRightToLeft;
      // Start offset, compared afterwards to tell whether the match consumed any text.
      int textPosition = reader.Offset;
      // Execution always starts at code 0, the compiler's outer branch op.
      GoTo(0);

      // Execute match logic
      bool loosely = MatchCore();

      // Cleanup after matching
      bool isMatch = allowZeroLengthMatch && captureStackSize > 0;
      // isMatch was read from captureStackSize before this reset, so a zero-length match is
      // accepted only when the caller allows it and at least one capture is still recorded;
      // resetting first would make that test always false.
      reader = null;
      intStackSize = 0;
      trackStackSize = 0;
      captureStackSize = 0;
      // Arrays that grew past their initial size during the run are replaced with fresh small
      // ones, releasing the larger buffers.
      if (intStack.Length > 20)
        intStack = new int[20];
      if (trackStack.Length > 40)
        trackStack = new int[40];
      if (captureStack.Length > 4)
        captureStack = new int[4];

      // Return NoMatch if the text position was not moved and it wasn't an allowable zero-length match
      if (!((targetReader.Offset != textPosition) || isMatch))
        return MatchType.NoMatch;

      // Return result
      if (!loosely)
        return MatchType.ExactMatch;
      // loosely is true only when some AutoCorrect op matched by ignoring case; for example,
      // pattern text Foo gives LooseMatch against foo and ExactMatch against Foo.
      return MatchType.LooseMatch;
    }

    // Determines whether there is a match at the current position of text
    private bool MatchCore() {
      MatchType matchResult;
      // Set when any AutoCorrect op matched only case-insensitively, and returned at opcode 29.
      bool isMatch = false;

      // Determine what op code is to be executed
      while (true) {
        // Each case either consumes input and moves on with continue, or breaks to fail, which
        // falls through to the backtrack step after the switch. Cases 80 and above are the
        // backtrack forms of lower opcodes: the base plus 0x40, or plus 0x80 for negative records.
        switch (opCode) {
          case 29:
            // End of program; it returns only whether the match was loose, and Match judges
            // success from how far the reader moved.
            return isMatch;

          case 16:
            // Branch: saves the text offset so that, if anything later fails, case 80 rewinds the
            // text and jumps to the alternative at argument 1.
            PushTrack(reader.Offset);
            Seek(2);
            continue;

          case 80:
            // The saved offset is on top here because the backtrack step has already popped the
            // code position stored above it.
            reader.Offset = PopTrack();
            GoTo(GetOpCodeArgument(1));
            continue;

          case 4:
            if (MatchStringSensitive(stringTable[GetOpCodeArgument(1)])) {
              Seek(2);
              continue;
            }
            break;

          case 1:
            if (MatchCharSensitive((char)GetOpCodeArgument(1))) {
              Seek(2);
              continue;
            }
            break;

          case 3:
            if (MatchCharClass(stringTable[GetOpCodeArgument(1)])) {
              Seek(2);
              continue;
            }
            break;

          case 33:
            // Non-word character: a single character outside wordCharClass.
            if (TextLengthRemaining() > 0 && !wordCharClass.Contains(TextChar())) {
              TextAdvance();
              Seek(1);
              continue;
            }
            break;

          case 2:
            // Negated character: any character other than argument 1; this fails at the end of the
            // text.
            if (MatchCharNegativeSensitive((char)GetOpCodeArgument(1))) {
              Seek(2);
              continue;
            }
            break;

          case 4 | AutoCorrect:
            // A case-only difference still succeeds but marks the whole result as loose.
            matchResult = MatchStringAutoCorrect(stringTable[GetOpCodeArgument(1)]);
            if (matchResult != MatchType.NoMatch) {
              if (matchResult == MatchType.LooseMatch)
                isMatch = true;
              Seek(2);
              continue;
            }
            break;

          case 1 | AutoCorrect:
            matchResult = MatchCharAutoCorrect((char)GetOpCodeArgument(1));
            if (matchResult != MatchType.NoMatch) {
              if (matchResult == MatchType.LooseMatch)
                isMatch = true;
              Seek(2);
              continue;
            }
            break;

          case 42:
            // Whitespace other than the four line-break characters; a line break leaves the inner
            // switch and fails.
            if (TextLengthRemaining() > 0 && char.IsWhiteSpace(TextChar())) {
              switch (TextChar()) {
                case '\n':
                case '\r':
                case '\u2028':
                case '\u2029':
                  break;
                default:
                  TextAdvance();
                  Seek(1);
                  continue;
              }
            }
            break;

          case 44:
            if (TextLengthRemaining() > 0) {
              // Only the four line-break characters match; any other character falls out of the
              // switch and fails.
              switch (TextChar()) {
                case '\n':
                case '\r':
                case '\u2028':
                case '\u2029':
                  TextAdvance();
                  Seek(1);
                  continue;
              }
            }
            break;

          case 4 | Insensitive:
            if (MatchStringInsensitive(stringTable[GetOpCodeArgument(1)])) {
              Seek(2);
              continue;
            }
            break;

          case 1 | Insensitive:
            if (MatchCharInsensitive((char)GetOpCodeArgument(1))) {
              Seek(2);
              continue;
            }
            break;

          case 2 | Insensitive:
          // Negated AutoCorrect characters are compared case-insensitively and never set the loose
          // flag.
          case 2 | AutoCorrect:
            if (MatchCharNegativeInsensitive((char)GetOpCodeArgument(1))) {
              Seek(2);
              continue;
            }
            break;

          case 38:
            if (TextLengthRemaining() > 0 && char.IsDigit(TextChar())) {
              TextAdvance();
              Seek(1);
              continue;
            }
            break;

          case 36:
            if (TextLengthRemaining() > 0 && char.IsLetter(TextChar())) {
              TextAdvance();
              Seek(1);
              continue;
            }
            break;

          case 22:
            // Loop or group start: saves the current offset for a following 17, 23 or 24 to pick
            // up, and the track record lets 86 drop it on failure.
            PushInt(reader.Offset);
            PushTrack();
            Seek(1);
            continue;

          case 21:
            // Unbounded loop with Minimum 0: -1 on the int stack makes the progress test in 17
            // pass on first entry, since no offset equals -1.
            PushInt(-1);
            PushTrack();
            Seek(1);
            continue;

          case 85:
          case 86:
            // Backtracking out of 21 or 22 discards the value they pushed and keeps failing.
            PopInt();
            break;

          case 17: {
              // End of an unbounded loop body. It goes round again only if the body consumed text,
              // which stops empty passes from repeating forever. Going again saves the pass start
              // and the current offset for 81; stopping leaves a negative record so that 145 can
              // restore the int stack.
              int position = PopInt();
              if (reader.Offset - position != 0) {
                PushTrack(position, reader.Offset);
                PushInt(reader.Offset);
                GoTo(GetOpCodeArgument(1));
                continue;
              }
              PushTrackNegative(position);
              Seek(2);
              continue;
            }

          case 81: {
              // The next pass failed. position receives the offset from the end of the last
              // completed pass and offset that pass's start, because they pop in reverse push
              // order. The text goes back to that end point and the loop exits forward with no
              // further passes.
              int position = PopTrack();
              int offset = PopTrack();
              PopInt();
              reader.Offset = position;
              PushTrackNegative(offset);
              Seek(2);
              continue;
            }

          case 145:
            // Backtracking through a loop exit puts the saved start offset back on the int stack
            // for earlier records, then keeps failing.
            PushInt(PopTrack());
            break;

          case 24:
            // Lookahead end: rewinds the text to the offset saved by the 22 at the start of the
            // lookaround, so the assertion consumes nothing.
            reader.Offset = PopInt();
            PushTrack(reader.Offset);
            Seek(1);
            continue;

          case 88:
            // Undoes 24 by putting the saved offset back and failing.
            PushInt(PopTrack());
            break;

          case 23: {
              // Capture group end: the start comes from the 22 at group start and the slot number
              // from argument 1.
              int position = PopInt();
              Capture(GetOpCodeArgument(1), position, reader.Offset);
              PushTrack(position);
              Seek(2);
              continue;
            }

          case 87:
            // Undoes 23: puts the start offset back for earlier records and clears the capture.
            PushInt(PopTrack());
            Uncapture();
            break;

          case 19:
            // Counted loop start: saves the offset and an initial count of 1 - Minimum taken from
            // argument 1.
            PushInt(reader.Offset, GetOpCodeArgument(1));
            PushTrack();
            Seek(2);
            continue;

          case 18:
            // Counted loop with Minimum 0: start offset -1 and count 0; the compiler follows this
            // with a jump straight to the check in 20.
            PushInt(-1, GetOpCodeArgument(1));
            PushTrack();
            Seek(2);
            continue;

          case 82:
          case 83:
            // Discards the offset and count pushed by 18 or 19.
            PopInt();
            PopInt();
            break;

          case 20: {
              // Counted loop end. The loop goes round again while count is below argument 2 and
              // either text was consumed or count is still negative. Example {2,5}: 19 starts the
              // count at -1 and argument 2 is 3, so completions push counts 0, 1, 2 and 3. The
              // check stops when it pops 3, after five passes.
              int count = PopInt();
              int position = PopInt();
              if (count < GetOpCodeArgument(2) &&
                ((reader.Offset - position != 0) || (count < 0))) {
                PushTrack(position);
                PushInt(reader.Offset, count + 1);
                GoTo(GetOpCodeArgument(1));
                continue;
              }
              PushTrackNegative(position, count);
              Seek(3);
              continue;
            }

          case 84: {
              // The next pass failed. A positive popped count means at least the minimum passes
              // were completed: the text returns to the end of the last pass and the loop exits
              // with the count lowered by one. Otherwise the offset is dropped, the previous
              // pass's position and count are restored, and failure continues. With {2,5}, a
              // failing second pass pops 0 and fails, while a failing third pass pops 1 and exits.
              int position = PopTrack();
              int count = PopInt();
              if (count > 0) {
                reader.Offset = PopInt();
                PushTrackNegative(position, count - 1);
                Seek(3);
                continue;
              }
              PopInt();
              PushInt(position, count - 1);
              break;
            }

          case 148: {
              // Backtracking through a counted-loop exit restores the offset and count it
              // recorded, then fails again.
              int count = PopTrack();
              int position = PopTrack();
              PushInt(position, count);
              break;
            }

          case 28:
            // Unconditional jump to argument 1, used to skip the remaining alternatives and to
            // enter loop checks.
            GoTo(GetOpCodeArgument(1));
            continue;

          case 34:
            // Any single character, line breaks included.
            if (TextLengthRemaining() > 0) {
              TextAdvance();
              Seek(1);
              continue;
            }
            break;

          case 40:
            // Hex digit: a character among 0-9 and A-F, ignoring case.
            if (TextLengthRemaining() > 0 && "0123456789ABCDEF".IndexOf(TextChar().ToString(), System.StringComparison.OrdinalIgnoreCase) != -1) {
              TextAdvance();
              Seek(1);
              continue;
            }
            break;

          case 46:
            if (TextLengthRemaining() > 0 && char.IsWhiteSpace(TextChar())) {
              TextAdvance();
              Seek(1);
              continue;
            }
            break;

          case 37:
            if (TextLengthRemaining() > 0 && !char.IsLetter(TextChar())) {
              TextAdvance();
              Seek(1);
              continue;
            }
            break;

          case 39:
            if (TextLengthRemaining() > 0 && !char.IsDigit(TextChar())) {
              TextAdvance();
              Seek(1);
              continue;
            }
            break;

          case 41:
            if (TextLengthRemaining() > 0 && "0123456789ABCDEF".IndexOf(TextChar().ToString(), System.StringComparison.OrdinalIgnoreCase) == -1) {
              TextAdvance();
              Seek(1);
              continue;
            }
            break;

          case 45:
            if (TextLengthRemaining() > 0) {
              switch (TextChar()) {
                case '\n':
                case '\r':
                case '\u2028':
                case '\u2029':
                  break;
                default:
                  TextAdvance();
                  Seek(1);
                  continue;
              }
            }
            break;

          case 47:
            if (TextLengthRemaining() > 0 && !char.IsWhiteSpace(TextChar())) {
              TextAdvance();
              Seek(1);
              continue;
            }
            break;

          case 43:
            // Succeeds on any non-whitespace character or on a line-break character, so only
            // whitespace other than line breaks fails.
            if (TextLengthRemaining() > 0) {
              if (!char.IsWhiteSpace(TextChar())) {
                TextAdvance();
                Seek(1);
                continue;
              }
              switch (TextChar()) {
                case '\n':
                case '\r':
                case '\u2028':
                case '\u2029':
                  TextAdvance();
                  Seek(1);
                  continue;
              }
            }
            break;

          case 32:
            if (TextLengthRemaining() > 0 && wordCharClass.Contains(TextChar())) {
              TextAdvance();
              Seek(1);
              continue;
            }
            break;

          case 9: {
              // Word boundary: the start and end of the text count as boundaries without examining
              // any character; elsewhere the characters before and after must differ in
              // wordCharClass membership.
              if (reader.IsAtStart || reader.IsAtEnd) {
                Seek(1);
                continue;
              }
              int wordCharBefore = (!reader.IsAtStart && wordCharClass.Contains(reader.PeekReverse()) ? 1 : 0);
              int wordCharAfter = (!reader.IsAtEnd && wordCharClass.Contains(reader.Peek()) ? 1 : 0);
              if (wordCharBefore != wordCharAfter) {
                Seek(1);
                continue;
              }
              break;
            }

          case 10: {
              // Non-boundary: fails at the start or end of the text; elsewhere both neighbours
              // must agree in word-class membership.
              if (!reader.IsAtStart && !reader.IsAtEnd) {
                int wordCharBefore = (!reader.IsAtStart && wordCharClass.Contains(reader.PeekReverse()) ? 1 : 0);
                int wordCharAfter = (!reader.IsAtEnd && wordCharClass.Contains(reader.Peek()) ? 1 : 0);
                if (wordCharBefore == wordCharAfter) {
                  Seek(1);
                  continue;
                }
              }
              break;
            }

          case 5:
            // Start of the text, whatever the current direction.
            if (reader.IsAtStart) {
              Seek(1);
              continue;
            }
            break;

          case 6:
            // End in the current direction: no characters remain.
            if (TextLengthRemaining() <= 0) {
              Seek(1);
              continue;
            }
            break;

          case 7:
            // Beginning of line: the start of the text, or just after a line-break character.
            if (reader.IsAtStart) {
              Seek(1);
              continue;
            }
            switch (reader.PeekReverse()) {
              case '\n':
              case '\r':
              case '\u2028':
              case '\u2029':
                Seek(1);
                continue;
            }
            break;

          case 8:
            // End of line: nothing remains, or the next character is a line break.
            if (TextLengthRemaining() <= 0) {
              Seek(1);
              continue;
            }
            switch (TextChar()) {
              case '\n':
              case '\r':
              case '\u2028':
              case '\u2029':
                Seek(1);
                continue;
            }
            break;

          case 25:
            // Lookaround start: saves the track and capture stack sizes, taken before this op's
            // own track record, so 26 and 27 can cut back to them.
            PushInt(trackStackSize, captureStackSize);
            PushTrack();
            Seek(1);
            continue;

          case 89:
            // Backtracking out of 25 drops the two saved sizes.
            PopInt();
            PopInt();
            break;

          case 26: {
              // The body of a negative lookaround matched, so the assertion fails. It unwinds the
              // track records (including the one from 25) and the captures made since 25, then
              // breaks so that backtracking resumes before the lookaround.
              int count2 = PopInt();
              int count1 = PopInt();
              while (trackStackSize > count1)
                PopTrack();
              while (captureStackSize > count2)
                Uncapture();
              break;
            }

          case 27: {
              // The lookaround succeeded: the body's track records, including the one from 25, are
              // dropped so later failures cannot re-enter the body. The capture-stack size is kept
              // for 91.
              int count2 = PopInt();
              int count1 = PopInt();
              while (trackStackSize > count1)
                PopTrack();
              PushTrack(count2);
              Seek(1);
              continue;
            }

          case 91: {
              // Backtracking past a finished lookaround clears the captures made inside it and
              // fails.
              int count2 = PopTrack();
              while (captureStackSize > count2)
                Uncapture();
              break;
            }

          case 31:
            // Lookbehind start: switches to right-to-left; the track record lets 95 switch back on
            // failure.
            rightToLeft = true;
            PushTrack();
            Seek(1);
            continue;

          case 95:
            rightToLeft = false;
            break;

          case 30:
            // Lookbehind end: back to left-to-right; 94 restores right-to-left if control
            // backtracks into it.
            rightToLeft = false;
            PushTrack();
            Seek(1);
            continue;

          case 94:
            rightToLeft = true;
            break;

          case 35:
            // Opcode 35 performs no test and always fails.
            break;

          default:
            throw new System.InvalidOperationException(string.Format(System.Globalization.CultureInfo.CurrentCulture, "Op code '{0}' not implemented.", opCode));
        }

        // Backtrack
        int backtrackPosition = PopTrack();
        // Negative entries come from PushTrackNegative, and the op at that position is re-entered
        // with 0x80 added; other entries get 0x40 added. For example, entry -12 written by a 17 at
        // position 12 runs case 145.
        if (backtrackPosition < 0) {
          codePosition = -backtrackPosition;
          opCode = codes[codePosition] | BackTrackNegative;
        }
        else {
          codePosition = backtrackPosition;
          opCode = codes[codePosition] | BackTrack;
        }
      }
    }

    // Tries to find a match against the specified text auto-correcting as appropriate
    private MatchType MatchCharAutoCorrect(char ch) {
      // Exact equality gives ExactMatch and equality after ToUpperInvariant gives LooseMatch; each
      // consumes one character.
      if (TextLengthRemaining() <= 0)
        return MatchType.NoMatch;
      if (TextChar() == ch) {
        TextAdvance();
        return MatchType.ExactMatch;
      }
      if (char.ToUpperInvariant(TextChar()) == char.ToUpperInvariant(ch)) {
        TextAdvance();
        return MatchType.LooseMatch;
      }
      return MatchType.NoMatch;
    }

    // Tries to find a match against the specified text using the given class's lookup string
    private bool MatchCharClass(string charClassLookupString) {
      if (TextLengthRemaining() <= 0)
        return false;
      // Membership is decided by CharClass.IsLookupStringMatch on the stored lookup string.
      if (CharClass.IsLookupStringMatch(charClassLookupString, TextChar())) {
        TextAdvance();
        return true;
      }
      return false;
    }

    // Tries to find a match against the specified text ignoring case
    private bool MatchCharInsensitive(char ch) {
      if (TextLengthRemaining() <= 0)
        return false;
      // Compares invariant upper-case forms, so the current culture does not affect the result.
      if (char.ToUpperInvariant(TextChar()) == char.ToUpperInvariant(ch)) {
        TextAdvance();
        return true;
      }
      return false;
    }

    // Tries to find a match against the specified text
    private bool MatchCharSensitive(char ch) {
      if (TextLengthRemaining() <= 0)
        return false;
      if (TextChar() == ch) {
        TextAdvance();
        return true;
      }
      return false;
    }

    // Tries to find a match against the specified text ignoring case
    private bool MatchCharNegativeInsensitive(char ch) {
      if (TextLengthRemaining() <= 0)
        return false;
      // Consumes any character whose upper-case form differs from that of ch, and fails at the end
      // of the text.
      if (char.ToUpperInvariant(TextChar()) != char.ToUpperInvariant(ch)) {
        TextAdvance();
        return true;
      }
      return false;
    }

    // Tries to find a match against the specified text
    private bool MatchCharNegativeSensitive(char ch) {
      if (TextLengthRemaining() <= 0)
        return false;
      // Consumes any character other than ch, and fails at the end of the text.
      if (TextChar() != ch) {
        TextAdvance();
        return true;
      }
      return false;
    }

    // Tries to find a match against the specified text auto-correcting as appropriate
    private MatchType MatchStringAutoCorrect(string str) {

      // If there is not enough text left, then there cannot be a match
      int stringLength = str.Length;
      // A remainder shorter than the string fails without reading anything.
      if (TextLengthRemaining() < stringLength)
        return MatchType.NoMatch;

      // Read and perform case-insensitive match
      int textOffset = reader.Offset;
      bool looseMatch = false;

      // Right-to-left compares from the string's last character backward. After ReadReverse, Peek
      // shows the character just read, and after Read, PeekReverse does, so the case-insensitive
      // retry tests that same character.
      if (rightToLeft)
        for (int index = stringLength; index > 0; ) {
          if (reader.ReadReverse() != str[--index]) {
            if (char.ToUpperInvariant(reader.Peek()) == char.ToUpperInvariant(str[index]))
              looseMatch = true;
            else {
              // On failure the reader returns to where this op started, so a failed op consumes
              // nothing.
              reader.Offset = textOffset;
              return MatchType.NoMatch;
            }
          }
        }
      else
        for (int index = 0; index < stringLength; ) {
          if (reader.Read() != str[index++]) {
            if (char.ToUpperInvariant(reader.PeekReverse()) == char.ToUpperInvariant(str[index - 1]))
              looseMatch = true;
            else {
              reader.Offset = textOffset;
              return MatchType.NoMatch;
            }
          }
        }

      // Example: Foo against fOo reads f, O and o; the first two differ only in case, so the
      // result is LooseMatch.
      if (!looseMatch)
        return MatchType.ExactMatch;
      return MatchType.LooseMatch;
    }

    // Tries to find a match against the specified text ignoring case
    private bool MatchStringInsensitive(string str) {

      // If there is not enough text left, then there cannot be a match
      int stringLength = str.Length;
      // Same shape as the AutoCorrect version, except that any case-insensitive mismatch fails
      // outright.
      if (TextLengthRemaining() < stringLength)
        return false;

      // Read and perform case-insensitive match
      int textOffset = reader.Offset;

      if (rightToLeft)
        for (int index = stringLength; index > 0; ) {
          if (char.ToUpperInvariant(reader.ReadReverse()) != char.ToUpperInvariant(str[--index])) {
            reader.Offset = textOffset;
            return false;
          }
        }
      else
        for (int index = 0; index < stringLength; ) {
          if (char.ToUpperInvariant(reader.Read()) != char.ToUpperInvariant(str[index++])) {
            reader.Offset = textOffset;
            return false;
          }
        }

      return true;
    }

    // Tries to find a match against the specified text
    private bool MatchStringSensitive(string str) {

      // If there is not enough text left, then there cannot be a match
      int stringLength = str.Length;
      // Same shape again, with exact character comparison.
      if (TextLengthRemaining() < stringLength)
        return false;

      // Read and perform case-sensitive match
      int textOffset = reader.Offset;

      if (rightToLeft)
        for (int index = stringLength; index > 0; ) {
          if (reader.ReadReverse() != str[--index]) {
            reader.Offset = textOffset;
            return false;
          }
        }
      else
        for (int index = 0; index < stringLength; ) {
          if (reader.Read() != str[index++]) {
            reader.Offset = textOffset;
            return false;
          }
        }

      return true;
    }

    // Tries to perform a match using this regular expression against the specified text
    // Returns the type of match that was found
    internal MatchType MatchWithCapture(ITextBufferReader targetReader, out int[] captureResults) {

      // Clear all captures
      for (int index = 0; index < captures.Length; index++)
        captures[index] = -1;

      // Perform the match
      MatchType result = Match(targetReader, true);

      // Return the captures
      captureResults = captures;

      // Return the result
      return result;

    }

    // Pops the top element off the integer stack
    private int PopInt() {
      // Precondition: the stack is not empty; opcodes pop only values that their partner ops
      // pushed.
      return intStack[--intStackSize];
    }

    // Pops the top element off the tracking stack
    private int PopTrack() {
      // Precondition: the stack is not empty; the backtrack step pops a code position, then the
      // re-entered op pops the values stored beneath it.
      return trackStack[--trackStackSize];
    }

    // Pushes an element onto the integer stack
    private void PushInt(int value) {
      if (intStackSize >= intStack.Length)
        ResizeIntStack();
      intStack[intStackSize++] = value;
    }

    // Pushes an element pair onto the integer stack
    private void PushInt(int value1, int value2) {
      // Grows when fewer than two free slots remain; a single doubling is enough because the stack
      // never has fewer than 20 slots.
      if (intStackSize + 1 >= intStack.Length)
        ResizeIntStack();
      intStack[intStackSize++] = value1;
      intStack[intStackSize++] = value2;
    }

    // Pushes an element onto the tracking stack
    private void PushTrack() {
      if (trackStackSize >= trackStack.Length)
        ResizeTrackStack();
      // A bare record holding only the current code position, which tells the backtrack step which
      // op to re-enter.
      trackStack[trackStackSize++] = codePosition;
    }

    // Pushes an element pair onto the tracking stack
    private void PushTrack(int arg) {
      if (trackStackSize + 1 >= trackStack.Length)
        ResizeTrackStack();
      trackStack[trackStackSize++] = arg;
      // The code position is always the top word, so the backtrack step pops it before the
      // op-specific pops.
      trackStack[trackStackSize++] = codePosition;
    }

    // Pushes an element pair onto the tracking stack
    private void PushTrack(int arg1, int arg2) {
      if (trackStackSize + 2 >= trackStack.Length)
        ResizeTrackStack();
      trackStack[trackStackSize++] = arg1;
      trackStack[trackStackSize++] = arg2;
      trackStack[trackStackSize++] = codePosition;
    }

    // Pushes an element pair onto the tracking stack
    private void PushTrackNegative(int arg) {
      if (trackStackSize + 1 >= trackStack.Length)
        ResizeTrackStack();
      trackStack[trackStackSize++] = arg;
      // Stores the code position negated, which selects the BackTrackNegative form when the record
      // is popped.
      trackStack[trackStackSize++] = -codePosition;
    }

    // Pushes an element pair onto the tracking stack
    private void PushTrackNegative(int arg1, int arg2) {
      if (trackStackSize + 2 >= trackStack.Length)
        ResizeTrackStack();
      trackStack[trackStackSize++] = arg1;
      trackStack[trackStackSize++] = arg2;
      trackStack[trackStackSize++] = -codePosition;
    }

    // Resizes the integer stack
    private void ResizeIntStack() {
      // Doubles capacity and copies only the live entries.
      int[] destinationArray = new int[(2 * intStack.Length)];
      System.Array.Copy(intStack, 0, destinationArray, 0, intStackSize);
      intStack = destinationArray;
    }

    // Resizes the tracking stack
    private void ResizeTrackStack() {
      int[] destinationArray = new int[(2 * trackStack.Length)];
      System.Array.Copy(trackStack, 0, destinationArray, 0, trackStackSize);
      trackStack = destinationArray;
    }

    // Increments the opcode pointer by the specified amount
    private void Seek(int delta) {
      // Deltas equal the op's word count: 1 with no argument, 2 with one and 3 with two.
      GoTo(codePosition + delta);
    }

    // Advances the text pointer appropriately depending on right to left direction
    private void TextAdvance() {
      // In right-to-left mode, advancing moves the reader backward.
      if (rightToLeft)
        reader.ReadReverse();
      else
        reader.Read();
    }

    // Gets the text position appropriately depending on right to left direction
    private char TextChar() {
      // Returns the next character in the current direction, which in right-to-left mode is the
      // one before the offset.
      if (rightToLeft)
        return reader.PeekReverse();
      else
        return reader.Peek();
    }

    // Gets the length of the remaining target text depending on right to left direction
    private int TextLengthRemaining() {
      // Right-to-left, the remaining count is reader.Offset plus reader.OffsetDelta;
      // left-to-right, it is the characters from the offset up to reader.Length.
      if (rightToLeft)
        return reader.Offset + reader.OffsetDelta;
      else
        return reader.Length - reader.Offset;
    }

  }

}
