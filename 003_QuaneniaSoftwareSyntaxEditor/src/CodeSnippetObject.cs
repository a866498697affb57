namespace QuaneniaSoftware.SyntaxEditor
{

	/// <summary>
	/// Represents an object contained within a code snippet.
	/// </summary>
	public class CodeSnippetObject : CodeSnippetDeclaration
	{
		
		/// <summary>
		/// Initializes a new instance of the <see cref="CodeSnippetObject"/> class.
		/// </summary>
		/// <param name="id">The ID of the object.</param>
		/// <param name="default">The default value of the object.</param>
		/// <param name="toolTip">The tool tip of the object.</param>
		public CodeSnippetObject(string id, string @default, string toolTip) : base(id, @default, toolTip)
		{
		}
		
	}

}
