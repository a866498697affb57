namespace LINQPad.Extensibility.DataContext.DbSchema
{
	/// <summary>
	/// One column of a table or view as a schema reader finds it. Database.Populate groups the columns
	/// into schema objects by SchemaName/ObjectName and fills in PropertyName.
	/// </summary>
	[Serializable]
	public class Column
	{
		public string SchemaName = "";
		public string ObjectName;
		public DbObjectKind ObjectKind;
		public int ColumnID;
		public int ColumnOrdinal;
		public string ColumnName;
		/// <summary>The .NET name of the column (set by Database.Populate).</summary>
		public string PropertyName;
		public bool IsNullable;
		public bool IsComputed;
		public bool IsAutoGen;
		public string AutoGenMode;
		public bool HasDefaultValue;
		public string DefaultValueSql;
		public string ComputedColumnSql;
		public bool IsKey;
		public bool IsTimeStamp;
		public bool RequiresUtcConversion;
		public string SqlEnumSchemaName;
		public string SqlEnumTypeName;
		public DbTypeInfo SqlType;
		public Type ClrType;
		public int Length;
		public int Precision;
		public int Scale;

		/// <summary>The schema object that holds this column (set by Database.Populate).</summary>
		public SchemaObject Parent;

		/// <summary>
		/// The type as it would be declared in SQL, e.g. nvarchar(50) or decimal(18,2).
		/// </summary>
		public virtual string GetSqlTypeDeclaration ()
		{
			if (SqlType == null) return "";
			var s = SqlType.Name;
			if (SqlType.VariableScale && Precision > 0)
				s += $"({Precision},{Scale})";
			else if (SqlType.VariablePrecision && (Length > 0 || Precision > 0))
				s += $"({(Length > 0 ? Length : Precision)})";
			return s;
		}

		public override string ToString () => ObjectName + "." + ColumnName;
	}
}
