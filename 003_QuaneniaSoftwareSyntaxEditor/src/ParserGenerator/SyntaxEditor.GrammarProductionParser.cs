/*
 * Turns one production string of a grammar definition into a tree of GrammarNode objects, or
 * throws InvalidGrammarException carrying the production's key, the cursor offset and a snippet of
 * nearby text. ParseProduction stores its inputs in fields and starts ProcessNode, which walks the
 * string character by character. ProcessNode hands quoted names to ProcessNonTerminal or
 * ProcessTerminal and '<' blocks to ProcessSemanticCode, and it recurses into itself for brackets
 * and alternatives. All helpers advance the same productionPosition, so each call resumes where
 * the previous one stopped and nested calls return with the cursor just past what they consumed.
 * Non-terminals must already be declared in the symbol table, while terminals are added to it on
 * first use.
 */
using System;
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Text.Parsing.YACCGrammar;

namespace QuaneniaSoftware.SyntaxEditor.ParserGenerator {
    /// <summary>
    /// Parse state lives in fields that each ParseProduction call overwrites, so one call on an
    /// instance must finish before the next one starts.
    /// </summary>
    internal class GrammarProductionParser {
        /// <summary>
        /// Name of the production being parsed; it is used only to label the exceptions thrown
        /// here.
        /// </summary>
        private string nonTerminalKey;
        /// <summary>
        /// Production text with carriage returns removed, so error offsets count positions in this
        /// reduced string.
        /// </summary>
        private string production;
        /// <summary>
        /// Shared read cursor holding the index of the next character to read; IsEnd becomes true
        /// once it reaches the string length.
        /// </summary>
        private int productionPosition;
        /// <summary>
        /// Supplies the declared non-terminals and receives any new terminals.
        /// </summary>
        private SymbolTable symbolTable;

        /// <summary>
        /// Gets the context of the current production string pointer.
        /// </summary>
        /// <returns>The context of the current production string pointer.</returns>
        private string GetCurrentProductionContext() {
            // At the end there is nothing left to quote, so a marker is returned; an empty
            // production yields an empty snippet instead.
            if (this.IsEnd) {
                if (this.production.Length > 0)
                    return "(End of production specification)";
                else
                    return string.Empty;
            }
            else {
                // The snippet starts up to five characters before the cursor and spans at most 30
                // characters. With the cursor at 12 in a 50-character production it is
                // Substring(7, 30); with the cursor at 3 it starts at 0.
                int startIndex = Math.Max(0, this.productionPosition - 5);
                // When fewer than 30 characters remain after startIndex, the rest of the string is
                // taken instead.
                if (startIndex + 30 < this.production.Length)
                    return this.production.Substring(startIndex, 30).Trim();
                else
                    return this.production.Substring(startIndex).Trim();
            }
        }

        /// <summary>
        /// Gets whether the end has been reached.
        /// </summary>
        /// <value>
        /// <see langword="true"/> if the end has been reached; otherwise <see langword="false"/>.
        /// </value>
        private bool IsEnd { get {
                return (this.productionPosition >= this.production.Length);
            }
        }

        /// <summary>
        /// Parses the given production for the given non-terminal key and symbol table.
        /// </summary>
        /// <param name="nonTerminalKey">The non-terminal key.</param>
        /// <param name="symbolTable">The symbol table.</param>
        /// <param name="production">The production.</param>
        /// <returns>The parsed grammar node.</returns>
        internal GrammarNode ParseProduction(string nonTerminalKey, SymbolTable symbolTable, string production) {
            this.nonTerminalKey = nonTerminalKey;
            this.symbolTable = symbolTable;
            // Only '\r' is stripped. '\n' and other whitespace stay in the text; they are skipped
            // between items and in names, and kept inside code blocks.
            this.production = production.Replace("\r", string.Empty);

            // Call the process method and return the reduced result
            return this.ProcessNode(0, false, '\0').Reduce();
        }

