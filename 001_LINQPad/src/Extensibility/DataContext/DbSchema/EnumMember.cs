namespace LINQPad.Extensibility.DataContext.DbSchema
{
	/// <summary>One label of a database enum type (PostgreSQL).</summary>
	[Serializable]
	public class EnumMember
	{
		public string EnumTypeSchema = "";
		public string EnumTypeSqlName;
		public string MemberSqlName;
		public float Ordinal;
	}

	/// <summary>A database enum type with its members in order (see Database.EnumTypes).</summary>
	[Serializable]
	public class EnumType
	{
		public string SchemaName;
		public string SqlName;
		public string DotNetName;
		public EnumMember[] Members;
	}
}
