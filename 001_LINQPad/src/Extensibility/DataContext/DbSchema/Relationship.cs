namespace LINQPad.Extensibility.DataContext.DbSchema
{
	/// <summary>
	/// A foreign key between two tables: ChildCols (in ChildTable) refer to ParentCols (in ParentTable).
	/// The parent gets a collection (or, for one-to-one, a reference) named PropNameForParent; the
	/// child gets a reference named PropNameForChild.
	/// </summary>
	[Serializable]
	public class Relationship
	{
		public string Name;
		public Table ParentTable;
		public Table ChildTable;
		public readonly List<Column> ParentCols = new List<Column> ();
		public readonly List<Column> ChildCols = new List<Column> ();

		/// <summary>The child's foreign key is also its whole primary key, so a parent has at most one child.</summary>
		public bool IsOneToOne;

		public string PropNameForParent;
		public string PropNameForChild;

		public override string ToString () => $"{Name}: {ChildTable}({string.Join (",", ChildCols.Select (c => c.ColumnName))}) -> {ParentTable}({string.Join (",", ParentCols.Select (c => c.ColumnName))})";
	}
}
