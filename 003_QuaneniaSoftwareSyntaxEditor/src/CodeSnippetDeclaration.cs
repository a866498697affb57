namespace QuaneniaSoftware.SyntaxEditor
{
	using System;


	/// <summary>
	/// Represents a declaration contained within a code snippet that acts as a place holder that may be set by the user and/or calculated.
	/// </summary>
	public abstract class CodeSnippetDeclaration
	{
		
		/// <summary>
		/// The fields are null until set, except editable, which starts true, so a new declaration
		/// is user-editable unless told otherwise.
		/// </summary>
		private string defaultValue;
		private string function;
		private string id;
		private bool editable = true;
		private string toolTip;
		private string type;

		/// <summary>
		/// Initializes a new instance of the <see cref="CodeSnippetDeclaration"/> class.
		/// </summary>
		/// <param name="id">The ID of the declaration.</param>
		/// <param name="default">The default value of the declaration.</param>
		/// <param name="toolTip">The tool tip of the declaration.</param>
		public CodeSnippetDeclaration(string id, string @default, string toolTip)
		{
			// Values are stored as given, with no null or empty check; the ID is the key that the
			// collection's string lookups match on.
			this.id = id;
			this.defaultValue = @default;
			this.toolTip = toolTip;
		}

		/// <summary>
		/// Gets or sets the default value of the declaration.
		/// </summary>
		public string Default
		{
			get
			{
				return this.defaultValue;
			}
			set
			{
				this.defaultValue = value;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the value of the literal may be edited by the user.
		/// </summary>
		public bool Editable
		{
			get
			{
				return this.editable;
			}
			set
			{
				this.editable = value;
			}
		}

		/// <summary>
		/// Gets or sets the function of the literal.
		/// </summary>
		/// <value>The function of the literal.</value>
		public string Function
		{
			get
			{
				return this.function;
			}
			set
			{
				this.function = value;
			}
		}

		/// <summary>
		/// Gets or sets the ID of the declaration.
		/// </summary>
		public string ID
		{
			// Changing the ID after the declaration is in a collection changes what the string
			// indexer and Contains(string) find, since they compare IDs on every call.
			get
			{
				return this.id;
			}
			set
			{
				this.id = value;
			}
		}

		/// <summary>
		/// Gets or sets the tool tip of the declaration.
		/// </summary>
		public string ToolTip
		{
			get
			{
				return this.toolTip;
			}
			set
			{
				this.toolTip = value;
			}
		}

		/// <summary>
		/// Gets or sets the type of the literal.
		/// </summary>
		/// <value>The type of the literal.</value>
		public string Type
		{
			get
			{
				return this.type;
			}
			set
			{
				this.type = value;
			}
		}

	}

}
