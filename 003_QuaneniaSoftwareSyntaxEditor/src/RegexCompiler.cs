/*
 * Turns a RegexNode tree into the flat int program and string table that RegexCode interprets.
 * Compile wraps the program in an outer branch op whose target is later patched to the final end
 * op. EmitNode then walks the tree depth first, calling EmitNodeForType once for a leaf and before
 * and after each child of an inner node. Forward jumps are written with a 0 placeholder, and their
 * positions wait on intStack until the target is known, so a node's pushes and pops across its
 * before and after stages must balance.
 */
namespace QuaneniaSoftware.SyntaxEditor {

  // Compiles a regular expression tree into equivalent opcodes for execution
  internal class RegexCompiler {

    // Compiles a regular expression tree into equivalent opcodes for execution
    internal RegexCode Compile(RegexNode rootNode, bool isRightToLeft) {

      // Prepare
      rightToLeft = isRightToLeft;
      // The 0 pushed is the position of the outer 16; its argument is patched after the tree to
      // point at the 29 end op, so a failure of the whole pattern lands there.
      PushInt(0);
      EmitOp(16, 0);

      // Emit code for the root node
      EmitNode(rootNode);

      // Complete code
      codes[PopInt() + 1] = codePosition;
      EmitOp(29);

      // Create the RegEx code
      int[] codeArray = new int[codes.Count];
      string[] stringArray = new string[stringTable.Count];
      codes.CopyTo(codeArray);
      stringTable.CopyTo(stringArray);
      // Uses the direction requested by the caller for the whole pattern.
      RegexCode code = new RegexCode(codeArray, stringArray, isRightToLeft, captureCount);

      // Clean-up
      if (codes.Count > 0)
        codes.Clear();
      // These clears, with captureCount reset to 0, give the next Compile empty code, string and
      // jump lists and capture numbering from 0.
      if (intStack.Count > 0)
        intStack.Clear();
      if (stringHash.Count > 0)
        stringHash.Clear();
      if (stringTable.Count > 0)
        stringTable.Clear();
      captureCount = 0;

      // Return the RegEx code
      return code;

    }

    // Emits the program code for a regular expression node
    private void EmitNode(RegexNode node) {

      // Handle the node and, if it has children, its children
      if (!node.HasChildren)
        EmitNodeForType(node.NodeType, node, 0);
      else if (rightToLeft && node.NodeType != 16)
        for (int index = node.Children.Count - 1; index >= 0; index--) {
          // In right-to-left mode, children are emitted last to first, except for node type 16,
          // because the text is then consumed backward.
          EmitNodeForType(node.NodeType | BeforeChild, node, index);
          EmitNode(node.Children[index]);
          EmitNodeForType(node.NodeType | AfterChild, node, index);
        }
      else
        for (int index = 0; index < node.Children.Count; index++) {
          // The BeforeChild and AfterChild flags let a single switch in EmitNodeForType handle
          // each stage of a node.
          EmitNodeForType(node.NodeType | BeforeChild, node, index);
          EmitNode(node.Children[index]);
          EmitNodeForType(node.NodeType | AfterChild, node, index);
        }
    }

