namespace QuaneniaSoftware.SyntaxEditor {
	using System.Collections.Generic;
	using System.Globalization;
	using System.Text;

	/// <summary>
	/// Represents the contextual processing engine for regular expression parsing.
	/// </summary>
	internal class RegexParser {

		// Private internal members
		private bool allowCapturing;
		private CaseSensitivity caseSensitivity;
		private bool isReplacementPattern;
		private string pattern;
		private int patternPosition;

		/// <summary>
		/// Adds a node to a concatenation node.
		/// </summary>
		/// <param name="concatenationNode">The concatenation node to receive the new node.</param>
		/// <param name="childNode">The node to add.</param>
		private void AddNode(RegexNode concatenationNode, RegexNode childNode) {
			
			// Check for an existing alternation node
			if (concatenationNode.Children.Count > 0) {

				// Check if the last node in the current children is an alternation
				RegexNode lastNode = concatenationNode.Children[concatenationNode.Children.Count - 1];
				// When the previous sibling is an alternation, a new element belongs to its last
				// branch, not after the alternation. For "ab|cd", the 'd' is appended to the
				// branch that holds 'c'.
				if ((lastNode.NodeType == RegexNodeType.Alternation) && (lastNode.Children.Count > 0)) {

					// Get the last child of the alternation
					RegexNode subNode = lastNode.Children[lastNode.Children.Count - 1];

					// Check if a concatenation node already exists
					if (subNode.NodeType == RegexNodeType.Concatenation) {
						// The quantifier check runs when the node is added, so a trailing '*',
						// '+', '?' or '{' binds to the element just parsed.
						subNode.Children.Add(ProcessPostUnaryOperator(childNode));
						return;
					}
					else {

						// Create a new concatenation node within the alternation
						RegexNode newAlternationNode = new RegexNode(RegexNodeType.Concatenation);
						// A single-element branch is wrapped in a concatenation first, so that
						// later elements extend that branch.
						newAlternationNode.Children.Add(subNode);
						newAlternationNode.Children.Add(ProcessPostUnaryOperator(childNode));
						lastNode.Children[lastNode.Children.Count - 1] = newAlternationNode;
						return;
					}
				}
			}

			// Add the child
			concatenationNode.Children.Add(ProcessPostUnaryOperator(childNode));
		}

		/// <summary>
		/// Returns the byte value represented by the specified hexadecimal character.
		/// </summary>
		/// <param name="ch">The hexadecimal character to evaluate.</param>
		/// <returns>A byte value.</returns>
		private static byte GetByteValueOfHexCharacter(char ch) {
			// For 'c' the letter branch yields 10 + ('C' - 'A') = 12. Lowercase is upper-cased
			// first, so both cases give the same value.
			if (char.IsNumber(ch)) return byte.Parse(ch.ToString(), CultureInfo.InvariantCulture);
			else if ("ABCDEF".IndexOf(ch.ToString(), System.StringComparison.OrdinalIgnoreCase) != -1) return System.Convert.ToByte(10 + char.ToUpper(ch, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)[0] - 'A');
			else throw new InvalidRegexPatternException("Invalid encoded character specification.");
		}

		/// <summary>
		/// Gets the next character from the pattern and whether it was escaped.
		/// </summary>
		/// <param name="ch">Receives the character.</param>
		/// <param name="isEscapedChar">Receives whether the character was escaped.</param>
		private void GetCharacter(out char ch, out bool isEscapedChar) {

			// Get the character
			ch = Pop();

			// Handle escaped characters
			if ((ch == '\\') && (!this.IsEnd)) {

				// The backslash has already been popped. From here on, ch is the escape letter or
				// the start of an octal sequence.
				isEscapedChar = true;

				ch = Peek();
				switch (ch) {

					// Bell character
					case 'a':
						ch = System.Convert.ToChar(7);
						Pop();
						break;

					// Escape character
					case 'e':
						ch = System.Convert.ToChar(27);
						Pop();
						break;

					// Form-feed character
					case 'f':
						ch = System.Convert.ToChar(12);
						Pop();
						break;

					// Line-feed character
					case 'n':
						ch = System.Convert.ToChar(10);
						Pop();
						break;

					// Carriage return character
					case 'r':
						ch = System.Convert.ToChar(13);
						Pop();
						break;

					// Tab character
					case 't':
						ch = System.Convert.ToChar(9);
						Pop();
						break;

					// UTF-16 character
					case 'u':
						int decimalValue = 0;

						// Pop the marker
						Pop();

						// Get four hex characters
						for (int hexLoop = 0; hexLoop < 4; hexLoop++ ) {
							ch = Pop();
							byte hexCharValue = GetByteValueOfHexCharacter(ch);
							decimalValue |= (hexCharValue << ((3 - hexLoop) * 4));
						}

						ch = System.Convert.ToChar(decimalValue);
						break;

					// Vertical tab (VT) character
					case 'v':
						ch = System.Convert.ToChar(11);
						Pop();
						break;

					// Hexadecimal character
					case 'x':
						int hexValue = 0;

						// Pop the marker
						Pop();

						// Get two hex characters
						for (int hexLoop = 0; hexLoop < 2; hexLoop++) {
							ch = Pop();
							byte hexCharValue = GetByteValueOfHexCharacter(ch);
							// Two hex digits fill 8 bits. For example, \x4F gives 4*16 + 15 = 79.
							hexValue |= (hexCharValue << ((1 - hexLoop) * 4));
						}

						ch = System.Convert.ToChar(hexValue);
						break;

					// Octal character (must follow escaped \)
					default:

						// Try to pop three characters and determine if they are an octal sequence
						string octalText = Peek(3);

						// Check if three characters are available
						if ((octalText.Length == 3) && (OctalToDecimal(octalText) != -1)) {
							// For example, \101 gives 1*64 + 0*8 + 1 = 65.
							ch = System.Convert.ToChar(OctalToDecimal(octalText));
							this.Skip(3);
						}
						else {

							// Not an octal character
							ch = Pop();
						}
						break;

				}

			}
			else isEscapedChar = false;

		}

