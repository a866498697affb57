using System;
using QuaneniaSoftware.ComponentModel;

namespace QuaneniaSoftware.SyntaxEditor.Addons.Dynamic {

	/// <summary>
	/// A lexical state of a dynamic (XML-defined) language: its pattern groups make the tokens of the state.
	/// </summary>
	public class DynamicLexicalState : DefaultLexicalState {

		private LexicalPatternGroupCollection lexicalPatternGroups;

		internal LexicalStateXmlLoadInfo XmlLoadInfo;

		public DynamicLexicalState(int id, string key) : base(id, key) {
			this.lexicalPatternGroups = new LexicalPatternGroupCollection(this);
		}

		public LexicalPatternGroupCollection LexicalPatternGroups {
			get { return this.lexicalPatternGroups; }
		}

		/// <summary>
		/// Matches the pattern groups of the state at the reader's offset; the longest match wins and the reader is left after it.
		/// </summary>
		public MatchType Match(ITextBufferReader reader, out LexicalPattern lexicalPattern) {
			lexicalPattern = null;
			MatchType bestMatchType = MatchType.NoMatch;
			int startOffset = reader.Offset;
			int bestEndOffset = startOffset;
			for (int index = 0; index < this.lexicalPatternGroups.Count; index++) {
				reader.Offset = startOffset;
				LexicalPattern pattern;
				MatchType matchType = this.lexicalPatternGroups[index].Match(reader, out pattern);
				if ((matchType != MatchType.NoMatch) && ((lexicalPattern == null) || (reader.Offset > bestEndOffset))) {
					lexicalPattern = pattern;
					bestMatchType = matchType;
					bestEndOffset = reader.Offset;
				}
			}
			reader.Offset = bestEndOffset;
			return bestMatchType;
		}

	}

}
