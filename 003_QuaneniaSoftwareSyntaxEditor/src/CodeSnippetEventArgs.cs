namespace QuaneniaSoftware.SyntaxEditor
{
	using System;
	using System.ComponentModel;


	/// <summary>
	/// Contains information about code snippet events.
	/// </summary>
	public class CodeSnippetEventArgs : CancelEventArgs
	{

		/// <summary>
		/// The snippet is held as given; ToString reads its Title, so a null snippet makes ToString
		/// throw.
		/// </summary>
		private CodeSnippet codeSnippet;
		private string codeText;

		/// <summary>
		/// Initializes a new instance of the <see cref="CodeSnippetEventArgs"/> class.
		/// </summary>
		public CodeSnippetEventArgs(CodeSnippet codeSnippet)
		{
			// CodeText starts null, and Cancel starts false from the base class.
			this.codeSnippet = codeSnippet;
		}

		/// <summary>
		/// Gets the code snippet associated with the event.
		/// </summary>
		public CodeSnippet CodeSnippet
		{
			get
			{
				return this.codeSnippet;
			}
		}

		/// <summary>
		/// Gets or sets the code text associated with the event.
		/// </summary>
		public string CodeText
		{
			get
			{
				return this.codeText;
			}
			set
			{
				this.codeText = value;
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
			// This throws when the snippet is null.
			return "CodeSnippetEventArgs{" + string.Format("CodeSnippet={0}", this.codeSnippet.Title) + "}";
		}
	}
}