        /// <summary>
        /// Gets the character at the current token position.
        /// </summary>
        /// <returns>The character at the current token position.</returns>
        private char Peek() {
            // Reads without advancing the cursor. Callers test IsEnd first, because the string
            // indexer throws past the end.
            return this.production[this.productionPosition];
        }

        /// <summary>
        /// Gets a string from the current point with the given length.
        /// </summary>
        /// <param name="length">The length of the string to peek.</param>
        /// <returns>The string of the given length.</returns>
        private string Peek(int length) {
            // Collects up to length characters from the cursor without moving it. Near the end the
            // result is shorter: asking for 3 characters with 2 left returns those 2, and nothing
            // is thrown.
            string result = string.Empty;
            for (int i = 0; i < length; i++) {
                if ((this.productionPosition + i) >= this.production.Length)
                    break;

                result += this.production[this.productionPosition + i].ToString();
            }
            
            return result;
        }

        /// <summary>
        /// Removes and returns a character from the current position in the production.
        /// </summary>
        /// <returns>A character in the current production.</returns>
        private char Pop() {
            // Returns the character at the cursor and then advances by one. Like Peek, it relies
            // on the caller having checked IsEnd.
            return this.production[this.productionPosition++];
        }

        /// <summary>
        /// Processes a node starting at the given index.
        /// </summary>
        /// <param name="startIndex">The starting offset of the node.</param>
        /// <param name="processOne">Whether to only process one single node.</param>
        /// <param name="endDelimiter">The closing character to use to close the node level.</param>
        /// <returns>The processed node.</returns>
        private GrammarNode ProcessNode(int startIndex, bool processOne, char endDelimiter) {
            // Each level starts as a Group. If it ends with exactly one child, that child is
            // returned in place of the group.
            GrammarNode result = new GrammarNode(startIndex, GrammarNode.Type.Group);
            // Callers pass the current position, so this repositions the cursor only on the first
            // call from ParseProduction, where 0 clears any position left over from a previous
            // parse.
            this.productionPosition = startIndex;

            char read;
            GrammarNode node;
            // With processOne set, the loop stops after one character has been handled. Whitespace
            // is skipped and does not count as that one character.
            bool done = processOne;
            while (!this.IsEnd) {
                // startIndex is reused to hold the offset of this item's first character, which
                // becomes the offset of any node created for it.
                startIndex = this.productionPosition;
                read = this.Pop();
                switch (read) {
                    // The opening quote has already been consumed; ProcessNonTerminal reads
                    // through the closing quote. Apostrophes work the same way for terminals.
                    case '"':
                        result.Children.Add(this.ProcessNonTerminal());
                        break;
                    case '\'':
                        result.Children.Add(this.ProcessTerminal());
                        break;
                    // Parentheses wrap the nested level in an extra Group node. The nested call
                    // returns with the cursor just past ')'.
                    case '(':
                        node = new GrammarNode(startIndex, GrammarNode.Type.Group);
                        node.Children.Add(this.ProcessNode(this.productionPosition, false, ')'));
                        result.Children.Add(node);
                        break;
                    case ')':
                    case ']':
                    case '}':
                    case '>':
                        // For any closer other than ')', a level whose only child is a terminal
                        // gets that terminal's failure code replaced by an empty string. For
                        // example, in "[ 'x' <-f-> ]" the terminal x ends up with empty failure
                        // code instead of "f". This happens before the delimiter check below.
                        if ((read != ')') && (result.Children.Count == 1) && (((GrammarNode)result.Children[0]).NodeType == GrammarNode.Type.Terminal))
                            ((GrammarNode)result.Children[0]).FailureMatchCodeData = string.Empty;
                        // A closer must match the delimiter this level was opened with. At top
                        // level and in single-item mode the delimiter is '\0', so any closer there
                        // is an error, as with a stray ')' in "'a' )".
                        if (endDelimiter != read)
                            throw new InvalidGrammarException(this.nonTerminalKey, this.productionPosition, 
                                string.Format("An invalid character '{0}' was found in the '{1}' production near:\r\n{2}", 
                                read, this.nonTerminalKey, this.GetCurrentProductionContext()));

                        // Reaching the matching closer ends this level; the loop exits right after
                        // the switch.
                        done = true;

                        break;

                    case '{': {
                            // The repetition body is parsed as its own level, ended by '}'.
                            GrammarNode repNode = new GrammarNode(startIndex, GrammarNode.Type.Repetition);
                            repNode.Children.Add(this.ProcessNode(this.productionPosition, false, '}'));
                            if (repNode.Children.Count > 0) {
                                // Expand if a simple group is found that has a code block
                                GrammarNode childNode = (GrammarNode)repNode.Children[0];
                                // The body is either a lone SemanticCondition (its group was
                                // simplified away) or a group. A leading condition is moved onto
                                // the repetition node as its CodeData. For "{ <? c ?> 'x' }" the
                                // group's first child is the condition, so CodeData becomes "c"
                                // and the group keeps only 'x'.
                                switch (childNode.NodeType) {
                                    case GrammarNode.Type.Group:
                                        if ((childNode.Children.Count > 0) && (((GrammarNode)childNode.Children[0]).NodeType == GrammarNode.Type.SemanticCondition)) {
                                            repNode.CodeData = ((GrammarNode)childNode.Children[0]).CodeData;
                                            childNode.Children.RemoveAt(0);
                                        }
                                        break;
                                    case GrammarNode.Type.SemanticCondition:
                                        repNode.CodeData = childNode.CodeData;
                                        // When the body is only a condition, the child is removed,
                                        // which leaves the repetition with no children.
                                        repNode.Children.RemoveAt(0);
                                        break;
                                }
                            }

                            result.Children.Add(repNode);
                        }
                        break;
                    case '[': {
                            // Handled the same way as '{', but the result is an Optional node and
                            // the body is closed by ']'.
                            GrammarNode optNode = new GrammarNode(startIndex, GrammarNode.Type.Optional);
                            optNode.Children.Add(this.ProcessNode(this.productionPosition, false, ']'));
                            if (optNode.Children.Count > 0) {
                                // Expand if a simple group is found that has a code block
                                GrammarNode childNode = (GrammarNode)optNode.Children[0];
                                switch (childNode.NodeType) {
                                    case GrammarNode.Type.Group:
                                        if ((childNode.Children.Count > 0) && (((GrammarNode)childNode.Children[0]).NodeType == GrammarNode.Type.SemanticCondition)) {
                                            optNode.CodeData = ((GrammarNode)childNode.Children[0]).CodeData;
                                            childNode.Children.RemoveAt(0);
                                        }
                                        break;
                                    case GrammarNode.Type.SemanticCondition:
                                        optNode.CodeData = childNode.CodeData;
                                        optNode.Children.RemoveAt(0);
                                        break;
                                }
                            }

                            result.Children.Add(optNode);
                        }
                        break;
                    case '<':
                        // Checked before Peek, which would otherwise index past the end when '<'
                        // is the last character.
                        if (this.IsEnd)
                            throw new InvalidGrammarException(this.nonTerminalKey, this.productionPosition, 
                                string.Format("Unexpected end in a semantic code block specification in the '{0}' production near:\r\n{1}", 
                                this.nonTerminalKey, this.GetCurrentProductionContext()));
                        // '<?' starts an alternation condition only in single-item mode, that is,
                        // right after '|' or as the item that follows another such condition.
                        // Everywhere else it produces an ordinary SemanticCondition.
                        bool isAlternationCondition = (this.Peek() == '?') && processOne;
                        result.Children.Add(this.ProcessSemanticCode(isAlternationCondition));
                        // The condition node takes the next single item as its child. In "'a' | <?
                        // c ?> 'b'" the second alternative is the condition node owning 'b'. Since
                        // processOne also set done, this level then ends.
                        if (isAlternationCondition)
                            ((GrammarNode)result.Children[result.Children.Count - 1]).Children.Add(this.ProcessNode(this.productionPosition, true, '\0'));
                        break;
                    case '|': {
                            // '|' needs an item already parsed at this level, so "| 'a'" and "( |
                            // 'a' )" both throw here.
                            if (result.Children.Count == 0)
                                throw new InvalidGrammarException(this.nonTerminalKey, this.productionPosition, 
                                    string.Format("No left expression for alternative operand | in the '{0}' production near:\r\n{1}",  
                                    this.nonTerminalKey, this.GetCurrentProductionContext()));

                            // Alternation binds only the last item before '|' and a single item
                            // after it. "'a' 'b' | 'c'" gives a group of 'a' followed by an
                            // alternation of 'b' and 'c'; parentheses are needed to alternate
                            // whole sequences.
                            GrammarNode leftNode = (GrammarNode)result.Children[result.Children.Count - 1];
                            // A chain such as "'a' | 'b' | 'c'" extends the existing alternation,
                            // producing one node with three children rather than nested
                            // alternations.
                            if (leftNode.NodeType == GrammarNode.Type.Alternation)
                                leftNode.Children.Add(this.ProcessNode(this.productionPosition, true, '\0'));
                            else {
                                GrammarNode alternationNode = new GrammarNode(startIndex, GrammarNode.Type.Alternation);
                                alternationNode.Children.Add(leftNode);
                                alternationNode.Children.Add(this.ProcessNode(this.productionPosition, true, '\0'));
                                // The left item is replaced in place, so the alternation keeps
                                // that item's position in the sequence.
                                result.Children[result.Children.Count - 1] = alternationNode;
                            }
                        }
                        break;

                    // Do nothing if whitespace is found
                    case ' ':
                    case '\t':
                    case '\n':
                    case '\r':
                        continue;
                    // Any other character outside quotes and blocks, such as a bare letter or
                    // digit, is rejected.
                    default:
                        throw new InvalidGrammarException(this.nonTerminalKey, this.productionPosition, 
                            string.Format("An invalid character '{0}' was found in the '{1}' production near:\r\n{2}", 
                            read, this.nonTerminalKey, this.GetCurrentProductionContext()));
                }
                if (done)
                    break;
            }

            // A level opened with a delimiter must be closed by it
            if ((endDelimiter != '\0') && (!done))
                throw new InvalidGrammarException(this.nonTerminalKey, this.productionPosition,
                    string.Format("Missing closing character '{0}' in the '{1}' production near:\r\n{2}",
                    endDelimiter, this.nonTerminalKey, this.GetCurrentProductionContext()));

            // Make sure there was something as a production
            if (result.Children.Count == 0)
                throw new InvalidGrammarException(this.nonTerminalKey, this.productionPosition,
                    string.Format("No production data was located in the '{0}' production near:\r\n{1}",
                    this.nonTerminalKey, this.GetCurrentProductionContext()));

            // Simplify node where possible
            if ((result.NodeType == GrammarNode.Type.Group) && (result.Children.Count == 1))
                return (GrammarNode)result.Children[0];
            else
                return result;
        }