		/// <summary>
		/// Gets a value indicating whether the end of the regular expression pattern has been reached.
		/// </summary>
		/// <value><c>true</c> if the end of the regular expression pattern has been reached; otherwise, <c>false</c>.</value>
		private bool IsEnd {
			// Peek() and Pop() index the string directly and throw past the end, so callers test
			// IsEnd first.
			get { return patternPosition >= pattern.Length; }
		}

		/// <summary>
		/// Converts an octal string to a decimal value or -1 if the value is not valid.
		/// </summary>
		/// <param name="text">The text to convert.</param>
		/// <returns>The decimal value that corresponds to the octal string or -1 if the value is not valid.</returns>
		private static int OctalToDecimal(string text) {

			int value = 0;

			// Parse octal value
			for (int loop = 0; loop < text.Length; loop++) {
				// Rejecting digits 8 and 9 here keeps each digit within 3 bits, so OR-ing the
				// shifted digits works like addition.
				if ("01234567".IndexOf(text[loop]) == -1) return -1;
				// The hex-digit helper is reused because 0 to 7 have the same value in both bases.
				// Each digit moves 3 bits left per remaining position.
				value |= (GetByteValueOfHexCharacter(text[loop]) << ((text.Length - 1 - loop) * 3));
			}

			return value;

		}

		/// <summary>
		/// Parses the specified pattern, processing into a regular expression structure.
		/// </summary>
		/// <param name="requestPattern">The regular expression pattern text.</param>
		/// <param name="requestAllowCapturing">Whether <see cref="RegexNodeType.CapturingGroup"/> nodes are allowed.</param>
		/// <param name="requestIsReplacementPattern">Whether the pattern is to be processed as a replacement pattern.</param>
		/// <param name="requestCaseSensitivity">A <see cref="CaseSensitivity"/> value that indicates whether the regular expression is processed in a case-sensitive manner.</param>
		/// <returns>The contextual regular expression intermediary structure produced from parsing the specified pattern.</returns>
		internal RegexNode ParsePattern(string requestPattern, bool requestAllowCapturing, bool requestIsReplacementPattern, CaseSensitivity requestCaseSensitivity) {
			// Reduce runs after the whole pattern is parsed, so it sees the complete tree rather
			// than partial subtrees.
			return this.ParsePatternCore(requestPattern, requestAllowCapturing, requestIsReplacementPattern, requestCaseSensitivity).Reduce();
		}

		/// <summary>
		/// Parses the specified pattern, processing into a <see cref="RegexNode"/>, mapping macros to the intermediary structure, and reducing it.
		/// </summary>
		/// <param name="requestPattern">The regular expression pattern text.</param>
		/// <param name="requestAllowCapturing">Whether <see cref="RegexNodeType.CapturingGroup"/> nodes are allowed.</param>
		/// <param name="requestIsReplacementPattern">Whether the pattern is to be processed as a replacement pattern.</param>
		/// <param name="macroMap">A <see cref="IRegexMacroMap"/> implementation used to map macros and convert regular expressions to their fully qualified pattern representation.</param>
		/// <param name="requestCaseSensitivity">A <see cref="CaseSensitivity"/> value that indicates whether the regular expression is processed in a case-sensitive manner.</param>
		/// <returns>The contextual regular expression intermediary structure produced from parsing the specified pattern and mapping the optional macros to their associated regular expressions.</returns>
		internal RegexNode ParsePatternAndExpandMacros(string requestPattern, bool requestAllowCapturing, bool requestIsReplacementPattern, IRegexMacroMap macroMap, CaseSensitivity requestCaseSensitivity) {
			// Macros are expanded before Reduce, so nodes pulled in from the macro map are reduced
			// along with the rest of the tree.
			return this.ParsePatternCore(requestPattern, requestAllowCapturing, requestIsReplacementPattern, requestCaseSensitivity).ExpandMacros(macroMap).Reduce();
		}

