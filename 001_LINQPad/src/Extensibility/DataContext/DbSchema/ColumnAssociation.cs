namespace LINQPad.Extensibility.DataContext.DbSchema
{
	/// <summary>
	/// One column pair of a foreign key: the child column refers to the parent column. A key over
	/// several columns comes as several associations with the same RelationshipName.
	/// </summary>
	[Serializable]
	public class ColumnAssociation
	{
		public string RelationshipName;
		public string ChildSchema = "";
		public string ChildTable;
		public string ChildColumn;
		public string ParentSchema = "";
		public string ParentTable;
		public string ParentColumn;
	}
}
