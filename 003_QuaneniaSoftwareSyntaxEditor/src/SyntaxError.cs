using System;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// Represents a syntax error.
	/// </summary>
	public class SyntaxError : IComparable, ITextRange {
		
		private string message;
		private TextRange textRange;

		/// <summary>
		/// Initializes a new instance of the <see cref="SyntaxError"/> class.
		/// </summary>
		/// <param name="textRange">A <see cref="TextRange"/> that describes the range where the syntax error occurred.</param>
		/// <param name="message">The message that indicates the syntax error.</param>
		public SyntaxError(TextRange textRange, string message) {
			// The range is stored as given; the setter allows it to be moved later.
			this.textRange = textRange;
			this.message = message;
		}
		
		/// <summary>
		/// Compares the current syntax error with another syntax error or <see cref="TextRange"/> and returns an integer that indicates whether the current syntax error precedes, follows, or occurs in the same position in the sort order as the other object.
		/// </summary>
		/// <param name="obj">An object to compare with this syntax error.</param>
		/// <returns>A value that indicates the relative order of the objects being compared.</returns>
		int IComparable.CompareTo(object obj) {
			// Sorting follows the text range. Objects that are not ITextRange, including null,
			// compare as equal.
			if (obj is ITextRange)
				return this.textRange.CompareTo(((ITextRange)obj).TextRange);
			else
				return 0;
		}
		
		/// <summary>
		/// Gets the message indicating the syntax error.
		/// </summary>
		public string Message {
			get {
				return this.message;
			}
		}

		/// <summary>
		/// Gets or sets the <see cref="TextRange"/> which describes the range where the syntax error occurred.
		/// </summary>
		/// <value>A <see cref="TextRange"/> which describes the range where the syntax error occurred.</value>
		public TextRange TextRange {
			get {
				return this.textRange;
			}
			set {
				this.textRange = value;
			}
		}

	}
}