        /// <summary>
        /// Processes a non-terminal string.
        /// </summary>
        /// <returns>The <see cref="GrammarNode"/> that was processed.</returns>
        private GrammarNode ProcessNonTerminal() {
            char readChar;
            // The name is built one character at a time. Whitespace inside the quotes is dropped,
            // so a name written with a space reads as the joined word.
            string symbol = string.Empty;

            // Define semantic code strings
            string codeData = null;
            // Each stays null unless its block appears. A second block of the same kind replaces
            // the first.
            string failureMatchCodeData = null;
            string successfulMatchCodeData = null;

            // Recorded just after the opening quote, so the node's offset points at the name
            // rather than at the quote.
            int startIndex = this.productionPosition;
            while (true) {
                // Check if reached end
                if (this.IsEnd)
                    throw new InvalidGrammarException(this.nonTerminalKey, this.productionPosition, 
                        string.Format("Unexpected end in a non-terminal specification in the '{0}' production near:\r\n{1}", 
                        this.nonTerminalKey, this.GetCurrentProductionContext()));

                readChar = (char)this.Pop();
                if (readChar == '\"')
                    break;
                else if ((readChar == '<') && (!this.IsEnd)) {
                    // '<@' fills CodeData, '<-' the failure code and '<+' the success code.
                    // ProcessSemanticCode consumes through the matching '@>', '->' or '+>', and
                    // only the text of the returned node is kept.
                    if (this.Peek() == '@')
                        codeData = this.ProcessSemanticCode(false).CodeData;
                    else if (this.Peek() == '-')
                        failureMatchCodeData = this.ProcessSemanticCode(false).CodeData;
                    else if (this.Peek() == '+')
                        successfulMatchCodeData = this.ProcessSemanticCode(false).CodeData;
                    else
                        throw new InvalidGrammarException(this.nonTerminalKey, this.productionPosition, 
                            string.Format("A non-terminal specification can only use '<@', '<-' and '<+' code blocks in the '{0}' production near:\r\n{1}", 
                            this.nonTerminalKey, this.GetCurrentProductionContext()));
                }
                else {
                    // Process a valid symbol character
                    if (!char.IsWhiteSpace(readChar)) {
                        // Letters, digits and '_' are allowed, but not a leading digit. A '<' with
                        // nothing after it skips the code-block branch and is rejected here as a
                        // non-letter.
                        if ((symbol.Length == 0) && (char.IsDigit(readChar)))
                            throw new InvalidGrammarException(this.nonTerminalKey, this.productionPosition, 
                                string.Format("A non-terminal specification contained a digit character '{0}' as its first character in the '{1}' production near:\r\n{2}",
                                readChar, this.nonTerminalKey, this.GetCurrentProductionContext()));
                        else if (!char.IsLetterOrDigit(readChar) && (readChar != '_'))
                            throw new InvalidGrammarException(this.nonTerminalKey, this.productionPosition, 
                                string.Format("A non-terminal specification contained a non-letter/digit/underscore character '{0}' (which also is not a code block start) in the '{1}' production near:\r\n{2}", 
                                readChar, this.nonTerminalKey, this.GetCurrentProductionContext()));

                        symbol += readChar.ToString();
                    }
                }
            }

            // Check for valid symbol
            if (symbol.Length == 0)
                throw new InvalidGrammarException(this.nonTerminalKey, this.productionPosition, 
                    string.Format("A non-terminal did not contain any characters in the '{0}' production near:\r\n{1}", 
                    this.nonTerminalKey, this.GetCurrentProductionContext()));

            // Add/link symbol
            if (!this.symbolTable.NonTerminals.Contains(symbol))
                throw new InvalidGrammarException(this.nonTerminalKey, this.productionPosition, 
                    string.Format("The non-terminal '{0}' within the '{1}' production is not declared in the grammar.", 
                    symbol, this.nonTerminalKey));

            // Return the node
            return new GrammarNode(startIndex, GrammarNode.Type.NonTerminal, this.symbolTable.NonTerminals[symbol]) {
                CodeData = codeData, 
                FailureMatchCodeData = failureMatchCodeData, 
                SuccessfulMatchCodeData = successfulMatchCodeData
            };
        }