    // Emits program code for a regular expression node and the specific portion of the node being visited
    private void EmitNodeForType(int nodeType, RegexNode node, int childIndex) {
      // Node type values double as opcodes: leaf nodes emit their own type, with Insensitive or
      // AutoCorrect ORed in for character and string nodes.
      switch (nodeType) {
        case RegexNodeType.StringExpression:
          switch (node.CaseSensitivity) {
            case CaseSensitivity.Insensitive:
              // The string is stored in the string table, and its index is passed as the argument.
              EmitOp(node.NodeType | RegexCode.Insensitive, EmitString(node.StringData));
              break;
            case CaseSensitivity.AutoCorrect:
              EmitOp(node.NodeType | RegexCode.AutoCorrect, EmitString(node.StringData));
              break;
            default:
              EmitOp(node.NodeType, EmitString(node.StringData));
              break;
          }
          break;
        case RegexNodeType.Character:
        case RegexNodeType.AnyCharacter:
          switch (node.CaseSensitivity) {
            case CaseSensitivity.Insensitive:
              // Only the first character of StringData is emitted, as the op argument.
              EmitOp(node.NodeType | RegexCode.Insensitive, node.StringData[0]);
              break;
            case CaseSensitivity.AutoCorrect:
              EmitOp(node.NodeType | RegexCode.AutoCorrect, node.StringData[0]);
              break;
            default:
              EmitOp(node.NodeType, node.StringData[0]);
              break;
          }
          break;
        case RegexNodeType.CharacterClass:
          EmitOp(node.NodeType, EmitString(node.StringData));
          break;
        case RegexNodeType.Loop | BeforeChild:
          // Bounded loops, or loops with Minimum above 1, use the counted ops 18 or 19 with 20;
          // the others use 21 or 22 with 17. Example: x{2,5} emits 19 with argument -1, then the
          // body, then 20 with the body start and 3.
          if ((node.Maximum < int.MaxValue) || (node.Minimum > 1)) {
            if (node.Minimum == 0)
              EmitOp(18, 0);
            else
              EmitOp(19, (1 - node.Minimum));
          }
          else
            EmitOp((node.Minimum == 0 ? 21 : 22));
          if (node.Minimum == 0) {
            // For Minimum 0, a placeholder jump to the loop's end check lets the body be skipped;
            // AfterChild patches it.
            PushInt(codePosition);
            EmitOp(28, 0);
          }
          // Body start, popped by AfterChild as the loop-back target.
          PushInt(codePosition);
          break;
        case RegexNodeType.Loop | AfterChild: {
            // position is where the end check is about to be written, and so is the target of the
            // Minimum 0 jump.
            int position = codePosition;
            if ((node.Maximum < int.MaxValue) || (node.Minimum > 1))
              EmitOp(20, PopInt(), (node.Maximum == int.MaxValue ? int.MaxValue : (node.Maximum - node.Minimum)));
            else
              EmitOp(17, PopInt());
            // The body-start entry was popped above, which leaves the jump position on top for
            // this patch.
            if (node.Minimum == 0)
              codes[PopInt() + 1] = position;
            break;
          }
        case RegexNodeType.Alternation | BeforeChild:
          // Every alternative except the last begins with a branch whose fall-back target is
          // patched later.
          if ((childIndex < (node.Children.Count - 1))) {
            PushInt(codePosition);
            EmitOp(16, 0);
          }
          break;
        case RegexNodeType.Alternation | AfterChild:
          if ((childIndex < (node.Children.Count - 1))) {
            // Replaces the branch's pending position with that of a jump past the remaining
            // alternatives. The branch is then pointed at the next alternative, which starts right
            // after that jump.
            int invertedConditionNextPosition = PopInt();
            PushInt(codePosition);
            EmitOp(28, 0);
            codes[invertedConditionNextPosition + 1] = codePosition;
          }
          else
            for (int index = 0; index < childIndex; index++)
              codes[PopInt() + 1] = codePosition;
          break;
        case RegexNodeType.CapturingGroup | BeforeChild:
          EmitOp(22);
          // Minimum is reused to hold the group's capture slot, numbered in emit order;
          // captureCount sizes the capture array in RegexCode.
          node.Minimum = captureCount++;
          break;
        case RegexNodeType.CapturingGroup | AfterChild:
          EmitOp(23, node.Minimum);
          break;
        case RegexNodeType.ZeroWidthPositiveLookahead | BeforeChild:
          // Positive lookahead: 25 saves the stack sizes and 22 the offset; after the body, 24
          // rewinds the text and 27 discards the body's backtrack records.
          EmitOp(25);
          EmitOp(22);
          break;
        case RegexNodeType.ZeroWidthPositiveLookahead | AfterChild:
          EmitOp(24);
          EmitOp(27);
          break;
        case RegexNodeType.ZeroWidthPositiveLookbehind | BeforeChild:
          EmitOp(25);
          EmitOp(31);
          EmitOp(22);
          // Saves the compile-time direction on intStack and switches to right-to-left so the
          // body's children are emitted in reverse; AfterChild restores the direction.
          PushInt(rightToLeft ? 1 : 0);
          rightToLeft = true;
          break;
        case RegexNodeType.ZeroWidthPositiveLookbehind | AfterChild:
          EmitOp(24);
          EmitOp(30);
          EmitOp(27);
          rightToLeft = PopInt() != 0;
          break;
        case RegexNodeType.ZeroWidthNegativeLookahead | BeforeChild:
          EmitOp(25);
          // Pushes the position of the 16 so AfterChild can aim its fall-back past the 26, where a
          // body failure makes the assertion succeed.
          PushInt(codePosition);
          EmitOp(16, 0);
          break;
        case RegexNodeType.ZeroWidthNegativeLookahead | AfterChild:
          EmitOp(26);
          codes[PopInt() + 1] = codePosition;
          EmitOp(27);
          break;
        case RegexNodeType.ZeroWidthNegativeLookbehind | BeforeChild:
          EmitOp(25);
          // Here the pushed position is that of the 31, so AfterChild patches index +2 to reach
          // the argument of the 16 that follows it.
          PushInt(codePosition);
          EmitOp(31);
          EmitOp(16, 0);
          PushInt(rightToLeft ? 1 : 0);
          rightToLeft = true;
          break;
        case RegexNodeType.ZeroWidthNegativeLookbehind | AfterChild:
          EmitOp(26);
          // The direction flag is popped first because it was pushed after the branch position.
          rightToLeft = PopInt() != 0;
          codes[PopInt() + 2] = codePosition;
          EmitOp(30);
          EmitOp(27);
          break;
        case RegexNodeType.ZeroWidthBeginningOfString:
        case RegexNodeType.ZeroWidthEndOfString:
        case RegexNodeType.ZeroWidthBeginningOfLine:
        case RegexNodeType.ZeroWidthEndOfLine:
        case RegexNodeType.ZeroWidthWordBoundary:
        case RegexNodeType.ZeroWidthWordNonBoundary:
        case RegexNodeType.InternalWordCharacterClass:
        case RegexNodeType.InternalNonWordCharacterClass:
        case 34:
        case 35:
        case 36:
        case 37:
        case RegexNodeType.InternalDecimalDigitCharacterClass:
        case RegexNodeType.InternalNonDecimalDigitCharacterClass:
        case 40:
        case 41:
        case 42:
        case 43:
        case 44:
        case 45:
        case RegexNodeType.InternalWhitespaceCharacterClass:
        case RegexNodeType.InternalNonWhitespaceCharacterClass:
          // Assertion and built-in class nodes emit their type as an op without arguments.
          EmitOp(node.NodeType);
          break;
        default:
          throw new InvalidRegexPatternException(string.Format(System.Globalization.CultureInfo.CurrentCulture, "The regular expression encountered an unhandled node type '{0}'.", nodeType));
        case RegexNodeType.Comment:
        // Comments, concatenations and plain groups emit nothing; their children's code is simply
        // laid out in order.
        case RegexNodeType.Concatenation | BeforeChild:
        case RegexNodeType.Group | BeforeChild:
        case RegexNodeType.Concatenation | AfterChild:
        case RegexNodeType.Group | AfterChild:
          break;
      }
    }

