namespace QuaneniaSoftware.SyntaxEditor
{

	/// <summary>
	/// Contains information about code events that deal with snippet fields.
	/// </summary>
	public class CodeSnippetFieldEventArgs : CodeSnippetEventArgs
	{

		/// <summary>
		/// These are fixed at construction and have no setters, so one args object always describes
		/// one field.
		/// </summary>
		private string declarationID;
		private CodeSnippetIndicator indicator;

		/// <summary>
		/// Initializes a new instance of the <see cref="CodeSnippetFieldEventArgs"/> class.
		/// </summary>
		/// <param name="declarationID">The field declaration ID.</param>
		public CodeSnippetFieldEventArgs(CodeSnippet codeSnippet, string declarationID, CodeSnippetIndicator indicator) : base(codeSnippet)
		{
			// The ID is not checked against the indicator's own DeclarationID; the caller keeps
			// them consistent.
			this.declarationID = declarationID;
			this.indicator = indicator;
		}

		/// <summary>
		/// Gets the field declaration ID of the event.
		/// </summary>
		public string DeclarationID
		{
			get
			{
				return this.declarationID;
			}
		}

		/// <summary>
		/// Gets the field indicator of the event.
		/// </summary>
		public CodeSnippetIndicator Indicator
		{
			get
			{
				return this.indicator;
			}
		}

		/// <summary>
		/// Returns a <see cref="T:System.String"/> that represents the current <see cref="T:System.Object"/>.
		/// </summary>
		/// <returns>
		/// A <see cref="T:System.String"/> that represents the current <see cref="T:System.Object"/>.
		/// </returns>
		/// <filterpriority>2</filterpriority>
		public override string ToString()
		{
			// A null ID formats as an empty value rather than throwing.
			return "CodeSnippetFieldEventArgs{" + string.Format("DeclarationID={0}", this.declarationID) + "}";
		}

	}
}
