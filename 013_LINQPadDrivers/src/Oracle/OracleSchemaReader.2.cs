/*
 * Reads an Oracle data dictionary into LINQPad's schema model. GetDatabase opens a connection,
 * takes the server's major version, then runs one PL/SQL block that opens three ref cursors:
 * constraint columns, views, then table columns. It reads them in that order, advancing with
 * NextResult between them. Primary-key rows mark key columns, foreign-key rows become
 * associations, and view names set each column's object kind. After building the OracleDatabase,
 * it widens numeric types that differ between related child and parent columns so both sides
 * agree.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using LINQPad.Extensibility.DataContext;
using LINQPad.Extensibility.DataContext.DbSchema;

namespace LINQPad.Drivers.Oracle
{
	internal class OracleSchemaReader : IDbSchemaReader
	{
		/// <summary>
		/// One row of the first cursor: a column in a primary (P), unique (U) or foreign (R)
		/// constraint. The Opposing fields hold the referenced constraint's owner and name, and are
		/// null on non-R rows.
		/// </summary>
		private class Constraint
		{
			public string ConstraintType;
			public string Schema;
			public string Name;
			public string OpposingSchema;
			public string OpposingName;
			public string Table;
			public string Column;
			public int Position;
		}
		
		/// <summary>
		/// Key of "schema.table" plus column name; default struct equality lets it be looked up in
		/// a HashSet.
		/// </summary>
		struct TableColumn
		{
			public readonly string Table;
			public readonly string Column;

			public TableColumn(string table, string column)
			{
				Table = table;
				Column = column;
			}
		}

		IConnectionInfo _cxInfo;
		OracleProps _oracleProps;
		DbConnection _cx;
		public DbTypeMap TypeMap { get; private set; }
		
		/// <summary>
		/// Set in GetDatabase from the leading digits of ServerVersion, so "19.3.0" gives 19;
		/// GetSchemaSQL and GetColumns both read it and must run after that.
		/// </summary>
		private int _majorOracleVersion;

		// seems like IDENTITY_COLUMN isn't added to ALL_TAB_COLS until 12
		private bool HasIdentityMetaColumn => _majorOracleVersion >= 12;
		/// <summary>
		/// Below 12 the SQL cannot filter on USER_GENERATED, so GetColumns drops SYS_...$ column
		/// names itself.
		/// </summary>
		private bool HasUserGeneratedMetaColumn => _majorOracleVersion >= 12;

		public OracleSchemaReader(DbTypeMap typeMap)
		{
			TypeMap = typeMap;
		}

		public string GetLastSchemaUpdateSQL(IConnectionInfo cxInfo)
		{
			// Covers only objects in user_objects, so objects in OtherSchemas do not change this
			// value.
			return "SELECT max (last_ddl_time) FROM user_objects";
		}

		// Order is important: SQL execution order
		
		private (string, int, string[]) GetSchemaSQL()
		{
			// An empty Database falls back to the user name as the schema to read.
			string db = _cxInfo.DatabaseInfo.Database.Trim();
			if (db == "") db = _cxInfo.DatabaseInfo.UserName.Trim();
			
			// OtherSchemas is comma-separated, and blank entries are dropped, so "A, ,b" yields A
			// and b.
			var otherUsers = (_oracleProps.OtherSchemas ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0);
			var allbut0 = otherUsers.Prepend(db);
			// cover not only this, but ensure the other case is included too in case cxinfo is a diffent case to what is in the db.
			var schemaNames = allbut0.Concat(allbut0.Select(x => x.ToUpperInvariant())).Distinct().ToArray();
			// Placeholders are numbered from 1 in array order, as CreateCommand numbers its
			// values. With db "scott" and no others, names are [scott, SCOTT] and this gives
			// ":p_schema_1,:p_schema_2"; with "SCOTT", Distinct leaves one.
			var schemaNamesIn = string.Join(',', schemaNames.Select((x, n) => ":p_schema_" + (n + 1)));
			var identityColumn = HasIdentityMetaColumn ? ", IDENTITY_COLUMN AS IdentityColumn" : "";
			var recycleFilter = HasUserGeneratedMetaColumn ? " AND USER_GENERATED = 'YES'" : "";
			
			var sql = @"
begin
	open :p_cursor_1 for
		SELECT con.CONSTRAINT_TYPE, con.OWNER, con.CONSTRAINT_NAME, con.R_OWNER, con.R_CONSTRAINT_NAME, col.TABLE_NAME, col.COLUMN_NAME, col.POSITION
		FROM ALL_CONS_COLUMNS col, ALL_CONSTRAINTS con
		WHERE con.OWNER in (" + schemaNamesIn + @")
			AND con.CONSTRAINT_TYPE IN ('P', 'U', 'R')
			AND col.OWNER = con.OWNER
			AND col.CONSTRAINT_NAME = con.CONSTRAINT_NAME 
			AND col.POSITION IS NOT NULL;

	open :p_cursor_2 for 
		SELECT OWNER, VIEW_NAME FROM ALL_VIEWS WHERE OWNER IN (" + schemaNamesIn + @");

	open :p_cursor_3 for 
		SELECT
			OWNER as Owner, TABLE_NAME AS TableName, COLUMN_NAME AS ColumnName, COLUMN_ID AS ID, DATA_TYPE AS DataType, DATA_LENGTH AS Length,
			DATA_PRECISION AS Precision, DATA_SCALE AS Scale, NULLABLE AS Nullable, CHAR_USED, CHAR_LENGTH AS LengthInChars,
			DATA_DEFAULT AS DefaultValue, VIRTUAL_COLUMN AS VirtualColumn" + identityColumn + @"
		FROM ALL_TAB_COLS WHERE OWNER IN (" + schemaNamesIn + @")" + recycleFilter + @"
		ORDER BY TABLE_NAME, ID;
end;";
			// The 3 is the number of ref cursors the block opens and must match p_cursor_1..3.
			return (sql, 3, schemaNames);
		}

		public Database GetDatabase(DataContextDriver driver, IConnectionInfo cxInfo)
		{
			this._cxInfo = cxInfo;
			_oracleProps = new OracleProps(cxInfo);
			
			// Kept in _cx for CreateCommand and disposed in finally, so the reader is used only
			// within this call.
			var cx = this._cx = (DbConnection)driver.GetOpenConnection (cxInfo);
			try
			{
				// A version string with no leading digit makes the parse throw; the finally still
				// disposes the connection.
				_majorOracleVersion = int.Parse(new string(_cx.ServerVersion.TakeWhile(char.IsDigit).ToArray()));
			
				using var reader = GetMainSchemaReader();

				// ToArray reads this result set fully before NextResult, since the reader only
				// moves forward.
				var constraints = GetConstraints(reader).ToArray();

				reader.NextResult();
				var viewNames = GetViewNames(reader).ToHashSet(StringComparer.OrdinalIgnoreCase);

				reader.NextResult();
				var columns = GetColumns(reader, constraints, viewNames).ToArray();

				var associations = GetAssociations(constraints).ToArray();

				var result = new OracleDatabase (cxInfo.DynamicSchemaOptions, _oracleProps, columns, associations, null, _majorOracleVersion);
				
				// Adjust ForeignKeys that are int32's and are pointed to long, so converted into a long
				for(var numLoops = 0; numLoops < 100; ++numLoops) {
					// Passes repeat until none changes a type, at most 100. Widening one relation
					// can create a new mismatch: if A.Id becomes long to match a long child, a C
					// column of type int pointing at A.Id now differs and is fixed on the next
					// pass.
					var anyModified = false;
				
					foreach(var t1 in result.Tables) {
						foreach(var rel in t1.ChildRelations) {
							for(var i = 0; i < rel.ChildCols.Count; ++i) {
								try {
									var childCol = rel.ChildCols[i];
									var parentCol = rel.ParentCols[i];
									if(parentCol.ClrType != childCol.ClrType) {
										// Types are compared without Nullable, widened, then
										// rewrapped per side: child int? with parent long becomes
										// long? and long.
										var childNull = childCol.ClrType.IsGenericType && childCol.ClrType.GetGenericTypeDefinition() == typeof(Nullable<>);
										var parentNull = parentCol.ClrType.IsGenericType && parentCol.ClrType.GetGenericTypeDefinition() == typeof(Nullable<>);
										var child = childNull ? childCol.ClrType.GetGenericArguments()[0] : childCol.ClrType;
										var parent = parentNull ? parentCol.ClrType.GetGenericArguments()[0] : parentCol.ClrType;
										if(child != parent) {
											// Only a pair involving decimal or long is widened;
											// int against short stays unchanged.
											var biggestNumeric = GetBiggestNumericType(child, parent);
											if(biggestNumeric != null) {
												childCol.ClrType = parentCol.ClrType = biggestNumeric;
												anyModified = true;
												
												if(childNull) childCol.ClrType = typeof(Nullable<>).MakeGenericType(biggestNumeric);
												if(parentNull) parentCol.ClrType = typeof(Nullable<>).MakeGenericType(biggestNumeric);
											}
										}
									}
								}
								catch {}
							}
						}
					}
					
					if(!anyModified) break;
				}

				return result;
			}
			finally
			{
				cx?.Dispose();
			}
		}

		private DbDataReader GetMainSchemaReader()
		{
			var (text, batches, schemaParameters) = GetSchemaSQL();
			// The command gets a 120-second timeout; the block's three cursors surface as the
			// reader's three result sets.
			var cmd = CreateCommand(text, 120, batches, schemaParameters);
			return cmd.ExecuteReader();
		}

		DbCommand CreateCommand(string text, int? commandTimeout = null, int batches = 1, params object[] schemaParameters)
		{
			// BindByName is set through dynamic, so parameters match placeholders by name, not by
			// add order.
			var cmd = _cx.CreateCommand();
			((dynamic)cmd).BindByName = true;
			cmd.CommandText = text;

			if (commandTimeout != null)
				cmd.CommandTimeout = commandTimeout.Value;

			if (batches > 1)
			{
				for (int n = 0; n < batches; n++)
				{
					var param = cmd.CreateParameter();

					// The provider's OracleDbType property is found by reflection and set to its
					// RefCursor member; each cursor is an Output parameter named to match the SQL.
					var p = param.GetType().GetProperty("OracleDbType");
					Enum.TryParse(p.PropertyType, "RefCursor", false, out var propVal);
					p.SetValue(param, propVal);

					param.ParameterName = "p_cursor_" + (n + 1);
					param.Direction = System.Data.ParameterDirection.Output;
					cmd.Parameters.Add(param);
				}
			}

			// Numbering starts at 1 to match the :p_schema_n placeholders built in GetSchemaSQL.
			int n2 = 1;

			foreach (var p in schemaParameters)
			{
				var param = cmd.CreateParameter();
				param.ParameterName = "p_schema_" + n2++;
				param.Value = p;
				cmd.Parameters.Add(param);
			}
			
			return cmd;
		}
		
		/// <summary>
		/// decimal wins over long, long over anything else; int with short or a non-numeric type
		/// gives null, meaning no change.
		/// </summary>
		Type GetBiggestNumericType(Type t1, Type t2)
		{
			if(!t1.IsNumeric() || !t2.IsNumeric()) return null;
			if(t1 == typeof(decimal) || t2 == typeof(decimal)) return typeof(decimal);
			if(t1 == typeof(long) || t2 == typeof(long)) return typeof(long);
			return null;
		}

		IEnumerable<Column> GetColumns(DbDataReader reader, Constraint[] constraints, HashSet<string> viewNames)
		{
			// Keys use the reduced schema name, the same form built for each column below, so
			// lookups match.
			var keyTableColumns = constraints
				.Where(c => c.ConstraintType == "P")
				.Select(c => new TableColumn(c.Schema + "." + c.Table, c.Column))
				.ToHashSet();

			int rawColumnIndex = -1;

			foreach (IDataRecord rec in reader)
			{
				rawColumnIndex++;
				var rawId = rec["ID"];
				// A null COLUMN_ID gets 0x3fff_ffff plus the row index, placing it after real IDs;
				// its ordinal is the row index.
				int id = rawId is DBNull ? rawColumnIndex + 0x3fff_ffff : int.Parse(rawId.ToString());

				var c = new OracleColumn()
				{
					ObjectName = (string)rec["TableName"],
					SchemaName = ReduceSchemaName((string)rec["Owner"]),
					ColumnID = id,
					ColumnOrdinal = rawId is DBNull ? rawColumnIndex : int.Parse(rawId.ToString()),
					ColumnName = (string)rec["ColumnName"],
					IsNullable = string.Equals((string)rec["Nullable"], "Y", StringComparison.OrdinalIgnoreCase),
					IsComputed = ((string)rec["VirtualColumn"]).StartsWith("Y", StringComparison.OrdinalIgnoreCase),
					IsAutoGen = HasIdentityMetaColumn ? ((string)rec["IdentityColumn"]).StartsWith("Y", StringComparison.OrdinalIgnoreCase) : false,
					DefaultValueSql = rec["DefaultValue"] as string,
				};
				
				// Unless IncludeRecycledTables is set, objects with these prefixes or a PLAN_TABLE
				// suffix are skipped.
				bool skip = !_oracleProps.IncludeRecycledTables
					&& (c.ObjectName.StartsWith("BIN$", StringComparison.InvariantCultureIgnoreCase)
						|| c.ObjectName.StartsWith("AQ$", StringComparison.InvariantCultureIgnoreCase)
						|| c.ObjectName.StartsWith("DR$", StringComparison.InvariantCultureIgnoreCase)
						|| c.ObjectName.StartsWith("MLOG$", StringComparison.InvariantCultureIgnoreCase)
						|| c.ObjectName.StartsWith("RUPD$", StringComparison.InvariantCultureIgnoreCase)
						|| c.ObjectName.EndsWith("PLAN_TABLE", StringComparison.InvariantCultureIgnoreCase));
				if(skip) continue;

				bool recycleColumn = !HasUserGeneratedMetaColumn && c.ColumnName.StartsWith ("SYS_", StringComparison.OrdinalIgnoreCase) && c.ColumnName.Contains('$');
				if(recycleColumn) continue;
				
				if(c.IsAutoGen) {
					c.IsComputed = false;
					c.DefaultValueSql = null;
				}
				
				c.HasDefaultValue = !string.IsNullOrEmpty(c.DefaultValueSql);
				c.ObjectKind = viewNames.Contains(c.SchemaName + "." + c.ObjectName) ? DbObjectKind.View : DbObjectKind.Table;

				//Indicate Key Columns
				bool isKey = keyTableColumns.Contains(new TableColumn(c.SchemaName + "." + c.ObjectName, c.ColumnName));
				if (isKey)
					c.IsKey = true;

				
				var dbType = ((string)rec["DataType"]).Trim();
				
				bool hasPrecision = false;
				// Presence is tracked apart from the value because a scale of 0 is meaningful;
				// LengthInChars is read only when Scale is null.
				if (rec["Precision"] != DBNull.Value)
				{
					int.TryParse(rec["Precision"].ToString(), out c.Precision);
					hasPrecision = true;
				}

				bool hasScale = false;
				if (rec["Scale"] != DBNull.Value)
				{
					int.TryParse(rec["Scale"].ToString(), out c.Scale);
					hasScale = true;
				}
				else if (rec["LengthInChars"] != DBNull.Value)
					int.TryParse(rec["LengthInChars"].ToString(), out c.Length);
				
				c.SqlType = GetDbTypeInfo (dbType, hasPrecision ? (int?)c.Precision : null, hasScale ? (int?)c.Scale : null);
				// A type with no mapping drops the column.
				if(c.SqlType == null) continue;
				
				c.ClrType = c.SqlType.Type;
				
				// Nullable value types are wrapped in Nullable<>, except a type named
				// OracleIntervalYM.
				if(c.IsNullable && c.ClrType.IsValueType && c.ClrType.Name != "OracleIntervalYM")
					c.ClrType = typeof(Nullable<>).MakeGenericType(c.ClrType);

				yield return c;
			}
		}

		private DbTypeInfo GetDbTypeInfo(
			string dbTypeName, int? precision, int? scale)
		{
			// NUMBER(5,0) gives int, NUMBER(12,0) long, NUMBER(20,0) decimal, NUMBER(1,0) bool
			// unless PreserveNumeric1, and NUMBER(10,2) or a missing precision or scale gives
			// decimal.
			if (dbTypeName.ToUpperInvariant() == "NUMBER")
			{
				Type intType;

				if (precision == null || scale == null || scale > 0)
					intType = typeof(decimal);
				else
				{
					int leftOfDecimal = precision.Value - scale.Value;

					intType = leftOfDecimal > 1 || _oracleProps.PreserveNumeric1
						? leftOfDecimal < 10 ? typeof(int) :
							leftOfDecimal < 19 ? typeof(long) :
							typeof(decimal)
						: typeof(bool);
				}

				// A null precision or scale compares false here, so both flags are false.
				return new DbTypeInfo(dbTypeName, intType, precision > 0, scale > 0);
			}
			else
				return TypeMap.GetDbTypeInfo(dbTypeName, _cxInfo);
		}

		IEnumerable<ColumnAssociation> GetAssociations(Constraint[] constraints)
		{
			// Each R row joins the P or U row with the referenced owner and name at the same
			// position, pairing composite key columns one to one. An R row whose referenced
			// constraint lies outside the read schemas yields no association.
			var query =
				from foreign in constraints where foreign.ConstraintType == "R"
				join c in constraints.Where(x => x.ConstraintType != "R") on new { Schema = foreign.OpposingSchema, Name = foreign.OpposingName, foreign.Position }
					equals new { Schema = c.Schema, Name = c.Name, c.Position }
				select new ColumnAssociation
				{
					RelationshipName = foreign.Name,
					ChildSchema = foreign.Schema,
					ChildTable = foreign.Table,
					ChildColumn = foreign.Column,
					ParentSchema = c.Schema,
					ParentTable = c.Table,
					ParentColumn = c.Column
				};

			return query;
		}

		IEnumerable<Constraint> GetConstraints(DbDataReader reader)
		{
			// Lazy, so GetDatabase must materialize it before calling NextResult; columns 3 and 4
			// are null on non-R rows.
			return from record in reader.Cast<IDataRecord>()
				select new Constraint
				{
					ConstraintType = record.GetString(0),
					Schema = ReduceSchemaName(record.GetString(1)),
					Name = record.GetString(2),
					OpposingSchema = ReduceSchemaName(record.IsDBNull(3) ? null : record.GetString(3)),
					OpposingName = record.IsDBNull(4) ? null : record.GetString(4),
					Table = record.GetString(5),
					Column = record.GetString(6),
					Position = int.Parse(record[7].ToString())
				};
		}

		/// <summary>
		/// Only when Database is blank, a name equal to the user name, as typed or uppercased,
		/// becomes "", leaving the default schema unqualified.
		/// </summary>
		string ReduceSchemaName(string name)
		{
			if (_cxInfo.DatabaseInfo.Database.Trim().Length > 0)
				return name;

			if (name == _cxInfo.DatabaseInfo.UserName.Trim() || name == _cxInfo.DatabaseInfo.UserName.Trim().ToUpperInvariant())
				return "";

			return name;
		}

		/// <summary>
		/// Yields "schema.view" in the same reduced form that GetColumns looks up in the
		/// case-insensitive set.
		/// </summary>
		IEnumerable<string> GetViewNames(DbDataReader reader)
		{
			return from record in reader.Cast<IDataRecord>()
				select (ReduceSchemaName(record.GetString(0)) + "." + record.GetString(1));
		}
	}
}
