using System;
using System.Collections.Generic;
using QuaneniaSoftware.ComponentModel;

namespace QuaneniaSoftware.SyntaxEditor.Addons.Dynamic {

	/// <summary>
	/// A group of lexical patterns that all make the same kind of token (for example the keywords of a language).
	/// </summary>
	public class LexicalPatternGroup : LogicalTreeNodeBase, IKeyedLogicalTreeNode, System.Collections.IEnumerable {

		private LexicalPatternType patternType;
		private string key;
		private string tokenKey;
		private int tokenID;
		private HighlightingStyle highlightingStyle;
		private string lookAheadPattern;
		private string lookBehindPattern;
		private CaseSensitivity caseSensitivity = CaseSensitivity.Insensitive;
		private bool isComment;
		private bool isContentDivider;
		private bool isWhitespace;
		private LexicalPatternGroup startBracket;
		private LexicalPatternGroup endBracket;
		private object tag;
		private readonly List<LexicalPattern> patterns = new List<LexicalPattern>();
		private bool regexsValid;

		internal LexicalPatternGroupXmlLoadInfo XmlLoadInfo;

		/// <param name="patternType">Whether the patterns are literal text or regular expressions.</param>
		/// <param name="tokenKey">The key of the tokens that the group makes.</param>
		/// <param name="highlightingStyle">The style of those tokens.</param>
		/// <param name="pattern">A first pattern, or null.</param>
		/// <param name="lookAheadPattern">A regular expression that must follow a match, or null.</param>
		public LexicalPatternGroup(LexicalPatternType patternType, string tokenKey, HighlightingStyle highlightingStyle, string pattern, string lookAheadPattern) {
			this.patternType = patternType;
			this.tokenKey = tokenKey;
			this.highlightingStyle = highlightingStyle;
			this.lookAheadPattern = lookAheadPattern;
			if (pattern != null)
				this.Add(new LexicalPattern(pattern));
		}

		public void Add(LexicalPattern lexicalPattern) {
			this.patterns.Add(lexicalPattern);
			lexicalPattern.Parent = this;
			this.InvalidateRegexs(null);
		}

		public System.Collections.IEnumerator GetEnumerator() {
			return this.patterns.GetEnumerator();
		}

		public int Count {
			get { return this.patterns.Count; }
		}

		public LexicalPattern this[int index] {
			get { return this.patterns[index]; }
		}

		public LexicalPatternType PatternType {
			get { return this.patternType; }
		}

		/// <summary>
		/// Gets or sets the key that bracket references use; may be null.
		/// </summary>
		public string Key {
			get { return this.key; }
			set { this.key = value; }
		}

		public string TokenKey {
			get { return this.tokenKey; }
			set { this.tokenKey = value; }
		}

		public int TokenID {
			get { return this.tokenID; }
			set { this.tokenID = value; }
		}

		public HighlightingStyle HighlightingStyle {
			get { return this.highlightingStyle; }
			set { this.highlightingStyle = value; }
		}

		public string LookAheadPattern {
			get { return this.lookAheadPattern; }
			set { this.lookAheadPattern = value; this.InvalidateRegexs(null); }
		}

		public string LookBehindPattern {
			get { return this.lookBehindPattern; }
			set { this.lookBehindPattern = value; this.InvalidateRegexs(null); }
		}

		public CaseSensitivity CaseSensitivity {
			get { return this.caseSensitivity; }
			set { this.caseSensitivity = value; this.InvalidateRegexs(null); }
		}

		public bool IsComment {
			get { return this.isComment; }
			set { this.isComment = value; }
		}

		public bool IsContentDivider {
			get { return this.isContentDivider; }
			set { this.isContentDivider = value; }
		}

		public bool IsWhitespace {
			get { return this.isWhitespace; }
			set { this.isWhitespace = value; }
		}

		public LexicalPatternGroup StartBracket {
			get { return this.startBracket; }
			set { this.startBracket = value; }
		}

		public LexicalPatternGroup EndBracket {
			get { return this.endBracket; }
			set { this.endBracket = value; }
		}

		public object Tag {
			get { return this.tag; }
			set { this.tag = value; }
		}

