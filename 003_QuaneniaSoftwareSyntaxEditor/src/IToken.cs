using System;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// A token of a document: a span of text with the lexical data it was parsed with.
	/// </summary>
	public interface IToken {
		string AutoCaseCorrectText { get; }
		IToken Clone(int startOffset, int length);
		TokenContentDividerType ContentDividerType { get; set; }
		TokenContentDividerType ContentDividerTypeResolved { get; }
		ILexicalState DeclaringLexicalState { get; }
		int EndOffset { get; }
		bool HasFlag(LexicalParseFlags flag);
		HighlightingStyle HighlightingStyle { get; }
		int ID { get; }
		bool IsComment { get; }
		bool IsDocumentEnd { get; }
		bool IsInvalid { get; }
		bool IsPaired { get; }
		bool IsPairedEnd { get; }
		bool IsPairedStart { get; }
		bool IsWhitespace { get; }
		string Key { get; }
		SyntaxLanguage Language { get; }
		int Length { get; set; }
		ILexicalScope LexicalScope { get; }
		ILexicalState LexicalState { get; }
		int LexicalStateID { get; }
		int MatchingTokenID { get; }
		int NestingDepth { get; }
		IToken ParentToken { get; }
		bool ParseDataEquals(IToken token);
		void SetFlag(LexicalParseFlags flag, bool setBit);
		int StartOffset { get; set; }
		TextRange TextRange { get; }
		bool Contains(int offset);
	}

}
