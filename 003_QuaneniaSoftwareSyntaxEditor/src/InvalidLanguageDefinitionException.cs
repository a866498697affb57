using System;
using QuaneniaSoftware.ComponentModel;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// Represents an exception that should be thrown for a language definition that is invalid.
	/// </summary>
	public class InvalidLanguageDefinitionException : ExceptionBase {

		/// <summary>
		/// Initializes a new instance of the <see cref="InvalidLanguageDefinitionException"/> class.
		/// </summary>
		public InvalidLanguageDefinitionException() {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="InvalidLanguageDefinitionException"/> class.
		/// </summary>
		/// <param name="message">The exception message.</param>
		public InvalidLanguageDefinitionException(string message) : base(message) {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="InvalidLanguageDefinitionException"/> class.
		/// </summary>
		/// <param name="message">The exception message.</param>
		/// <param name="innerException">The inner exception.</param>
		public InvalidLanguageDefinitionException(string message, Exception innerException) : base(message, innerException) {
		}

	}

}