		/// <summary>
		/// Parses the specified pattern, processing into a regular expression structure.
		/// </summary>
		/// <param name="requestPattern">The regular expression pattern text.</param>
		/// <param name="requestAllowCapturing">Whether <see cref="RegexNodeType.CapturingGroup"/> nodes are allowed.</param>
		/// <param name="requestIsReplacementPattern">Whether the pattern is to be processed as a replacement pattern.</param>
		/// <param name="requestCaseSensitivity">A <see cref="CaseSensitivity"/> value that indicates whether the regular expression is processed in a case-sensitive manner.</param>
		/// <returns>The <see cref="RegexNode"/> produced from parsing the specified pattern.</returns>
		private RegexNode ParsePatternCore(string requestPattern, bool requestAllowCapturing, bool requestIsReplacementPattern, CaseSensitivity requestCaseSensitivity) {
			// All parse state is reset here, so one parser instance can be reused for a new
			// pattern, but not for two parses at once.
			this.pattern = requestPattern;
			this.allowCapturing = requestAllowCapturing;
			this.isReplacementPattern = requestIsReplacementPattern;
			this.patternPosition = 0;
			this.caseSensitivity = requestCaseSensitivity;

			// Parsing starts at index 0 and runs to the end of the pattern, because an unescaped
			// ')' is the only thing that stops the top level early.
			return this.ProcessNode(0, false);
		}

		/// <summary>
		/// Peeks at the next character in the pattern.
		/// </summary>
		/// <returns>A character.</returns>
		private char Peek() {
			return this.pattern[this.patternPosition];
		}

		/// <summary>
		/// Peeks at the specified number of characters starting at the next character in the pattern.
		/// </summary>
		/// <param name="length">The number of characters to return.</param>
		/// <returns>a string of up to the number of specified characters.</returns>
		private string Peek(int length) {
			string returnText = string.Empty;
			for (int loop = 0; loop < length; loop++) {
				// Returns fewer characters near the end instead of throwing; callers check the
				// length, as the octal check does with 3.
				if (this.patternPosition + loop >= this.pattern.Length) break;
				returnText += this.pattern[this.patternPosition + loop].ToString();
			}
			return returnText;
		}

		/// <summary>
		/// Pops the next character in the pattern.
		/// </summary>
		/// <returns>A character.</returns>
		private char Pop() {
			return this.pattern[this.patternPosition++];
		}

		/// <summary>
		/// Processes an advanced grouping construct.
		/// </summary>
		/// <returns>The <see cref="RegexNode"/> created by processing the advanced grouping construct.</returns>
		private RegexNode ProcessAdvancedGroupingConstruct() {
			char ch;
			bool isEscapedChar;

			// Check if we're at the end
			string text = string.Empty;
			if (this.IsEnd) throw new InvalidRegexPatternException("Unexpected end in regular expression advanced grouping construct.");

			// Check next character
			ch = this.Pop();
			switch (ch) {
				
				// Comment group
				case '#':

					// Find end of comment
					while (true) {
						if (this.IsEnd) throw new InvalidRegexPatternException("Unexpected end in regular expression advanced grouping construct.");
						this.GetCharacter(out ch, out isEscapedChar);
						// The comment text runs up to the first ')' and does not go through
						// ProcessNode, so parentheses inside it are not parsed.
						if (ch == ')') break; // End of comment group
						else text += ch.ToString(); // Part of the comment
					}
					// Create the comment node
					return new RegexNode(RegexNodeType.Comment, text);

				// Zero-width positive and negative lookahead
				case '!':
				case '=':
					// The lookahead body is parsed from the current position and ends at its
					// matching ')', which ProcessNode consumes.
					return new RegexNode(ch == '=' ? RegexNodeType.ZeroWidthPositiveLookahead : RegexNodeType.ZeroWidthNegativeLookahead, this.ProcessNode(patternPosition, false));

				// Zero-width positive and negative look-behind
				case '<':

					// Check if we're at the end
					if (this.IsEnd) throw new InvalidRegexPatternException("Unexpected end in regular expression look-behind construct.");

					// Check next character
					this.GetCharacter(out ch, out isEscapedChar);
					// Only '=' after '<' gives a positive look-behind; any other character gives a
					// negative one.
					return new RegexNode(ch == '=' ? RegexNodeType.ZeroWidthPositiveLookbehind : RegexNodeType.ZeroWidthNegativeLookbehind, this.ProcessNode(patternPosition, false));

			}

			// Unknown grouping construct
			throw new InvalidRegexPatternException("Unknown regular expression advanced grouping construct.");
		}

