namespace QuaneniaSoftware.SyntaxEditor
{

	/// <summary>
	/// Represents a literal contained within a code snippet.
	/// </summary>
	public class CodeSnippetLiteral : CodeSnippetDeclaration
	{

		/// <summary>
		/// Initializes a new instance of the <see cref="CodeSnippetLiteral"/> class.
		/// </summary>
		/// <param name="id">The ID of the literal.</param>
		/// <param name="default">The default value of the literal.</param>
		/// <param name="toolTip">The tool tip of the literal.</param>
		public CodeSnippetLiteral(string id, string @default, string toolTip) : base(id, @default, toolTip)
		{
		}
		
	}

}
