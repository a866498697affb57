using QuaneniaSoftware.ComponentModel;

namespace QuaneniaSoftware.SyntaxEditor.ParserGenerator {
    /// <summary>
    /// Represents an exception occurred while processing grammar.
    /// </summary>
    public class InvalidGrammarException : ExceptionBase {
        /// <summary>
        /// Offset is counted within the production text after carriage returns were removed.
        /// </summary>
        private string	nonTerminalKey;	
        /// <summary>
        /// Stays -1 for constructors that take no offset, so callers can tell "no position" apart
        /// from offset 0.
        /// </summary>
        private int		productionOffset = -1;  // -1 indicates no offset

        /// <summary>
        /// Initializes a new instance of <see cref="InvalidGrammarException"/>.
        /// </summary>
        public InvalidGrammarException() {
        }


        /// <summary>
        /// Initializes a new instance of <see cref="InvalidGrammarException"/>.
        /// </summary>
        /// <param name="message">The message.</param>
        public InvalidGrammarException(string message) : base(message) {
        }


        /// <summary>
        /// Initializes a new instance of <see cref="InvalidGrammarException"/>.
        /// </summary>
        /// <param name="nonTerminalKey">The non-terminal key.</param>
        /// <param name="message">The message.</param>
        public InvalidGrammarException(string nonTerminalKey, string message) : this(message) {
            // The offset keeps its default of -1 here.
            this.nonTerminalKey = nonTerminalKey;
        }


        /// <summary>
        /// Initializes a new instance of <see cref="InvalidGrammarException"/>.
        /// </summary>
        /// <param name="nonTerminalKey">The non-terminal key.</param>
        /// <param name="productionOffset">The production offset.</param>
        /// <param name="message">The message.</param>
        public InvalidGrammarException(string nonTerminalKey, int productionOffset, string message) : this(message) {
            this.nonTerminalKey   = nonTerminalKey;
            this.productionOffset = productionOffset;
        }


        /// <summary>
        /// Initializes a new instance of <see cref="InvalidGrammarException"/>.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="innerException">The exception that is the cause of the current exception, or a null reference if no inner exception is specified.</param>
        public InvalidGrammarException(string message, System.Exception innerException) : base(message, innerException) {
        }


        /// <summary>
        /// Gets the non-terminal key.
        /// </summary>
        /// <value>The non-terminal key.</value>
        public string NonTerminalKey { get {
            return this.nonTerminalKey; }
        }


        /// <summary>
        /// Gets the production offset.
        /// </summary>
        /// <value>The production offset.</value>
        public int ProductionOffset { get {
            return this.productionOffset; }
        }
    }
}