		/// <summary>
		/// Gets the state that holds the group, directly or through a scope.
		/// </summary>
		public DynamicLexicalState LexicalState {
			get {
				ILogicalTreeNode node = this.Parent;
				while ((node != null) && !(node is DynamicLexicalState)) {
					if (node is ILexicalScope)
						return ((ILexicalScope)node).LexicalState as DynamicLexicalState;
					node = node.Parent;
				}
				return node as DynamicLexicalState;
			}
		}

		/// <summary>
		/// Gets the scope whose start or end the group is, or null.
		/// </summary>
		public ILexicalScope LexicalScope {
			get { return this.Parent as ILexicalScope; }
		}

		private DynamicSyntaxLanguage Language {
			get {
				DynamicLexicalState lexicalState = this.LexicalState;
				return (lexicalState != null ? lexicalState.Language as DynamicSyntaxLanguage : null);
			}
		}

		/// <summary>
		/// Drops the compiled code of the patterns, so that it is built again on the next match.
		/// </summary>
		public void InvalidateRegexs(LexicalPattern lexicalPattern) {
			this.regexsValid = false;
			foreach (LexicalPattern pattern in this.patterns)
				pattern.RegexCode = null;
		}

		private void CompileRegexs() {
			DynamicSyntaxLanguage language = this.Language;
			IRegexMacroMap macroMap = (language != null ? language.LexicalMacros : null);
			RegexParser parser = new RegexParser();
			RegexNode lookAhead = (this.lookAheadPattern != null ? parser.ParsePatternAndExpandMacros(this.lookAheadPattern, false, false, macroMap, this.caseSensitivity) : null);
			RegexNode lookBehind = (this.lookBehindPattern != null ? new RegexParser().ParsePatternAndExpandMacros(this.lookBehindPattern, false, false, macroMap, this.caseSensitivity) : null);
			foreach (LexicalPattern pattern in this.patterns) {
				RegexNode node;
				if (this.patternType == LexicalPatternType.Explicit)
					node = new RegexNode(RegexNodeType.StringExpression, pattern.Pattern, this.caseSensitivity);
				else
					node = new RegexParser().ParsePatternAndExpandMacros(pattern.Pattern, false, false, macroMap, this.caseSensitivity);
				if ((lookAhead != null) || (lookBehind != null)) {
					RegexNode concatenation = new RegexNode(RegexNodeType.Concatenation);
					if (lookBehind != null)
						concatenation.Children.Add(new RegexNode(RegexNodeType.ZeroWidthPositiveLookbehind, lookBehind));
					concatenation.Children.Add(node);
					if (lookAhead != null)
						concatenation.Children.Add(new RegexNode(RegexNodeType.ZeroWidthPositiveLookahead, lookAhead));
					node = concatenation;
				}
				pattern.RegexCode = new RegexCompiler().Compile(node, false);
			}
			this.regexsValid = true;
		}

		/// <summary>
		/// Matches the patterns at the reader's offset; the longest match wins and the reader is left after it.
		/// A language is shared by the documents that use it, so one match runs at a time (the compiled code keeps its state while matching).
		/// </summary>
		/// <returns>The kind of match; the reader is not moved when nothing matched.</returns>
		public MatchType Match(ITextBufferReader reader, out LexicalPattern lexicalPattern) {
			lock (this.patterns) {
				return this.MatchCore(reader, out lexicalPattern);
			}
		}

		private MatchType MatchCore(ITextBufferReader reader, out LexicalPattern lexicalPattern) {
			if (!this.regexsValid)
				this.CompileRegexs();
			lexicalPattern = null;
			MatchType bestMatchType = MatchType.NoMatch;
			int startOffset = reader.Offset;
			int bestEndOffset = startOffset;
			foreach (LexicalPattern pattern in this.patterns) {
				reader.Offset = startOffset;
				MatchType matchType = pattern.RegexCode.Match(reader, false);
				if ((matchType != MatchType.NoMatch) && ((lexicalPattern == null) || (reader.Offset > bestEndOffset))) {
					lexicalPattern = pattern;
					bestMatchType = matchType;
					bestEndOffset = reader.Offset;
				}
			}
			reader.Offset = bestEndOffset;
			return bestMatchType;
		}

		public override string ToString() {
			return "LexicalPatternGroup{TokenKey=" + this.tokenKey + "}";
		}

	}

}
