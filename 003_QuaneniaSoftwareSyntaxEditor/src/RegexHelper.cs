using System;
using System.Collections.Generic;
using System.Text;

namespace QuaneniaSoftware.SyntaxEditor {

  /// <summary>
  /// Provides helper methods for the regular expression engine.
  /// </summary>
  public static class RegexHelper {

    /// <summary>
    /// Escapes input characters that will interfere with normal regular expression operation.
    /// </summary>
    /// <param name="pattern">The pattern to escape.</param>
    /// <returns>An escaped pattern.</returns>
    public static string Escape(string pattern) {
      return Escape(pattern, false);
    }

    /// <summary>
    /// Escapes input characters that will interfere with normal regular expression operation.
    /// </summary>
    /// <param name="pattern">The pattern to escape.</param>
    /// <param name="isReplacePattern">A value indicating if the pattern is being used in a replacement</param>
    /// <returns>An escaped pattern.</returns>
    public static string Escape(string pattern, bool isReplacePattern) {
      if (string.IsNullOrEmpty(pattern))
        return pattern;

      // Replacement patterns escape only backslash and dollar, by doubling each, for example "a$b"
      // becomes "a$$b".
      if (isReplacePattern)
        return pattern.Replace(@"\", @"\\").Replace("$", "$$");

      StringBuilder result = new StringBuilder();
      foreach (char ch in pattern)
        if (IsPatternSpecialChar(ch))
          result.Append(@"\" + ch);
        else
          result.Append(ch);
      return result.ToString();
    }

    /// <summary>
    /// Determines whether the specified character is a pattern-related character.
    /// </summary>
    /// <param name="ch">The character to test.</param>
    /// <returns>A value indicating if the specified character is a pattern-related character.</returns>
    public static bool IsPatternSpecialChar(char ch) {
      switch (ch) {
        case '(':
        case ')':
        case '*':
        case '+':
        case '.':
        case '?':
        case '\\':
        case '[':
        case '^':
        case ']':
        case '$':
        case '{':
        case '|':
        // The double quote is escaped too, as this engine treats it as special.
        case '"': return true;
        default: return false;
      }
    }
    /// <summary>
    /// Validates a specified regular expression pattern.
    /// </summary>
    /// <param name="pattern">The pattern to validate.</param>
    /// <param name="allowCapturing">A value indicating whether the validation allows the reference captures.</param>
    public static void Validate(string pattern, bool allowCapturing) {
      if (pattern == null)
        throw new ArgumentNullException("pattern");
      // Parsing throws on an invalid pattern; the resulting tree is not used.
      new RegexParser().ParsePattern(pattern, allowCapturing, false, CaseSensitivity.Insensitive);
    }

    /// <summary>
    /// Validates a specified regular expression pattern.
    /// </summary>
    /// <param name="pattern">The pattern to validate.</param>
    /// <param name="allowCapturing">A value indicating whether the validation allows the reference captures.</param>
    /// <param name="macroKeys">The set of macro keys that are allowed.</param>
    public static void Validate(string pattern, bool allowCapturing, HashSet<string> macroKeys) {
      if (pattern == null)
        throw new ArgumentNullException("pattern");
      RegexNode node = new RegexParser().ParsePattern(pattern, allowCapturing, false, CaseSensitivity.Insensitive);
      // Macro names are checked only when parsing produced a tree.
      if (node != null)
        node.ValidateMacros(macroKeys);
    }
  }

}