		/// <summary>
		/// Processes a character class.
		/// </summary>
		/// <returns>The <see cref="RegexNode"/> created by processing the character class.</returns>
		private RegexNode ProcessCharClass() {
			char ch;
			bool isNegated = false;
			bool isEscapedChar;
			CharClass charClass = new CharClass();

			// Check if we're at the end
			if (this.IsEnd) throw new InvalidRegexPatternException("Unexpected end in regular expression character class.");

			// Check for negation
			if (this.Peek() == '^') {

				// Pop ^ off
				this.Pop();
				// '^' negates only in first position; anywhere else it is added as a literal
				// member.
				isNegated = true;

			}

			// Iterate the contents
			while(true) {

				// Check if we're at the end
				if (this.IsEnd) throw new InvalidRegexPatternException("Unexpected end in regular expression character class.");

				// Get the next character
				this.GetCharacter(out ch, out isEscapedChar);

				// End check
				if ((isEscapedChar == false) && (ch == ']')) break;

				// Check for escaped character group-specifier
				if ((isEscapedChar) && ("dpswDPSW".IndexOf(ch) != -1)) {
					switch (ch) {

						// Decimal digit
						case 'd':
							charClass.AddRange(CharClass.Digit);
							break;

						// Unicode Category
						case 'p':
							// \p and \P read their {Name} right after the letter, taking the
							// position past it.
							charClass.AddCategory(this.ProcessUnicodeGeneralCategory(), false);
							break;

						// White space
						case 's':
							charClass.AddRange(CharClass.Whitespace);
							break;

						// Any word character
						case 'w':
							charClass.AddRange(CharClass.Word);
							break;

						// Non-decimal digit
						case 'D':
							charClass.AddRange(CharClass.NonDigit);
							break;

						// Non-Unicode Category
						case 'P':
							charClass.AddCategory(this.ProcessUnicodeGeneralCategory(), true);
							break;

						// Non-white space
						case 'S':
							charClass.AddRange(CharClass.NonWhitespace);
							break;

						// Any non-word character
						case 'W':
							charClass.AddRange(CharClass.NonWord);
							break;

					}
				}
				else {

					// Check for a range (not at the end of the string and followed by -)
					if ((this.IsEnd == false) && (this.Peek() == '-') && (this.Peek(2) != "-]")) {

						// The '-' is consumed here. The next character, which may be escaped, is
						// the inclusive end of the range.
						this.Pop();

						char endCh;
						this.GetCharacter(out endCh, out isEscapedChar);

						// Add a range
						charClass.Add(ch, endCh);

						if (this.caseSensitivity != CaseSensitivity.Sensitive) {

							// Add the other case of each letter in the range
							char addCh;
							char loopCh = ch;
							// The char.MaxValue guard stops ++loopCh from wrapping to 0 and
							// looping forever when the range ends at U+FFFF.
							while ((loopCh <= endCh) && (loopCh < char.MaxValue)) {

								if (char.IsLower(loopCh)) {
									addCh = char.ToUpper(loopCh, CultureInfo.InvariantCulture);
									// For the case-insensitive range a-c, this adds A, B and C to
									// the class.
									if (!charClass.Contains(addCh)) charClass.Add(addCh);
								}
								else if (char.IsUpper(loopCh)) {
									addCh = char.ToLower(loopCh, CultureInfo.InvariantCulture);
									if (!charClass.Contains(addCh)) charClass.Add(addCh);
								}

								++loopCh;

							}

						}

					}
					else {

						// A single letter is stored in both cases when the match is not
						// case-sensitive. Non-letters are added once.
						if ((this.caseSensitivity != CaseSensitivity.Sensitive) && (char.IsLetter(ch))) {
							charClass.Add(char.ToUpper(ch, CultureInfo.InvariantCulture));
							charClass.Add(char.ToLower(ch, CultureInfo.InvariantCulture));
						}
						else {
							// Add a single character
							charClass.Add(ch);
						}

					}

				}

			}

			// Create the class node
			return new RegexNode(charClass, isNegated);

		}

		/// <summary>
		/// Processes a macro reference <see cref="RegexNode"/>.
		/// </summary>
		/// <returns>The <see cref="RegexNode"/> created by processing the macro reference.</returns>
		private RegexNode ProcessMacro() {

			char ch;
			bool isEscapedChar;
			string text = string.Empty;

			// Iterate through characters
			while (true) {

				// Check if we're at the end
				if (this.IsEnd) throw new InvalidRegexPatternException("Unexpected end in regular expression macro reference.");

				// Get the character
				this.GetCharacter(out ch, out isEscapedChar);

				// End check
				if ((isEscapedChar == false) && (ch == '}')) break;

				// Add a character
				text += ch.ToString();
			}

			// Create the node
			return new RegexNode(RegexNodeType.MacroReference, text);
		}

