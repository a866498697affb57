using System;
using System.Reflection;

namespace QuaneniaSoftware.SyntaxEditor.Addons.PlainText {

	/// <summary>
	/// Enumerates the lexical states.
	/// </summary>
	public class PlainTextLexicalStateID {

		/// <summary>
		/// The default lexical state ID.
		/// </summary>
		public const int Default = 0;

		// Public Methods (1)

		/// <summary>
		/// Returns the lexical state key for the specified ID.
		/// </summary>
		/// <param name="id">The lexical state ID.</param>
		/// <returns>The name of the lexical state or <see langword="null" /> if the lexical state is not found.</returns>
		public static string GetLexicalStateKey(int id) {
			// Check all of the fields
			foreach (FieldInfo field in typeof(PlainTextLexicalStateID).GetFields()) {
				// The constants are "static literals" 
				//   which exactly what the following check is for
				if (field.IsStatic && field.IsLiteral && id.Equals(field.GetValue(null))) {
					// Only public static literal fields are scanned, so 0 maps to "Default" and
					// any other ID returns null. A new constant becomes resolvable with no other
					// change.
					return field.Name;
				}
			}

			// No name was found
			return null;
		}
	}
}
