namespace LINQPad.Extensibility.DataContext.DbSchema
{
	/// <summary>
	/// A table, view or routine of a Database: its SQL name, the .NET names the typed data context
	/// gives it, and its columns keyed by column name.
	/// </summary>
	[Serializable]
	public abstract class SchemaObject
	{
		public string SchemaName = "";
		public string SqlName;
		/// <summary>Name of the entity type that represents a row.</summary>
		public string DotNetName;
		/// <summary>Name of the member of the data context that exposes the object.</summary>
		public string PropertyName;

		public readonly Dictionary<string, Column> Columns = new Dictionary<string, Column> (StringComparer.OrdinalIgnoreCase);
		public readonly List<Parameter> Parameters = new List<Parameter> ();

		public abstract DbObjectKind Kind { get; }

		/// <summary>True when the object needs an entity type of its own (tables, views, table functions).</summary>
		public virtual bool NeedsCustomType => true;

		public bool HasKey => Columns.Values.Any (c => c.IsKey);

		/// <summary>Schema-qualified SQL name, e.g. sales.Orders.</summary>
		public string FullSqlName => string.IsNullOrEmpty (SchemaName) ? SqlName : SchemaName + "." + SqlName;

		public IEnumerable<Column> GetColumnsInOrder (bool alphabetize) =>
			alphabetize
				? Columns.Values.OrderBy (c => c.PropertyName, StringComparer.OrdinalIgnoreCase)
				: Columns.Values.OrderBy (c => c.ColumnOrdinal).ThenBy (c => c.ColumnID);

		public override string ToString () => FullSqlName;
	}

	[Serializable]
	public class Table : SchemaObject
	{
		public override DbObjectKind Kind => DbObjectKind.Table;

		/// <summary>Relationships in which this table is the parent (the other side holds the foreign key).</summary>
		public readonly List<Relationship> ChildRelations = new List<Relationship> ();

		/// <summary>Relationships in which this table is the child (this table holds the foreign key).</summary>
		public readonly List<Relationship> ParentRelations = new List<Relationship> ();
	}

	[Serializable]
	public class View : SchemaObject
	{
		public override DbObjectKind Kind => DbObjectKind.View;
	}

	[Serializable]
	public class TableFunction : SchemaObject
	{
		public override DbObjectKind Kind => DbObjectKind.TableFunction;
	}

	[Serializable]
	public class ScalarFunction : SchemaObject
	{
		public override DbObjectKind Kind => DbObjectKind.ScalarFunction;
		public override bool NeedsCustomType => false;
	}

	[Serializable]
	public class StoredProc : SchemaObject
	{
		public override DbObjectKind Kind => DbObjectKind.StoredProc;
		public override bool NeedsCustomType => false;
	}
}