		/// <summary>
		/// Processes a regular expression node.
		/// </summary>
		/// <param name="startIndex">The starting pattern character index.</param>
		/// <param name="processOne">Whether to process only one group of characters for alternate processing.</param>
		/// <returns>The <see cref="RegexNode"/> created by processing the regular expression node.</returns>
		private RegexNode ProcessNode(int startIndex, bool processOne) {

			//--- Contextual information --------------------------------------
			char currentChar;
			// busyProcessingOne also ends this call after the element that follows an unescaped
			// ')'. The ')' itself is consumed and not added.
			bool currentCharIsEscaped;

			// Create the contextual concatenation node
			RegexNode concatenationNode = new RegexNode(RegexNodeType.Concatenation);
			//--- End: Contextual information ---------------------------------

			// Update the current position and check if it's within a loop
			patternPosition = startIndex;

			// Cache the original setting
			bool busyProcessingOne = processOne;

			// Iterate the contents
			while (true) {

				// End of input ends the current level, so an unclosed '(' takes the rest of the
				// pattern instead of throwing here.
				if (IsEnd) break;

				// Store the current start index in case we need it
				startIndex = patternPosition;

				// Get the current character
				this.GetCharacter(out currentChar, out currentCharIsEscaped);

				// Check if it's a pattern
				if (isReplacementPattern == false) {

					// Check if the current character is escaped
					if (currentCharIsEscaped) {

						// Handle the escaped character
						switch (currentChar) {

							// A zero-width boundary between \w and \W
							case 'b':
								this.AddNode(concatenationNode, new RegexNode(RegexNodeType.ZeroWidthWordBoundary));
								break;

							// The decimal digit character class
							case 'd':
								this.AddNode(concatenationNode, new RegexNode(RegexNodeType.InternalDecimalDigitCharacterClass));
								break;

							// Unicode Category
							case 'p': {
								CharClass charClass = new CharClass();
								charClass.AddCategory(this.ProcessUnicodeGeneralCategory(), false);
								this.AddNode(concatenationNode, new RegexNode(charClass, false));
								break;
							}

							// The white space character class
							case 's':
								this.AddNode(concatenationNode, new RegexNode(RegexNodeType.InternalWhitespaceCharacterClass));
								break;

							// The word character class
							case 'w':
								this.AddNode(concatenationNode, new RegexNode(RegexNodeType.InternalWordCharacterClass));
								break;

							// A zero-width end of string boundary
							case 'z':
								this.AddNode(concatenationNode, new RegexNode(RegexNodeType.ZeroWidthEndOfString));
								break;

							// A zero-width beginning boundary
							case 'A':
								this.AddNode(concatenationNode, new RegexNode(RegexNodeType.ZeroWidthBeginningOfString));
								break;

							// A zero-width boundary not between \w and \W
							case 'B':
								this.AddNode(concatenationNode, new RegexNode(RegexNodeType.ZeroWidthWordNonBoundary));
								break;

							// The non-decimal digit character class
							case 'D':
								this.AddNode(concatenationNode, new RegexNode(RegexNodeType.InternalNonDecimalDigitCharacterClass));
								break;

							// Non-Unicode Category
							case 'P': {
								CharClass charClass = new CharClass();
								charClass.AddCategory(this.ProcessUnicodeGeneralCategory(), true);
								this.AddNode(concatenationNode, new RegexNode(charClass, false));
								break;
							}

							// The non-white space character class
							case 'S':
								this.AddNode(concatenationNode, new RegexNode(RegexNodeType.InternalNonWhitespaceCharacterClass));
								break;

							// The non-word character class
							case 'W':
								this.AddNode(concatenationNode, new RegexNode(RegexNodeType.InternalNonWordCharacterClass));
								break;

							// Just a character
							default:
								this.AddNode(concatenationNode, new RegexNode(RegexNodeType.Character, currentChar, this.caseSensitivity));
								break;

						}
					}
					else {

						// Handle the unescaped character
						switch (currentChar) {

							// Unescaped white space is ignored
							case '\t':
							case '\n':
							case '\r':
							case ' ':
								// Unescaped spaces, tabs and line breaks are layout only. A
								// literal space must be escaped or quoted.
								continue;

							// Quoted string
							case '"':
								// "..." is a literal string node; escape sequences inside it are
								// decoded by GetCharacter.
								this.AddNode(concatenationNode, ProcessQuotedString());
								break;

							// An alternation
							case '|':

								// Check if there are children to operate against
								if (concatenationNode.Children.Count == 0) throw new InvalidRegexPatternException("No left expression for operand |.");

								// Get the last child node
								RegexNode lastChildNode = concatenationNode.Children[concatenationNode.Children.Count - 1];

								// Does the expression already have an alternation as it's last child
								if (lastChildNode.NodeType == RegexNodeType.Alternation) {

									// Yes, just add this expression to the alteration
									lastChildNode.Children.Add(this.ProcessNode(this.patternPosition, true));

								}
								else {

									// Find the last expression added to the concation
									int childLoop = concatenationNode.Children.Count - 1;
									// Only the elements after the last earlier alternation form
									// the left branch. Elements before it stay outside as
									// siblings.
									while (childLoop >= 0) {
										if (concatenationNode.Children[childLoop].NodeType == RegexNodeType.Alternation) break;
										--childLoop;
									}

									// Create a new alternation node
									lastChildNode = new RegexNode(RegexNodeType.Concatenation);

									// Remove the nodes we will be putting inside the alternation
									for (int childRemoveLoop = childLoop + 1; childRemoveLoop < concatenationNode.Children.Count; childRemoveLoop++) {
										lastChildNode.Children.Add(concatenationNode.Children[childRemoveLoop]);
									}

									// The moved elements are removed so they appear only once,
									// inside the new first branch.
									concatenationNode.Children.RemoveRange(childLoop + 1, concatenationNode.Children.Count - (childLoop + 1));

									// New alternation node
									RegexNode alternationNode = new RegexNode(RegexNodeType.Alternation);

									// Add the concentation to the alteration
									alternationNode.Children.Add(lastChildNode);

									// Add the remainder
									alternationNode.Children.Add(this.ProcessNode(this.patternPosition, true));

									// Add the alternation to the concatenation
									concatenationNode.Children.Add(alternationNode);

								}
								break;

							// Any character except a line feed
							case '.':
								// The '\n' stored with AnyCharacter is the one character '.' does
								// not match. It is case-sensitive, so case folding never widens
								// it.
								this.AddNode(concatenationNode, new RegexNode(RegexNodeType.AnyCharacter, '\n', CaseSensitivity.Sensitive));
								break;

							// Zero-width beginning of line when not in a character class
							case '^':
								this.AddNode(concatenationNode, new RegexNode(RegexNodeType.ZeroWidthBeginningOfLine));
								break;

							// Zero-width end of line
							case '$':
								this.AddNode(concatenationNode, new RegexNode(RegexNodeType.ZeroWidthEndOfLine));
								break;

							// Character class
							case '[':
								this.AddNode(concatenationNode, ProcessCharClass());
								break;

							// Macro reference
							case '{':

								// Note: This actually appears to be an invalid regex, but this editor allows it so that macro
								//       placeholders can be included in regex pattern strings.  When {Macro_Name} is found, must
								//       deal with it as a macro...with no easy or efficient (conveniently, quenitially stated way)
								//       to differentiate between not being a supported regex construct or being processed to see if
								//       it is really a macro reference

								// Check if a capture group
								if (this.allowCapturing) {
									// Literal '{' stands for itself when capturing is allowed.
									// Otherwise {Name} is read as a macro reference.
									this.AddNode(concatenationNode, new RegexNode(RegexNodeType.Character, currentChar, this.caseSensitivity));
								}
								else {
									this.AddNode(concatenationNode, ProcessMacro());
								}
								break;

							// Grouping element
							case '(': {

								// Check for an advanced construct
								if ((this.IsEnd == false) && (this.Peek() == '?')) {
									// "(?" starts one of the advanced constructs: a comment, a
									// lookahead or a look-behind.
									this.Pop();
									this.AddNode(concatenationNode, ProcessAdvancedGroupingConstruct());
								}
								else {

									// Add a capture node
									RegexNode childNode = new RegexNode((this.allowCapturing == true) ? RegexNodeType.CapturingGroup : RegexNodeType.Group);

									// Process the contents as its own node
									childNode.Children.Add(this.ProcessNode(this.patternPosition, false));
									this.AddNode(concatenationNode, childNode);

								}
								break;
							}

							// Ending element
							case ')':
								// ')' ends the current nesting level; the caller continues right
								// after it.
								busyProcessingOne = true;
								break;

							// Just a character
							default:
								this.AddNode(concatenationNode, new RegexNode(RegexNodeType.Character, currentChar, this.caseSensitivity));
								break;

						}

					}
				}
				else {

					// Handle the checks for a substitution pattern (there's no concept of escaping the dollar sign in .NET)
					if ((currentChar == '$') && (currentCharIsEscaped == false)) {
						// Replacement patterns add nodes directly without AddNode, so quantifier
						// characters there are ordinary literals.
						concatenationNode.Children.Add(this.ProcessSubstitution());
					}
					else {
						concatenationNode.Children.Add(new RegexNode(RegexNodeType.Character, currentChar, this.caseSensitivity));
					}

				}

				// End for processing at a single element
				if (busyProcessingOne) break;

			}

			// Check if any expression was processed
			if (concatenationNode.Children.Count == 0) throw new InvalidRegexPatternException("No regular expression was located.");

			// Check if the last child is a special case
			if ((concatenationNode.NodeType == RegexNodeType.Concatenation) && (concatenationNode.Children.Count == 1)) return concatenationNode.Children[0];
			else return concatenationNode;
		}

