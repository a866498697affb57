using System;
using QuaneniaSoftware.ComponentModel;

namespace QuaneniaSoftware.SyntaxEditor {
    /// <summary>
    /// An exception that is thrown when encountering an invalid regular expression pattern.
    /// </summary>
    public class InvalidRegexPatternException : ExceptionBase {

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidRegexPatternException"/> class.
        /// </summary>
        public InvalidRegexPatternException() {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidRegexPatternException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public InvalidRegexPatternException(string message) : base(message) {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidRegexPatternException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="innerException">The exception that is the cause of the current exception or a null reference if no inner exception is specified.</param>
        public InvalidRegexPatternException(string message, Exception innerException) : base(message, innerException) {
        }
    }
}