        /// <summary>
        /// Processes a snippet of semantic code.
        /// </summary>
        /// <param name="isAlternationCondition">Whether the node is marked as an alternation condition.</param>
        /// <returns>The <see cref="GrammarNode"/> that was processed.</returns>
        private GrammarNode ProcessSemanticCode(bool isAlternationCondition) {
            char readChar;
            System.Text.StringBuilder semanticCode = new System.Text.StringBuilder();
            // The cursor sits on the character right after '<', so startIndex is the offset of the
            // start code.
            int startIndex = this.productionPosition;

            // Read the semantic code until a matching terminator was found
            char startCode = this.Pop();
            GrammarNode.Type nodeType;
            // The start code selects the node type and also the closing pair. A block opened with
            // any character c ends at "c>", and characters not listed here, such as '+', yield
            // plain SemanticCode.
            switch (startCode) {
                case '?':
                    // '?' gives a plain condition unless the caller marked it as beginning an
                    // alternative.
                    nodeType = isAlternationCondition ? GrammarNode.Type.SemanticAlternationBegin : GrammarNode.Type.SemanticCondition;
                    break;
                case '@':
                    nodeType = GrammarNode.Type.SemanticCodeGetLexicalValue;
                    break;
                case '-':
                    nodeType = GrammarNode.Type.SemanticFailureCode;
                    break;
                case '!':
                    nodeType = GrammarNode.Type.SemanticComment;
                    break;
                default:
                    nodeType = GrammarNode.Type.SemanticCode;
                    break;
            }

            // Check for comment
            if (nodeType == GrammarNode.Type.SemanticComment) {
                // '<!' must be followed by two dashes. Evaluation stops at the first missing or
                // wrong character; for example, "<!-x" fails on the second Pop.
                if ((this.IsEnd) || (this.Pop() != '-') || (this.IsEnd) || (this.Pop() != '-'))
                    throw new InvalidGrammarException(this.nonTerminalKey, this.productionPosition, 
                        string.Format("The first characters in a comment specification must be '<!--' in the '{0}' production near:\r\n{1}", 
                        this.nonTerminalKey, this.GetCurrentProductionContext()));

                // Counts consecutive dashes. A '>' ends the comment only after at least two
                // dashes, and any other character resets the count.
                int dashCount = 0;
                bool finished = false;
                do {
                    // Check if reached end
                    if (this.IsEnd)
                        throw new InvalidGrammarException(this.nonTerminalKey, this.productionPosition, 
                            string.Format("Unexpected end in a semantic code block specification in the '{0}' production near:\r\n{1}", 
                            this.nonTerminalKey, this.GetCurrentProductionContext()));

                    readChar = (char)this.Pop();
                    switch (readChar) {
                        case '-':
                            dashCount++;
                            break;
                        case '>':
                            if (dashCount >= 2)
                                finished = true;
                            else
                                dashCount = 0;
                            break;
                        default:
                            dashCount = 0;
                            break;
                    }

                    // Every character is appended, including the closing "-->", and the last three
                    // are cut afterwards. For "<!-- hi -->" the buffer holds " hi -->", which
                    // becomes "hi" after the removal and Trim. With "--->" one extra dash stays in
                    // the text.
                    semanticCode.Append(readChar);
                }
                while (!finished);

                // Remove ending dashes
                semanticCode.Remove(semanticCode.Length - 3, 3);
            }
            else {
                // Code blocks end only at the start code followed by '>'. In "<? x > 0 ?>" the
                // lone '>' is kept, and the text is "x > 0" after trimming.
                while (true) {
                    // Check if reached end
                    if (this.IsEnd)
                        throw new InvalidGrammarException(this.nonTerminalKey, this.productionPosition, 
                            string.Format("Unexpected end in a semantic code block specification in the '{0}' production near:\r\n{1}", 
                            this.nonTerminalKey, this.GetCurrentProductionContext()));

                    readChar = (char)this.Pop();

                    // Check if matching end code was found
                    if ((readChar == startCode) && (!this.IsEnd) && (this.Peek() == '>')) {
                        // Consumes the '>' so the cursor ends just past the block.
                        this.Pop();
                        break;
                    }

                    semanticCode.Append(readChar);
                }
            }

            // Return the node
            return new GrammarNode(startIndex, nodeType, semanticCode.ToString().Trim());
        }