		/// <summary>
		/// Processes a post-unary evaluation expression.
		/// </summary>
		/// <returns>The <see cref="RegexNode"/> created by processing the character class.</returns>
		/// <remarks>ALL quantifiers are post-unary.</remarks>
		private RegexNode ProcessPostUnaryOperator(RegexNode regex) {

			// Check if we're at the end
			if (this.IsEnd) return regex;

			// Peek at the flag
			char flag = this.Peek();
			// Only '*', '+', '?' and '{' are quantifiers. Any other following character is left
			// for the caller.
			switch (flag) {

				// Handle all post-unary characters
				case '*':
				case '+':
				case '?':
				case '{':
					// Pop the character
					this.Pop();
					break;

				// Not found
				default:
					return regex;

			}

			switch (flag) {

				// Quantify positive (+)
				case '+':
					regex = regex.Quantify(1, int.MaxValue);
					break;

				// Quantify zero-or-more (*)
				case '*':
					regex = regex.Quantify(0, int.MaxValue);
					break;

				// Quantify optional (?)
				case '?':
					regex = regex.Quantify(0, 1);
					break;

				// Quantify min/max
				case '{':
					// "{3}" means exactly 3, "{3,}" means 3 or more, and "{3,5}" means 3 to 5.
					// "{,5}" is rejected because the minimum is empty.
					string minText = string.Empty;
					string maxText = string.Empty;
					bool inMax = false;
					bool finished = false;
					while (!finished) {

						// Pop throws if the pattern ends before the closing '}'.
						flag = this.Pop();
						switch (flag) {

							// Comma indicates max is nexted
							case ',':
								inMax = true;
								break;

							// End
							case '}':

								// Check for the instances that close the parsing
								if (minText.Length == 0) throw new InvalidRegexPatternException("A valid minimum must be indicated for a range specification.");
								if (maxText.Length == 0) {

									// Check if no maximum was specified
									if (inMax) regex = regex.Quantify(int.Parse(minText, CultureInfo.InvariantCulture), int.MaxValue);
									else regex = regex.Quantify(int.Parse(minText, CultureInfo.InvariantCulture), int.Parse(minText, CultureInfo.InvariantCulture));
								}
								else regex = regex.Quantify(int.Parse(minText, CultureInfo.InvariantCulture), int.Parse(maxText, CultureInfo.InvariantCulture));
								finished = true;
								break;

							// Invalid range characters
							case '-':
							case '.':
							case '/':
								throw new InvalidRegexPatternException("An invalid character '" + flag.ToString() + "' was found in a range specification.");

							// Everything else
							default:
								if ((flag >= '0') && (flag <= '9')) {
									if (inMax) maxText += flag.ToString();
									else minText += flag.ToString();
								}
								else throw new InvalidRegexPatternException("An invalid character '" + flag.ToString() + "' was found in a range specification.");
								break;

						}
					}
					break;
			}

			return regex;
		}

