using System.Collections;

namespace QuaneniaSoftware.SyntaxEditor.ParserGenerator {
	/// <summary>
	/// Represents a symbol in a grammar.
	/// </summary>
	internal class Symbol {

		/// <summary>
		/// The three kinds are plain integers rather than an enum; SymbolType stays 0 when no kind
		/// is given.
		/// </summary>
		internal const int EmptySet				= 1;							// Only used to distinguish an empty set from other derivation/match rules
		internal const int Terminal				= 2;							// One of the final match symbols in the grammar
		internal const int NonTerminal			= 3;							// One of the intermediate derivation symbols in the grammar

		internal ArrayList	AdditionalConditions= null;							// An ArrayList holding conditions that have been appended to this node
		internal BitArray	FirstSet			= null;							// A BitArray holding the set of Terminals that are in this symbol's first set
		internal string		Key;												// Holds the unique key (typically, it's name) for this symbol
		internal string		Parameters;											// A string holding the parameters of this symbol (for non-terminal methods)
		internal GrammarNode Production			= null;							// The GrammarNode this symbol represents in the grammar
		internal int		SymbolType			= 0;							// Holds which symbol type it is

		/// <summary>
		/// Overloaded constructor.
		/// </summary>
		/// <param name="symbolType">Specifies whether the symbol is a non-terminal (derivation), terminal (match), or if it's an empty set.</param>
		/// <param name="key">The unique key for this symbol (typically, it's name).</param>
		internal Symbol(int symbolType, string key) {
			this.SymbolType = symbolType;
			this.Key = key;
			// Only non-terminals get a condition list, so for terminals and the empty-set symbol
			// AdditionalConditions remains null.
			if (symbolType == NonTerminal)
				this.AdditionalConditions = new ArrayList();
		}

		/// <summary>
		/// Gets a value indicating whether or not the symbols clear it's first set set before processing it's rule body.
		/// </summary>
		/// <value><c>true</c> if the symbol's first set is cleared before processing it's rule body; otherwise, <c>false</c>.</value>
		internal bool HasClearFirstSetCondition {
			get {
				// The null check covers terminal symbols, which never receive a condition list.
				if (this.AdditionalConditions != null)
					foreach (GrammarNode Node in this.AdditionalConditions)
						if (Node.NodeType == 22)
							return true;
				return false;
			}
		}

		/// <summary>
		/// Static initializer that creates a symbol reference for an empty set.
		/// </summary>
		internal static Symbol EmptySetSymbol = new Symbol(Symbol.EmptySet, "{empty-set}");
	}
}
