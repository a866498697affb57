namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents a static reference to an assembly that may be required by a code snippet object.
	/// </summary>
	public class CodeSnippetReference {
		
		private string assembly;
		private string url;

		/// <summary>
		/// Initializes a new instance of the <see cref="CodeSnippetReference"/> class.
		/// </summary>
		/// <param name="assembly">The full path to the referenced assembly with text visible to the user.</param>
		public CodeSnippetReference(string assembly) {
			this.assembly = assembly;
		}

		/// <summary>
		/// Gets or sets the full path to the referenced assembly with text visible to the user.
		/// </summary>
		/// <value>The full path to the referenced assembly with text visible to the user.</value>
		public string Assembly {
			get {
				return this.assembly;
			}
			set {
				this.assembly = value;
			}
		}

		/// <summary>
		/// Gets or sets the URL to the referenced assembly.
		/// </summary>
		/// <value>The URL to the referenced assembly.</value>
		public string Url {
			get {
				return this.url;
			}
			set {
				this.url = value;
			}
		}

	}
}
