using System;
using System.Reflection;

namespace QuaneniaSoftware.SyntaxEditor.Addons.PlainText {

	/// <summary>
	/// Enumerates the <see cref="PlainTextToken" /> IDs.
	/// </summary>
	public class PlainTextTokenID {
		
		/// <summary>
		/// Represents an invalid token.
		/// </summary>
		public const int Invalid = 0;

		/// <summary>
		/// Represents the document end token.
		/// </summary>
		public const int DocumentEnd = 1;

		/// <summary>
		/// Represents a default language element.
		/// </summary>
		public const int Default = 2;

		/// <summary>
		/// Represents whitespace characters.
		/// </summary>
		public const int Whitespace = 3;

		/// <summary>
		/// Represents line termination characters.
		/// </summary>
		public const int LineTerminator = 4;

		/// <summary>
		/// Represents an identifier.
		/// </summary>
		public const int Identifier = 5;

		/// <summary>
		/// Represents a number.
		/// </summary>
		public const int Number = 6;

		/// <summary>
		/// Returns the name of the token with the specified ID.
		/// </summary>
		/// <param name="id">The token ID.</param>
		/// <returns>The name of the token or <see langword="null" /> if the token is not found.</returns>
		public static string GetTokenKey(int id) {
			// Check all of the fields
			foreach (FieldInfo field in typeof(PlainTextTokenID).GetFields()) {
				// The constants are "static literals" 
				//   which exactly what the following check is for
				if (field.IsStatic && field.IsLiteral && id.Equals(field.GetValue(null))) {
					// For example, 4 returns "LineTerminator". Reflection does not fix the field
					// order, so values must stay unique or the returned name is unspecified.
					// Values must also fit a byte, because the lexer casts them.
					return field.Name;
				}
			}

			// No name was found
			return null;
		}
	}
}