    // Emits an operation
    private void EmitOp(int opCode) {
      codes.Add(opCode);
      // codePosition becomes the index where the next op will be written.
      codePosition = codes.Count;
    }

    // Emits an operation
    private void EmitOp(int opCode, int arg) {
      codes.Add(opCode);
      codes.Add(arg);
      codePosition = codes.Count;
    }

    // Emits an operation
    private void EmitOp(int opCode, int arg1, int arg2) {
      codes.Add(opCode);
      codes.Add(arg1);
      codes.Add(arg2);
      codePosition = codes.Count;
    }

    // Emits a string
    private int EmitString(string data) {
      // Null becomes empty, and equal strings share one table index.
      if (data == null)
        data = string.Empty;
      if (stringHash.ContainsKey(data))
        return stringHash[data];
      int index = stringTable.Count;
      stringTable.Add(data);
      stringHash[data] = index;
      return index;
    }

    // Pops the top element off the integer stack
    private int PopInt() {
      return intStack.Pop();
    }

    // Pushes an element onto the integer stack
    private void PushInt(int value) {
      intStack.Push(value);
    }

    // Fields
    private int captureCount;
    private int codePosition;
    private System.Collections.Generic.List<int> codes = new System.Collections.Generic.List<int>();
    /// <summary>
    /// Pending patch positions and saved direction flags during emission.
    /// </summary>
    private System.Collections.Generic.Stack<int> intStack = new System.Collections.Generic.Stack<int>();
    /// <summary>
    /// Maps each string to its index in stringTable so repeated strings are stored once.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, int> stringHash = new System.Collections.Generic.Dictionary<string, int>();
    private System.Collections.Generic.List<string> stringTable = new System.Collections.Generic.List<string>();
    /// <summary>
    /// Compile-time direction, changed inside lookbehinds; it controls child order in EmitNode.
    /// </summary>
    private bool rightToLeft;

    // Bit flag values
    const int
      BeforeChild = 0x40,
      AfterChild = 0x80;

  }

}
