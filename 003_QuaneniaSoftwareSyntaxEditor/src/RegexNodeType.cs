using System;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// The kinds of <see cref="RegexNode"/>; each value is the op code that <see cref="RegexCompiler"/> emits for the node
	/// and that <see cref="RegexCode"/> runs.
	/// </summary>
	public static class RegexNodeType {
		public const int Character = 1;
		public const int AnyCharacter = 2;
		public const int CharacterClass = 3;
		public const int StringExpression = 4;
		public const int ZeroWidthBeginningOfString = 5;
		public const int ZeroWidthEndOfString = 6;
		public const int ZeroWidthBeginningOfLine = 7;
		public const int ZeroWidthEndOfLine = 8;
		public const int ZeroWidthWordBoundary = 9;
		public const int ZeroWidthWordNonBoundary = 10;
		public const int MacroReference = 11;
		public const int SubstitutionGroup = 12;
		public const int Alternation = 16;
		public const int Concatenation = 17;
		public const int CapturingGroup = 18;
		public const int Group = 19;
		public const int Comment = 20;
		public const int ZeroWidthPositiveLookahead = 21;
		public const int ZeroWidthNegativeLookahead = 22;
		public const int ZeroWidthPositiveLookbehind = 23;
		public const int ZeroWidthNegativeLookbehind = 24;
		public const int Loop = 27;
		public const int InternalWordCharacterClass = 32;
		public const int InternalNonWordCharacterClass = 33;
		public const int InternalDecimalDigitCharacterClass = 38;
		public const int InternalNonDecimalDigitCharacterClass = 39;
		public const int InternalWhitespaceCharacterClass = 46;
		public const int InternalNonWhitespaceCharacterClass = 47;
	}

}