		/// <summary>
		/// Processes a quoted string.
		/// </summary>
		/// <returns>The <see cref="RegexNode"/> created by processing the quoted string.</returns>
		private RegexNode ProcessQuotedString() {
			char ch;
			bool isEscapedChar;
			string text = string.Empty;

			// Iterate through characters
			while(true) {

				// Check if we're at the end
				if (this.IsEnd) throw new InvalidRegexPatternException("Unexpected end in regular expression quoted string.");

				// Get the character
				this.GetCharacter(out ch, out isEscapedChar);

				// End check
				if ((isEscapedChar == false) && (ch == '"')) break;

				// Add a character
				text += ch.ToString();
			}

			// Stringcannot be empty
			if (text.Length == 0) throw new InvalidRegexPatternException("Unquoted string did not contain any characters.");

			// Create the node
			return new RegexNode(RegexNodeType.StringExpression, text, this.caseSensitivity);
		}

		/// <summary>
		/// Processes replacement pattern substitutions.
		/// </summary>
		/// <returns>The <see cref="RegexNode"/> created by processing the replacement pattern substitution information.</returns>
		private RegexNode ProcessSubstitution() {
			char ch;
			string substitutionText = string.Empty;

			// Check for $ or $0 instantly
			if (this.IsEnd == false) {

				// Peek at the next character
				ch = this.Peek();

				// Faster checks
				if ((ch== '0') || (char.IsDigit(ch) == false)) {

					// Check for the special substitutions
					if (substitutionText.Length == 0) {
						// "$$" becomes a literal '$'. "$&" and "$0" both become the whole-match
						// substitution, stored as "&".
						switch (ch) {
							case '$':
								// Base matching behavior on .NET (kind of an unfortunate breakdown of user expectations to use, what is really, an escape character)...but necessary
								this.Pop();
								return new RegexNode(RegexNodeType.Character, '$', CaseSensitivity.Sensitive);

							case '&':
							case '0':
								// Pop the character
								this.Pop();
								return new RegexNode(RegexNodeType.SubstitutionGroup, "&");
						}
					}

				}

			}

			// Digits are collected until the first non-digit, so "$12" names group "12".
			while (!this.IsEnd) {

				// Get the character
				ch = this.Peek();

				// Check if it's not a valid number
				if ((char.IsDigit(ch) == false) || ((ch == '0') && (substitutionText.Length == 0))) break;

				// Pop the character
				this.Pop();

				// Add a character
				substitutionText += ch.ToString();
			}

			// Check if valid
			if (substitutionText.Length == 0) throw new InvalidRegexPatternException("Invalid substitution group number.");

			// Create the node
			return new RegexNode(RegexNodeType.SubstitutionGroup, substitutionText);
		}