        /// <summary>
        /// Processes a terminal string.
        /// </summary>
        /// <returns>The <see cref="GrammarNode"/> that was processed.</returns>
        private GrammarNode ProcessTerminal() {
            char readChar;
            // The name follows the same rules as in ProcessNonTerminal: whitespace is dropped,
            // only letters, digits and '_' are allowed, and the first character cannot be a digit.
            string symbol = string.Empty;

            // Define semantic code strings
            string failureMatchCodeData = null;
            string successfulMatchCodeData = null;

            // Recorded right after the opening apostrophe.
            int startIndex = this.productionPosition;
            while (true) {
                // Check if reached end
                if (this.IsEnd)
                    throw new InvalidGrammarException(this.nonTerminalKey, this.productionPosition, 
                        string.Format("Unexpected end in a terminal specification in the '{0}' production near:\r\n{1}", 
                        this.nonTerminalKey, this.GetCurrentProductionContext()));

                readChar = (char)this.Pop();
                if (readChar == '\'')
                    break;
                else if ((readChar == '<') && (!this.IsEnd)) {
                    // Terminals accept only failure ('<-') and success ('<+') blocks; a '<@' block
                    // throws here.
                    if (this.Peek() == '-')
                        failureMatchCodeData = this.ProcessSemanticCode(false).CodeData;
                    else if (this.Peek() == '+')
                        successfulMatchCodeData = this.ProcessSemanticCode(false).CodeData;
                    else
                        throw new InvalidGrammarException(this.nonTerminalKey, this.productionPosition, 
                            string.Format("A terminal specification can only use '<-' and '<+' code blocks in the '{0}' production near:\r\n{1}", 
                            this.nonTerminalKey, this.GetCurrentProductionContext()));
                }
                else {
                    // Process a valid symbol character
                    if (!char.IsWhiteSpace(readChar)) {
                        if ((symbol.Length == 0) && (char.IsDigit(readChar)))
                            throw new InvalidGrammarException(this.nonTerminalKey, this.productionPosition, 
                                string.Format("A terminal specification contained a digit character '{0}' as its first character in the '{1}' production near:\r\n{2}",
                                readChar, this.nonTerminalKey, this.GetCurrentProductionContext()));
                        else if (!char.IsLetterOrDigit(readChar) && (readChar != '_'))
                            throw new InvalidGrammarException(this.nonTerminalKey, this.productionPosition, 
                                string.Format("A terminal specification contained a non-letter/digit/underscore character '{0}' (which also is not a code block start) in the '{1}' production near:\r\n{2}", 
                                readChar, this.nonTerminalKey, this.GetCurrentProductionContext()));

                        symbol += readChar.ToString();
                    }
                }
            }

            // Check for valid symbol
            if (symbol.Length == 0)
                throw new InvalidGrammarException(this.nonTerminalKey, this.productionPosition, 
                    string.Format("A terminal did not contain any characters in the '{0}' production near:\r\n{1}", 
                    this.nonTerminalKey, this.GetCurrentProductionContext()));

            // Add/link symbol
            this.symbolTable.GetTokenID(symbol);
            // Unlike non-terminals, a terminal does not have to be declared. It is added on first
            // use, and later uses of the same name share that Symbol.
            if (!this.symbolTable.Terminals.Contains(symbol))
                this.symbolTable.Terminals.Add(new Symbol(Symbol.Type.Terminal, symbol));

            // Return the node
            return new GrammarNode(startIndex, GrammarNode.Type.Terminal, this.symbolTable.Terminals[symbol]) {
                FailureMatchCodeData = failureMatchCodeData, 
                SuccessfulMatchCodeData = successfulMatchCodeData
            };
        }
    }
}
