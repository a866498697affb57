using System;
using System.Collections;
using System.Collections.Specialized;

namespace QuaneniaSoftware.SyntaxEditor.ParserGenerator {

	/// <summary>
	/// Represents the symbol table of a grammar.
	/// </summary>
	internal class SymbolTable {

		private const int InvalidTokenID	= -1;

		internal string StateIDTypeName		= null;							// Holds the name of the enumeration type holding the lexical state IDs
		internal string TokenIDTypeName		= null;							// Holds the name of the enumeration type holding the token IDs
		internal RecursiveDescentSemanticParserGeneratorOutputLanguage OutputLanguage;

		internal ArrayList MultiMatchSets = new ArrayList();							// An ArrayList holding lists with specific types of tokens as indexes
		internal SymbolList NonTerminals = new SymbolList();							// An ArrayList holding symbol references to the non-terminals
		internal StringCollection States = new StringCollection();						// A StringCollection of the lexical state IDs
		internal SymbolList Terminals = new SymbolList();							// An ArrayList holding symbol references to the terminals
		internal StringCollection Tokens = new StringCollection();						// A StringCollection of the token IDs

		/// <summary>
		/// Returns the index of an existing set with identical bits, otherwise appends firstSet and
		/// returns its new index, so equal sets share a single index. The comparison runs over
		/// firstSet.Count, so every stored set must have at least as many bits.
		/// </summary>
		internal int GetMultiMatchSetIndex(BitArray firstSet) {
			// Loop through the table of multi-match sets
			for (int i = 0; i < this.MultiMatchSets.Count; i++) {

				// Create a variable holding whether these sets match
				bool	Match = true;

				// Loop through the tokens in the bit array
				for (int j = 0; j < firstSet.Count; j++)

					// Check to see if the bit positions match
					if (firstSet[j] != ((BitArray) this.MultiMatchSets[i])[j]) {
						Match = false;
						break;
					}

				// Check to see if this set matched
				if (Match)
					return i;
			}

			// Add it to the list of lists
			return this.MultiMatchSets.Add(firstSet);
		}

		/// <summary>
		/// The token ID is the position of the key in Tokens, so reordering Tokens renumbers every
		/// ID.
		/// </summary>
		internal int GetTokenID(string tokenKey) {
			int tokenIndex = this.Tokens.IndexOf(tokenKey);
			if (tokenIndex != InvalidTokenID)
				return tokenIndex;
			else
				throw new InvalidGrammarException(String.Format("The token key '{0}' did not have a matching value on the TokenIDType.", tokenKey));
		}
	}
}
