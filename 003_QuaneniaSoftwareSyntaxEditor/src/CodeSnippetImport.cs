namespace QuaneniaSoftware.SyntaxEditor
{

	/// <summary>
	/// Represents a namespace import statement contained within a code snippet.
	/// </summary>
	public class CodeSnippetImport
	{
		
		private string importNamespace;

		/// <summary>
		/// Initializes a new instance of the <see cref="CodeSnippetImport"/> class.
		/// </summary>
		/// <param name="namespace">The namespace to import.</param>
		public CodeSnippetImport(string @namespace)
		{
			this.importNamespace = @namespace;
		}
		
		/// <summary>
		/// Gets or sets the namespace to import.
		/// </summary>
		public string Namespace
		{
			get
			{
				return this.importNamespace;
			}
			set
			{
				this.importNamespace = value;
			}
		}

	}

}