		/// <summary>
		/// Processes Unicode general category specifications and gets the category name.
		/// </summary>
		/// <returns>The Unicode general category name.</returns>
		private string ProcessUnicodeGeneralCategory() {

			char ch;
			string text = string.Empty;

			// Check if we're at the end
			if (this.IsEnd) throw new InvalidRegexPatternException("'{' character expected.");

			// Look for the opening {
			ch = this.Pop();
			// Only the \p{Name} form is accepted; a bare \pL is rejected.
			if (ch != '{') throw new InvalidRegexPatternException("'{' character expected.");

			// Iterate the contents
			while(true) {

				// Check if we're at the end
				if (this.IsEnd) break;

				// Get the next character
				ch = this.Pop();

				// End check
				if (ch == '}') break;

				// Check for characters
				if (char.IsLetter(ch) == false) throw new InvalidRegexPatternException("Invalid Unicode category name.");

				// Append
				text += ch.ToString();
			}

			// Return the value
			return text;
		}

		/// <summary>
		/// Skips the specified number of characters.
		/// </summary>
		/// <param name="length">The number of characters to skip.</param>
		private void Skip(int length) {
			// Clamping to the pattern length keeps IsEnd consistent when fewer characters remain
			// than requested.
			this.patternPosition = System.Math.Min(this.pattern.Length, this.patternPosition + length);
		}

		/// <summary>
		/// Converts the specified wildcard pattern into a regular expression pattern string.
		/// </summary>
		/// <param name="wildcard">The wildcard string.</param>
		/// <returns>The regular expression pattern string.</returns>
		internal static string WildcardToRegexPattern(string wildcard) {

			// Check for the easy case for a failing assertion
			if (wildcard == null) return string.Empty;

			// Each token is wrapped in spaces. The parser ignores unescaped whitespace, so the
			// spaces only separate tokens.
			StringBuilder builder = new StringBuilder();

			for (int loop = 0; loop < wildcard.Length; loop++) {

				char ch = wildcard[loop];
				switch (ch) {

					// Escape whitespace character
					case '\t':
					case ' ':
					case '\n':
						// A literal whitespace character in the wildcard becomes \s, since a bare
						// space would be ignored by the parser.
						builder.Append(" \\s ");
						continue;

					// Any single character matches a single character
					case '?':
						builder.Append(" . ");
						continue;

					// Digit match
					case '#':
						builder.Append(" \\d ");
						continue;

					// Any number of characters matches a wildcard
					case '*':
						// For example, "a*" becomes "a .* ".
						builder.Append(" .* ");
						continue;

					case '[':

						loop = loop + 1;
						// "[!abc]" negates the set, as in common wildcard syntax; '!' counts only
						// right after '['.
						bool isNegated = (loop < wildcard.Length) && (wildcard[loop] == '!');
						if (isNegated) loop++;

						CharClass charClass = new CharClass();
						// The set runs to the next ']' or to the end of the wildcard. Its members
						// are added literally, with no ranges.
						while (loop < wildcard.Length) {
							ch = wildcard[loop];
							if (ch == ']') break;
							charClass.Add(ch);
							loop++;
						}
						
						// Handle negation specification
						if (isNegated) charClass.IsNegated = !charClass.IsNegated;
						
						builder.Append(charClass.ToString());

						continue;

				}

				// Check if a special character that needs to be escaped
				if (RegexHelper.IsPatternSpecialChar(ch)) builder.Append("\\" + ch.ToString());
				else builder.Append(ch);

			}

			return builder.ToString();
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="RegexParser"/> class.
		/// </summary>
		public RegexParser() {
			// These defaults are replaced on every parse by ParsePatternCore.
			this.allowCapturing = false;
			this.caseSensitivity = CaseSensitivity.Sensitive;
			this.isReplacementPattern = false;
			this.pattern = null;
			this.patternPosition = 0;
		}

	}

}
