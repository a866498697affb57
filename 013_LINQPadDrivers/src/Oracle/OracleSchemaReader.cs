/*
 * Reads the structure of one or more Oracle schemas into an OracleDatabase. GetDatabase opens a
 * connection, reads the major server version, and runs one PL/SQL block that opens three ref
 * cursors: key constraint columns, view names, then table and view columns. The reader walks those
 * result sets in that same order. The constraints set key flags on columns and also become
 * child-to-parent associations. Afterwards, mismatched numeric types between related columns are
 * widened. GetDatabase sets the fields that every other member uses, so it must run first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using LINQPad.Extensibility.DataContext;
using LINQPad.Extensibility.DataContext.DbSchema;
using Microsoft.CSharp.RuntimeBinder;

#pragma warning disable 618, 1998

namespace LINQPad.Drivers.Oracle
{
	internal class OracleSchemaReader : IDbSchemaReader
	{
		private IConnectionInfo _cxInfo;
		private OracleProps     _oracleProps;
		private DbConnection    _cx;

		public  DbTypeMap TypeMap { get; private set; }
		private int       _majorOracleVersion;
		/// <summary>
		/// From major version 12, the column query selects IDENTITY_COLUMN and filters on
		/// USER_GENERATED. Older servers get neither, and GetColumns filters system columns by name
		/// instead.
		/// </summary>
		private bool HasIdentityMetaColumn    => _majorOracleVersion >= 12;
		private bool HasUserGeneratedMetaColumn => _majorOracleVersion >= 12;

		public OracleSchemaReader (DbTypeMap typeMap)
		{
			TypeMap = typeMap;
		}

		/// <summary>
		/// Uses the latest DDL time across the connecting user's own objects.
		/// </summary>
		public string GetLastSchemaUpdateSQL (IConnectionInfo cxInfo) => "SELECT max (last_ddl_time) FROM user_objects";

		private (string sql, int batches, string[] parameters) GetSchemaSQL ()
		{
			var database       = _cxInfo.DatabaseInfo.Database.Trim ();
			if (database == "") database = _cxInfo.DatabaseInfo.UserName.Trim ();
			// The schema list starts with the database name, or the user name when none is given.
			// The comma-separated OtherSchemas follow, trimmed, with blanks and duplicates
			// dropped.
			var schemas        = new[] { database }.Concat ((new OracleProps (_cxInfo).OtherSchemas ?? "").Split (',').Select (x => x.Trim ()).Where (x => x.Length > 0)).Distinct ().ToArray (); 
			// Upper-cased copies are added so unquoted names match as Oracle stores them. For
			// example, scott and HR give scott, HR, SCOTT.
			schemas            = schemas.Concat (schemas.Select (x => x.ToUpperInvariant ())).Distinct ().ToArray ();

			// Makes one bind name per schema, such as :p_schema_1,:p_schema_2,:p_schema_3, and
			// reuses it in all three IN clauses. CreateCommand numbers the values the same way.
			var inClauseParams = string.Join (',', schemas.Select ((x, n) => ":p_schema_" + (n + 1).ToString ()));

			string identityColumn    = HasIdentityMetaColumn        ? ", IDENTITY_COLUMN AS IdentityColumn" : "";
			string userGeneratedWhere = HasUserGeneratedMetaColumn ? " AND USER_GENERATED = 'YES'" : "";

			// The cursors must stay in this order because GetDatabase reads them as consecutive
			// result sets. Constraint columns with a null POSITION are excluded, so every key
			// column has a position to join on.
			return ($@"
begin
	open :p_cursor_1 for
		SELECT con.CONSTRAINT_TYPE, con.OWNER, con.CONSTRAINT_NAME, con.R_OWNER, con.R_CONSTRAINT_NAME, col.TABLE_NAME, col.COLUMN_NAME, col.POSITION
		FROM ALL_CONS_COLUMNS col, ALL_CONSTRAINTS con
		WHERE con.OWNER in ({inClauseParams})
			AND con.CONSTRAINT_TYPE IN ('P', 'U', 'R')
			AND col.OWNER = con.OWNER
			AND col.CONSTRAINT_NAME = con.CONSTRAINT_NAME 
			AND col.POSITION IS NOT NULL;

	open :p_cursor_2 for 
		SELECT OWNER, VIEW_NAME FROM ALL_VIEWS WHERE OWNER IN ({inClauseParams});

	open :p_cursor_3 for 
		SELECT
			OWNER as Owner, TABLE_NAME AS TableName, COLUMN_NAME AS ColumnName, COLUMN_ID AS ID, DATA_TYPE AS DataType, DATA_LENGTH AS Length,
			DATA_PRECISION AS Precision, DATA_SCALE AS Scale, NULLABLE AS Nullable, CHAR_USED, CHAR_LENGTH AS LengthInChars,
			DATA_DEFAULT AS DefaultValue, VIRTUAL_COLUMN AS VirtualColumn{identityColumn}
		FROM ALL_TAB_COLS WHERE OWNER IN ({inClauseParams}){userGeneratedWhere}
		ORDER BY TABLE_NAME, ID;
end;",
			batches: 3,	// OUT parameters representing the refcursors to process
			schemas);
		}

		public Database GetDatabase (DataContextDriver driver, IConnectionInfo cxInfo)
		{
			_cxInfo    = cxInfo;
			_oracleProps = new OracleProps (cxInfo);

			// The connection is also kept in _cx for CreateCommand. The using block disposes it
			// when the read ends.
			using (var dbCx = _cx = (DbConnection) driver.GetOpenConnection (cxInfo))
			{
				// Takes the leading digits of ServerVersion; for example, 19.3.0.0.0 gives 19.
				// int.Parse throws if the string doesn't start with a digit.
				_majorOracleVersion = int.Parse (new string(_cx.ServerVersion.TakeWhile(char.IsDigit).ToArray()));
				
				using (var reader = GetMainSchemaReader ())
				{
					// Get constraints
					var constraints   = GetConstraints(reader).ToArray();

					// The constraint query is lazy, so it was materialized with ToArray before the
					// forward-only reader moves on to the view cursor.
					reader.NextResult ();

					// Keys have the form schema.view, using the reduced schema name, with case
					// ignored. GetColumns looks them up in the same form.
					var viewNames     = GetViewNames(reader).ToHashSet(StringComparer.OrdinalIgnoreCase);

					reader.NextResult ();

					var columns = GetColumns(reader, constraints, viewNames).ToArray();
					var associations = GetAssociations(constraints).ToArray();
					// Routine parameters are not read, so null is passed.
					var result       = new OracleDatabase(cxInfo.DynamicSchemaOptions, _oracleProps, columns, associations, null, _majorOracleVersion);

					#region Safety Valve: widening buggy columns _________________________________

					for (var i = 0; i < 100; ++i) // Widening one column might expose bugs in others. 
					{                            //  We apply the fix a limited amount of times.
						var hasBugs = false;

						foreach (var table in result.Tables)
							foreach (var assoc in table.ChildRelations)
								for (var i2 = 0; i2 < assoc.ChildCols.Count; ++i2)
									try
									{
										var expectedType = assoc.ChildCols  [i2];
										var actualType   = assoc.ParentCols [i2];

										// Each pass compares every child column of every relation
										// with the parent column at the same position. When both
										// underlying types are numeric and differ, both become
										// decimal if either is decimal, else long if either is
										// long, and each side keeps its own nullability. For
										// example, an int? child and a long parent become long?
										// and long. A pass that changes nothing ends the loop.
										if (expectedType.ClrType != actualType.ClrType)
										{
											var expectedIsNullable = expectedType.ClrType.IsGenericType && expectedType.ClrType.GetGenericTypeDefinition () == typeof (Nullable<>);
											var actualIsNullable   = actualType.ClrType.IsGenericType && actualType.ClrType.GetGenericTypeDefinition () == typeof (Nullable<>);

											var expectedNonNullableType = expectedIsNullable ? expectedType.ClrType.GetGenericArguments ()[0] : expectedType.ClrType;
											var actualNonNullableType   = actualIsNullable   ? actualType  .ClrType.GetGenericArguments ()[0] : actualType.ClrType;

											if (expectedNonNullableType != actualNonNullableType)
											{
												// Is it "widenable"?
												var biggerType = GetBiggestNumericType (expectedNonNullableType, actualNonNullableType);

												if (biggerType != null)
												{
													expectedType.ClrType = actualType.ClrType = biggerType;
													hasBugs = true;

													if (expectedIsNullable)
														expectedType.ClrType = typeof (Nullable<>).MakeGenericType (biggerType);

													if (actualIsNullable)
														actualType.ClrType = typeof (Nullable<>).MakeGenericType (biggerType);
												}
											}
										}
									}
									catch {} // Never break
						
						if (! hasBugs)
							break;
					}

					#endregion

					return result;
				}
			}
		}

		DbDataReader GetMainSchemaReader ()
		{
			var (sql, batches, pars) = GetSchemaSQL ();
			

			// The timeout is 120 seconds. The cursor count and the schema names come from
			// GetSchemaSQL.
			return CreateCommand (sql, commandTimeout: 120, batches: batches, pars).ExecuteReader ();
		}

		private DbCommand CreateCommand (string text, int? commandTimeout = default, int batches = 1, params object[] schemaParameters)
		{
			// BindByName is then set through dynamic, so parameters match placeholders by name
			// rather than by the order they were added.
			var result = _cx.CreateCommand ();

			((dynamic) result).BindByName = true;

			result.CommandText = text;

			if (commandTimeout.HasValue)
				result.CommandTimeout = commandTimeout.Value;
			
			// Cursor parameters are added only for multi-cursor blocks; with batches at 1, none
			// are added.
			if (batches > 1)
			{
				for (var i = 0; i < batches; i++)
				{
					var parameter = result.CreateParameter ();

					// The OracleDbType property and its RefCursor value are found by reflection.
					// Each output parameter p_cursor_n receives one opened cursor.
					var prop = parameter.GetType ().GetProperty ("OracleDbType");

					Enum.TryParse (prop.PropertyType, "RefCursor", false, out object enumValue);

					prop.SetValue(parameter, enumValue);

					parameter.ParameterName = "p_cursor_" + (i + 1);
					parameter.Direction     = ParameterDirection.Output;
				
					result.Parameters.Add (parameter);
				}
			}

			// Schema values are numbered from 1 to match :p_schema_n in the SQL.
			var num = 1;
			
			foreach (var schemaParameter in schemaParameters)
			{
				var parameter = result.CreateParameter ();
				
				parameter.ParameterName = "p_schema_" + num++;
				parameter.Value = schemaParameter;
				
				result.Parameters.Add (parameter);
			}

			return result;
		}

		private Type GetBiggestNumericType(Type t1, Type t2)
		{
			// Returns null unless both types are numeric and one of them is decimal or long. For
			// example, int and short give null, so that pair stays unchanged.
			if(!TypeUtil.IsNumeric(t1) || !TypeUtil.IsNumeric(t2)) return null;
			if(t1 == typeof(decimal) || t2 == typeof(decimal)) return typeof(decimal);
			if(t1 == typeof(long) || t2 == typeof(long)) return typeof(long);
			return null;
		}

		private IEnumerable<Column> GetColumns(DbDataReader reader, Constraint[] constraints, HashSet<string> viewNames)
		{
			// Primary key columns are keyed by schema.table name and column name. TableColumn is a
			// struct, so equality compares both fields.
			var pkTableColumns = new HashSet<TableColumn>(
				from c in constraints
				where c.ConstraintType == "P"
				select new TableColumn(c.Schema + "." + c.Table, c.Column));

			int defaultId = -1;
			foreach (IDataRecord dr in reader)
			{
				// Counts every row read, starting at 0, including rows skipped later.
				defaultId++;
				object idString = dr["ID"];
				// When COLUMN_ID is null, the ordinal is the row count and the ID is that count
				// plus a fixed offset; for example, the third row gets ordinal 2. Otherwise both
				// equal COLUMN_ID.
				int id = (idString is DBNull) ? defaultId + 1073741823 : int.Parse(idString.ToString());
				int ordinal = (idString is DBNull) ? defaultId : int.Parse(idString.ToString());
				// IdentityColumn is read only when HasIdentityMetaColumn is true, because the
				// query selects it only then and && skips the lookup.
				var c = new OracleColumn
				{
					ObjectName = (string) dr ["TableName"],
					SchemaName = ReduceSchemaName ((string) dr ["Owner"]),
					ColumnID = id,
					ColumnOrdinal = ordinal,
					ColumnName = (string) dr["ColumnName"],
					IsNullable = string.Equals((string) dr["Nullable"], "Y", StringComparison.OrdinalIgnoreCase),
					IsComputed = ((string) dr["VirtualColumn"]).StartsWith ("Y", StringComparison.OrdinalIgnoreCase),
					IsAutoGen = HasIdentityMetaColumn && ((string) dr ["IdentityColumn"]).StartsWith ("Y", StringComparison.OrdinalIgnoreCase),
					DefaultValueSql = dr["DefaultValue"] as string
				};

				// Hide junk tables that start with ‘BIN$’ (recycle bin), "AQ$" and the like, as well as tables ending in PLAN_TABLE.
				if (! _oracleProps.IncludeRecycledTables)
				{
					if ((c.ObjectName.StartsWith ("BIN$", StringComparison.InvariantCultureIgnoreCase) ||
						c.ObjectName.StartsWith ("AQ$", StringComparison.InvariantCultureIgnoreCase) ||
						c.ObjectName.StartsWith ("DR$", StringComparison.InvariantCultureIgnoreCase) ||
						c.ObjectName.StartsWith ("MLOG$", StringComparison.InvariantCultureIgnoreCase) ||
						c.ObjectName.StartsWith ("RUPD$", StringComparison.InvariantCultureIgnoreCase)) ||
						 c.ObjectName.EndsWith ("PLAN_TABLE", StringComparison.InvariantCultureIgnoreCase))
						continue;
				}
				
				// When SQL can't filter on USER_GENERATED, columns whose names start with SYS_ and
				// contain $ are dropped here.
				if (! HasUserGeneratedMetaColumn && c.ColumnName.StartsWith ("SYS_", StringComparison.OrdinalIgnoreCase) && c.ColumnName.Contains ('$'))
					continue;

				if (c.IsAutoGen)
				{
					c.IsComputed = false;
					c.DefaultValueSql = null;
				}

				c.HasDefaultValue = ! string.IsNullOrEmpty (c.DefaultValueSql);
				// Matches the schema.name keys from GetViewNames, since both sides use
				// ReduceSchemaName.
				c.ObjectKind      = viewNames.Contains (c.SchemaName + "." + c.ObjectName) ? DbObjectKind.View : DbObjectKind.Table;

				if (pkTableColumns.Contains(new TableColumn(c.SchemaName + "." + c.ObjectName, c.ColumnName)))
					c.IsKey = true;

				var typeName   = ((string) dr["DataType"]).Trim();
				var hasPrecision = false;
				// hasPrecision and hasScale record whether the database supplied a value. The int
				// fields alone can't tell that, and GetDbTypeInfo needs nulls to choose decimal.
				if (dr["Precision"] != DBNull.Value)
				{
					int.TryParse (dr["Precision"].ToString (), out c.Precision);
					hasPrecision = true;
				}

				var hasScale = false;
				if (dr["Scale"] != DBNull.Value)
				{
					int.TryParse(dr["Scale"].ToString(), out c.Scale);
					hasScale = true;
				}
				else if (dr["LengthInChars"] != DBNull.Value)
					int.TryParse (dr["LengthInChars"].ToString(), out c.Length);

				c.SqlType  = GetDbTypeInfo (
					typeName, 
					hasPrecision ? c.Precision : default (int? ),
					hasScale     ? c.Scale     : default (int? ));

				if (c.SqlType == null)	continue;	// Data type is not supported. Ignore it.

				c.ClrType  = c.SqlType.Type;

				// Nullable value types are wrapped in Nullable<>, except a type named
				// OracleIntervalYM.
				if (c.IsNullable && c.ClrType.IsValueType && c.ClrType.Name != "OracleIntervalYM")
					c.ClrType = typeof (Nullable<>).MakeGenericType (c.ClrType);

				yield return c;
			}
		}

		private DbTypeInfo GetDbTypeInfo (string dbTypeName, int? precision, int? scale)
		{
			// NUMBER is mapped by the number of digits left of the decimal point; every other type
			// goes to TypeMap.
			if (dbTypeName.ToUpperInvariant() == "NUMBER")
			{
				Type type;
				if (precision == null || scale == null || scale > 0)
				{
					// Unknown precision or scale, or has decimals
					type = typeof (decimal);
				}
				else // Has defined precision and no decimals
				{
					var nonDecimals = precision - scale;	// Values like NUMBER(3,2) make no sense but are still possible
					// For example, NUMBER with no precision, or NUMBER(10,2), gives decimal.
					// NUMBER(1,0) gives bool unless PreserveNumeric1 is set, NUMBER(9,0) gives
					// int, NUMBER(18,0) gives long and NUMBER(19,0) gives decimal.
					if (nonDecimals <= 1 && ! _oracleProps.PreserveNumeric1)
						type = typeof (bool);
					else if (nonDecimals < 10)
						type = typeof (int);
					else if (nonDecimals < 19)
						type = typeof (long);
					else
						type = typeof (decimal);
				}

				// The flags are precision > 0 and scale > 0; a null value compares as false.
				return new DbTypeInfo (dbTypeName, type, precision > 0, scale > 0);
			}
			
			// All other types just use standard mapping
			return TypeMap.GetDbTypeInfo (dbTypeName, _cxInfo);
		}

		private IEnumerable<ColumnAssociation> GetAssociations(Constraint[] constraints)
		{
			// Each R constraint column is joined to the P or U constraint it references, by
			// schema, name and position. A composite key therefore yields one association per
			// column.
			return
				from foreign in constraints.Where (foreign => foreign.ConstraintType == "R")
				join parent in constraints.Where (c => c.ConstraintType != "R") on
					new { Schema = foreign.OpposingSchema, Name = foreign.OpposingName, foreign.Position } equals 
					new { Schema = parent.Schema,          Name = parent.Name,          parent.Position }
				select new ColumnAssociation
				{
					RelationshipName = foreign.Name,
					
					ChildSchema      = foreign.Schema,
					ChildTable       = foreign.Table,
					ChildColumn      = foreign.Column,
					
					ParentSchema     = parent.Schema,
					ParentTable      = parent.Table,
					ParentColumn     = parent.Column
				};
		}

		private IEnumerable<Constraint> GetConstraints (DbDataReader reader)
		{
			return
				from record in reader.Cast<IDataRecord> ()
				select new Constraint
				{
					/// <summary>
					/// Ordinals follow the first cursor's SELECT list. R_OWNER and
					/// R_CONSTRAINT_NAME are null except on foreign keys. POSITION is parsed
					/// through ToString, so any numeric value type works.
					/// </summary>
					ConstraintType = record.GetString (0),
					Schema         = ReduceSchemaName (record.GetString (1)),
					Name           = record.GetString (2),
					OpposingSchema = ReduceSchemaName (record.IsDBNull (3) ? null : record.GetString (3)),
					OpposingName   = record.IsDBNull (4) ? null : record.GetString (4),
					Table          = record.GetString (5),
					Column         = record.GetString (6),
					Position       = int.Parse (record [7].ToString ()),
				};
		}
		
		string ReduceSchemaName (string name)
		{
			// When a database is given, names stay as read. Otherwise the connecting user's own
			// schema, in its given or upper case, becomes empty; for example, user scott reduces
			// SCOTT to an empty name.
			if (_cxInfo.DatabaseInfo.Database.Trim ().Length > 0)
			{
				// If a database was specified, return the schema name as is
				return name;
			}
			
			if (name == _cxInfo.DatabaseInfo.UserName.Trim () || name == _cxInfo.DatabaseInfo.UserName.Trim ().ToUpperInvariant ())
			{
				// Reduce it to the empty schema.
				return "";
			}
			
			return name;
		}

		/// <summary>
		/// Holds one row of the constraint cursor. For R rows, the Opposing fields name the
		/// referenced constraint.
		/// </summary>
		private class Constraint
		{
			public string ConstraintType, Schema, Name, OpposingSchema, OpposingName, Table, Column;
			public int Position;
		}

		IEnumerable<string> GetViewNames(DbDataReader reader)
		{
			return
				from record in reader.Cast<IDataRecord>()
				select ReduceSchemaName(record.GetString(0)) + "." + record.GetString(1);
		}
		
		private struct TableColumn
		{
			public readonly string Table, Column;

			public TableColumn (string table, string column)
			{
				Table  = table;
				Column = column;
			}
		}
	}
}
