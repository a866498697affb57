namespace LINQPad.Extensibility.DataContext
{
	/// <summary>
	/// A node of the schema explorer tree that a driver returns (tables, columns, relationships,
	/// categories...).
	/// </summary>
	[Serializable]
	public class ExplorerItem
	{
		public ExplorerItem () { }

		public ExplorerItem (string text, ExplorerItemKind kind, ExplorerIcon icon)
		{
			Text = text;
			Kind = kind;
			Icon = icon;
		}

		public string Text { get; set; }
		public ExplorerItemKind Kind { get; set; }
		public ExplorerIcon Icon { get; set; }
		public string ToolTipText { get; set; }
		/// <summary>The text inserted when the item is dragged into the editor.</summary>
		public string DragText { get; set; }
		/// <summary>True when the item can be queried as a sequence (tables, collection links).</summary>
		public bool IsEnumerable { get; set; }
		public bool SupportsDataEditing { get; set; }
		public List<ExplorerItem> Children { get; set; }
		/// <summary>The item a relationship link jumps to.</summary>
		public ExplorerItem HyperlinkTarget { get; set; }
		public string SqlName { get; set; }
		public string SqlSchemaName { get; set; }
		public string SqlTypeDeclaration { get; set; }
		/// <summary>
		/// What the AI assistant is told about a queryable item (set by the driver that builds the tree, else null): the
		/// .NET type of its rows, the data context's property that queries it, the SQL object it maps to, and the C#
		/// declaration of its row type.
		/// </summary>
		public string LLMTypeName { get; set; }
		public string LLMCollectionPropertyName { get; set; }
		public string LLMMapsTo { get; set; }
		public string LLMTypeDeclaration { get; set; }
		/// <summary>The driver's own object for this item (not serialized to other processes).</summary>
		[field: NonSerialized]
		public object Tag { get; set; }

		public override string ToString () => Text;
	}

	public enum ExplorerItemKind
	{
		QueryableObject, Category, Schema, Parameter, Property, ReferenceLink, CollectionLink
	}

	public enum ExplorerIcon
	{
		Schema, Table, View, Column, Key, Parameter, StoredProc, ScalarFunction, TableFunction,
		OneToOne, OneToMany, ManyToOne, ManyToMany, Inherited, LinkedDatabase, Box, Blank, ConnectionError
	}
}
