/*
 * Stores grammar symbols and finds them by key with a linear scan that stops at the first match.
 */
using System;
using System.Collections;

namespace QuaneniaSoftware.SyntaxEditor.ParserGenerator {

	/// <summary>
	/// Represents a list of symbols in a grammar.
	/// </summary>
	internal class SymbolList : ArrayList {

		internal virtual bool Contains(string key) {
			return !(this.IndexOf(key) == -1);
		}

		/// <summary>
		/// Returns -1 when no key matches, and throws if any item is not a Symbol.
		/// </summary>
		internal int IndexOf(string key) {
			for (int i = 0; i < this.Count; i++)
				if (((Symbol) this[i]).Key == key)
					return i;
			return -1;
		}

		/// <summary>
		/// Returns null, not an exception, when the key is absent.
		/// </summary>
		internal Symbol this[string key] {
			get {
				int i = this.IndexOf(key);
				return (i == -1 ? null : (Symbol) this[i]);
			}
		}
	}
}
