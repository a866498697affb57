/*
 * Supplies the schema queries that the base DbInfo loader runs. Column metadata comes from
 * INFORMATION_SCHEMA.COLUMNS, ordered by table and ordinal position. Foreign keys are read into
 * RelationInfo objects keyed by constraint name. Type and routine population do nothing here.
 * Relations only resolve against tables already present in Objects.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LINQPad.Schema
{
	using Extensibility.DataContext.Schema;
	using Util;
	
	[Serializable]
	class CeDbInfo : DbInfo
	{
		public CeDbInfo (Repository r, bool allowChars) : base (r, allowChars) { }
		
		protected override void PopulateTypes () { }
		
		protected override string GetSchemaSql ()
		{
			return @"SELECT
	TABLE_NAME, ORDINAL_POSITION, COLUMN_NAME, DATA_TYPE, IS_NULLABLE, 
	CHARACTER_MAXIMUM_LENGTH, NUMERIC_PRECISION, NUMERIC_SCALE, 
	AUTOINC_INCREMENT
FROM
	INFORMATION_SCHEMA.COLUMNS
ORDER BY
	TABLE_NAME, ORDINAL_POSITION";
		}
		
		protected override ColInfo CreateColInfo (IDataReader reader) { return new ColInfo (reader); }
		
		protected override void PopulateRoutines () { }
		
		protected override Dictionary<string, RelationInfo> GetRelationData ()
		{
			var map = new Dictionary<string, RelationInfo>();

			// The join pairs each child key column with the parent key column at the same ordinal
			// position, so a two-column key yields two rows sharing one constraint name.
			string sql = @"select c.CONSTRAINT_NAME, c.CONSTRAINT_TABLE_NAME ChildTable, c.UNIQUE_CONSTRAINT_TABLE_NAME ParentTable,
	colChild.COLUMN_NAME ChildColumn, colParent.COLUMN_NAME ParentColumn
from INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS c
join INFORMATION_SCHEMA.KEY_COLUMN_USAGE colChild on c.CONSTRAINT_NAME = colChild.CONSTRAINT_NAME
join INFORMATION_SCHEMA.KEY_COLUMN_USAGE colParent on c.UNIQUE_CONSTRAINT_NAME = colParent.CONSTRAINT_NAME
and colChild.ORDINAL_POSITION = colParent.ORDINAL_POSITION";
			
			var cmd = Cx.CreateCommand();
			cmd.CommandText = sql;
			
			using (cmd)
			using (var reader = cmd.ExecuteReader())
			{
				while (reader.Read())
				{
					string constraintName = reader.GetString(0);

					RelationInfo ri = null;
					if (! map.TryGetValue (constraintName, out ri))
					{
						ObjectInfo childTable, parentTable;

						// Objects is keyed by the table name with a leading ".". A constraint
						// whose tables are missing or lack a key is skipped, and each later row of
						// that constraint repeats the lookup and is skipped again.
						if (! Objects.TryGetValue ("." + reader.GetString(1), out childTable) ||
							! Objects.TryGetValue ("." + reader.GetString(2), out parentTable) ||
							! childTable.HasKey || ! parentTable.HasKey
						)
							continue;

						ri = new RelationInfo (constraintName, (TableInfo) parentTable, (TableInfo) childTable, Program.AllowOneToOne);
						map.Add (constraintName, ri);
					}
											
					string childColName = reader.GetString(3);
					string parentColName = reader.GetString(4);

					ColInfo childCol = ri.ChildTable.Columns.Values.FirstOrDefault(c => c.ColName == childColName);
					ColInfo parentCol = ri.ParentTable.Columns.Values.FirstOrDefault(c => c.ColName == parentColName);
					
					// A pair is added only when both column names resolve, which keeps ChildCols
					// and ParentCols the same length and aligned by index.
					if (childCol != null && parentCol != null)
					{				
						ri.ChildCols.Add (childCol);
						ri.ParentCols.Add (parentCol);
					}
				}
			}
			
			return map;
		}
	}
}
