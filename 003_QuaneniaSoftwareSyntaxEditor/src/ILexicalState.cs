using System;
using QuaneniaSoftware.ComponentModel;
using QuaneniaSoftware.SyntaxEditor.Addons.Dynamic;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// A state of a lexical parser: the patterns that apply to the text while in it.
	/// </summary>
	public interface ILexicalState : IKeyedLogicalTreeNode {
		LexicalStateCollection ChildLexicalStates { get; }
		HighlightingStyle DefaultHighlightingStyle { get; set; }
		int DefaultTokenID { get; }
		string DefaultTokenKey { get; }
		int ID { get; }
		SyntaxLanguage Language { get; }
		LexicalScopeCollection LexicalScopes { get; }
		ILexicalState LexicalStateTransitionLexicalState { get; }
	}

	/// <summary>
	/// A scope of a lexical state: the start and end patterns that enter and leave it.
	/// </summary>
	public interface ILexicalScope : ILogicalTreeNode {
		bool AncestorEndScopeCheckEnabled { get; }
		MatchType IsScopeEnd(ITextBufferReader reader, ref ITokenLexicalParseData lexicalParseData);
		MatchType IsScopeStart(ITextBufferReader reader, ref ITokenLexicalParseData lexicalParseData);
		ILexicalState LexicalState { get; }
		LexicalScopeLexicalStateTransition LexicalStateTransition { get; }
	}

	/// <summary>
	/// The lexical data that a parser gives to a token.
	/// </summary>
	public interface ITokenLexicalParseData {
		HighlightingStyle HighlightingStyle { get; }
		bool IsComment { get; }
		bool IsContentDivider { get; }
		bool IsWhitespace { get; }
		SyntaxLanguage Language { get; }
		ILexicalScope LexicalScope { get; }
		ILexicalState LexicalState { get; }
		int TokenID { get; }
		string TokenKey { get; }
	}

	/// <summary>
	/// Lexical data of a token matched by a lexical pattern.
	/// </summary>
	public interface ILexicalPatternTokenLexicalParseData : ITokenLexicalParseData {
		LexicalPattern LexicalPattern { get; }
		LexicalPatternGroup LexicalPatternGroup { get; }
	}

	/// <summary>
	/// A lexical parser that can be merged with the parsers of other languages.
	/// </summary>
	public interface IMergableLexicalParser {
		ITokenLexicalParseData GetLexicalStateDefaultTokenLexicalParseData(ITextBufferReader reader, ILexicalState lexicalState);
		MatchType GetNextTokenLexicalParseData(ITextBufferReader reader, ILexicalState lexicalState, ref ITokenLexicalParseData lexicalParseData);
	}

	/// <summary>
	/// Receives the tokens of a lexical parse.
	/// </summary>
	public interface ILexicalParseTarget {
		void OnPreParse(int startOffset);
		bool OnTokenParsed(IToken newToken, int length);
		void OnPostParse();
	}

	/// <summary>
	/// Reads text forward and backward with a stack of saved positions.
	/// </summary>
	public interface ITextBufferReader {
		string GetSubstring(int offset, int length);
		bool HasStackEntries { get; }
		bool IsAtEnd { get; }
		bool IsAtStart { get; }
		int Length { get; }
		int LineIndex { get; }
		int Offset { get; set; }
		int OffsetDelta { get; }
		char Peek();
		char Peek(int count);
		char PeekReverse();
		bool Pop();
		bool PopAll();
		void Push();
		char Read();
		char ReadReverse();
	}

	/// <summary>
	/// Gives the regular expression of a macro by key.
	/// </summary>
	public interface IRegexMacroMap {
		RegexNode GetRegexNodeForMacro(string key);
	}

	/// <summary>
	/// Finds the word boundaries in text.
	/// </summary>
	public interface IWordBreakFinder {
		int FindCurrentWordEnd(Document document, int offset);
		int FindCurrentWordStart(Document document, int offset);
		int FindNextWordStart(Document document, int offset);
		int FindPreviousWordStart(Document document, int offset);
	}

}
