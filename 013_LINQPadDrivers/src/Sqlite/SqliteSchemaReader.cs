using LINQPad.Extensibility.DataContext;
using LINQPad.Extensibility.DataContext.DbSchema;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;

#nullable disable
namespace LINQPad.Drivers.Sqlite
{
	class SqliteSchemaReader : IDbSchemaReader
	{
		IConnectionInfo _cxInfo;
		SqliteProps _sqliteProps;
		DbConnection _cx;

		/// <summary>
		/// Created on the first view lookup. A null value after resolution means native metadata is
		/// unavailable, and views then go through the schema table; _columnMetaResolved stops a
		/// retry for every view.
		/// </summary>
		SqliteColumnMetadata _columnMeta;
		bool _columnMetaResolved;

		const int TypeProbeRowLimit = 5000;   // affinity-declared columns
		const int NoAffinityProbeRowLimit = 50000;  // columns whose declared type confers no affinity
		const int DeepProbeValueLimit = 100;

		public DbTypeMap TypeMap { get; private set; }

		// Interrupt budgets for probing user-authored data.
		static readonly TimeSpan ViewSchemaTimeout = TimeSpan.FromSeconds(5);
		static readonly TimeSpan DeepProbeTimeout = TimeSpan.FromSeconds(2);  // per deep probe
		static readonly TimeSpan DeepProbeTotalBudget = TimeSpan.FromSeconds(10);  // cumulative across deep probes
		/// <summary>
		/// Runs only while a deep probe executes, so Elapsed is the total deep-probe time for this
		/// reader instance and is compared against DeepProbeTotalBudget.
		/// </summary>
		readonly System.Diagnostics.Stopwatch _deepProbeSpent = new();

		/// <summary>
		/// Samples the first rowLimit rows, drops nulls and returns the most frequent storage class
		/// name reported by typeof. It returns null when every sampled value is null. Double quotes
		/// in the column name are doubled, so a"b becomes "a""b"; the table name arrives already
		/// bracket-escaped.
		/// </summary>
		static string StorageClassProbeSql(string escapedTable, string columnName, int rowLimit) =>
			$"select tc from (select typeof (\"{columnName.Replace("\"", "\"\"")}\") tc from main.[{escapedTable}] limit {rowLimit}) where tc != 'null' group by tc order by count() desc limit 1";

		/// <summary>
		/// Same vote over the last rowLimit rows by descending rowid, for columns whose leading
		/// rows are all null.
		/// </summary>
		static string StorageClassTailProbeSql(string escapedTable, string columnName, int rowLimit) =>
			$"select tc from (select typeof (\"{columnName.Replace("\"", "\"\"")}\") tc from main.[{escapedTable}] order by rowid desc limit {rowLimit}) where tc != 'null' group by tc order by count() desc limit 1";

		/// <summary>
		/// Filters out nulls before applying the limit, so it finds up to rowLimit non-null values
		/// wherever they sit. For a sparse column that can mean scanning the whole table.
		/// </summary>
		static string StorageClassNonNullProbeSql(string escapedTable, string columnName, int rowLimit) =>
			$"select tc from (select typeof (\"{columnName.Replace("\"", "\"\"")}\") tc from main.[{escapedTable}] where \"{columnName.Replace("\"", "\"\"")}\" is not null limit {rowLimit}) group by tc order by count() desc limit 1";

		public SqliteSchemaReader(DbTypeMap typeMap)
		{
			TypeMap = typeMap;
		}

		public Database GetDatabase(DataContextDriver driver, IConnectionInfo cxInfo)
		{
			_cxInfo = cxInfo;
			_sqliteProps = new SqliteProps(cxInfo);
			// The using disposes the connection when GetDatabase returns, so the ToList calls
			// below must drain both iterators first; enumerating them later would use a closed
			// connection.
			using var _ = _cx = (DbConnection)driver.GetOpenConnection(cxInfo);

			var columns = GetColumns().ToList();
			var assocs = GetAssociations().ToList();

			return new Database(cxInfo.DynamicSchemaOptions, columns, assocs);
		}

		IEnumerable<Column> GetColumns()
		{
			var cmd = _cx.CreateCommand();
			cmd.CommandText = "select type, name, tbl_name, sql, rootpage from main.sqlite_master where type = 'table' or type = 'view'";

			using var reader = cmd.ExecuteReader();
			while (reader.Read())
			{
				var isView = String.Equals(reader.GetString(0), "view", StringComparison.OrdinalIgnoreCase);
				var tableName = reader.GetString(2);
				var ddl = reader.IsDBNull(3) ? "" : reader.GetString(3);
				// Closing brackets are doubled for use inside [...] quoting, so a]b is written as
				// [a]]b].
				var escapedName = tableName.Replace("]", "]]");

				if (isView)
				{
					// Resolving a view's columns may execute the view. Bound that with the interrupter so that
					// a broken or slow view is omitted from the schema rather than stalling the whole read.
					var interrupter = GetInterrupter();
					var viewCols = UtilCore.Try(() =>
					{
						using var _ = interrupter?.BeginTimeout(ViewSchemaTimeout);
						// IsObjectEmpty also runs inside the timeout. ToArray forces the whole
						// column sequence, including any type probes, to finish before the timeout
						// scope closes.
						return GetViewColumns(tableName, escapedName, IsObjectEmpty(escapedName)).ToArray();
					}, null, 1);

					// The timeout is checked before the null result, so an interrupted view is
					// reported as over budget rather than as invalid.
					if (interrupter?.TimedOut ?? false)
						LogCore.Write($"SQLite view '{tableName}' omitted from schema: resolution exceeded the {ViewSchemaTimeout.TotalSeconds:0}s budget (an aggregating view over a large table?).");
					else if (viewCols == null)
						LogCore.Write($"SQLite view '{tableName}' omitted from schema: column resolution failed (invalid view definition?).");
					else
						foreach (var col in viewCols)
							yield return col;
				}
				else
				{
					var isEmpty = IsObjectEmpty(escapedName);

					var tableOptions = TableOptionsTail(ddl);
					var strict = Regex.IsMatch(tableOptions, @"\bSTRICT\b", RegexOptions.IgnoreCase);
					var withoutRowid = Regex.IsMatch(tableOptions, @"WITHOUT\s+ROWID", RegexOptions.IgnoreCase);
					// A rootpage of null or 0 marks a virtual table, which has no b-tree of its
					// own and so no rowid order to probe by.
					var isVirtual = reader.IsDBNull(4) || reader.GetInt64(4) == 0;

					var info = ReadTableInfo(escapedName);
					var autoGenOrdinal = -1;
					var pkCols = info.Where(x => x.Pk != 0).ToList();
					if (!withoutRowid && pkCols.Count == 1 && String.Equals(pkCols[0].DeclType?.Trim(), "INTEGER", StringComparison.OrdinalIgnoreCase))
						autoGenOrdinal = pkCols[0].Cid;

					var tableCmd = _cx.CreateCommand();
					tableCmd.CommandText = "select * from main.[" + escapedName + "]";

					// A schema-only read gives column names and declared types without fetching
					// rows; its ordinals are matched to table_info cid values below.
					using var tableReader = tableCmd.ExecuteReader(CommandBehavior.SchemaOnly);
					// The tail probe orders by rowid, so it's only safe on ordinary rowid tables where no column shadows 'rowid'.
					var tailProbeSafe = !(isVirtual || withoutRowid || Enumerable.Any(Enumerable.Range(0, tableReader.FieldCount), i => String.Equals(tableReader.GetName(i), "rowid", StringComparison.OrdinalIgnoreCase)));
					for (var i = 0; i < tableReader.FieldCount; i++)
					{
						// When no cid matches, FirstOrDefault returns a default ColumnInfo, which
						// makes the column nullable, non-key and without a declared type.
						var ci = info.FirstOrDefault(x => x.Cid == i);
						yield return MakeColumn(tableName, escapedName, i, tableReader, ci, i == autoGenOrdinal, strict, isEmpty, tailProbeSafe);
					}
				}
			}
		}

		/// <summary>
		/// Creates the interrupter at most once per reader and caches a null result too. With null,
		/// views resolve without a time limit and deep probes are skipped.
		/// </summary>
		SqliteInterrupter GetInterrupter()
		{
			if (!_interrupterResolved)
			{
				_interrupter = SqliteInterrupter.TryCreate(_cx);
				_interrupterResolved = true;
			}

			return _interrupter;
		}

		SqliteInterrupter _interrupter;
		bool _interrupterResolved;

		bool IsObjectEmpty(string escapedName)
		{
			var existsCmd = _cx.CreateCommand();
			existsCmd.CommandText = "select exists (select * from main.[" + escapedName + "])";

			// True only when the exists query returns a long equal to 0; a table with rows gives 1
			// and therefore false.
			return Util.Try(() => existsCmd.ExecuteScalar() is long hasRows && hasRows == 0);
		}

		IEnumerable<Column> GetViewColumns(string viewName, string escapedName, bool isEmpty)
		{
			if (!_columnMetaResolved)
			{
				_columnMeta = SqliteColumnMetadata.TryCreate(_cx);
				_columnMetaResolved = true;
			}

			return _columnMeta != null
				? GetViewColumnsNative(viewName, escapedName, isEmpty)
				: GetViewColumnsViaSchemaTable(viewName, escapedName, isEmpty);
		}

		IEnumerable<Column> GetViewColumnsNative(string viewName, string escapedName, bool isEmpty)
		{
			var cols = _columnMeta.Read("select * from main.[" + escapedName + "]");

			for (var i = 0; i < cols.Count; i++)
			{
				var meta = cols[i];
				// Nullability is reported only for resolved columns; an unresolved column is
				// treated as nullable whatever its NotNull flag.
				var c = new Column
				{
					ObjectName = viewName,
					ObjectKind = DbObjectKind.View,
					ColumnID = i,
					ColumnOrdinal = i,
					ColumnName = meta.Name,
					IsNullable = !meta.Resolved || !meta.NotNull,
					IsAutoGen = false,
					IsKey = meta.IsKey,
				};

				var typeName = (meta.DeclaredType ?? "").Trim();

				// View columns never use the tail probe, since a view's rows have no rowid to
				// order by, and they always use the smaller row limit.
				yield return FinishColumn(c, typeName, () => ProbeColumnType(escapedName, c.ColumnName, typeName, TypeProbeRowLimit, tailProbeSafe: false), isEmpty);
			}
		}

		Column MakeColumn(string tableName, string escapedName, int ordinal, DbDataReader tableReader, ColumnInfo ci, bool isAutoGen, bool strict, bool isTableEmpty, bool tailProbeSafe)
		{
			var c = new Column
			{
				ObjectName = tableName,
				ObjectKind = DbObjectKind.Table,
				ColumnID = ordinal,
				ColumnOrdinal = ordinal,
				ColumnName = tableReader.GetName(ordinal),
				// An INTEGER PRIMARY KEY is the rowid, which never holds NULL even without NOT NULL.
				IsNullable = !ci.NotNull && !isAutoGen,
				IsAutoGen = isAutoGen,
				IsKey = ci.Pk != 0,
			};

			var typeName = (tableReader.GetDataTypeName(ordinal) ?? "").Trim();
			// Columns whose declared type confers no affinity are sampled ten times as deeply,
			// 50000 rows instead of 5000. In a STRICT table, a type that StrictTypeToClr does not
			// list, such as ANY, yields null and still falls through to probing.
			var probeLimit = HasNoAffinity(ci.DeclType) ? NoAffinityProbeRowLimit : TypeProbeRowLimit;

			// STRICT tables enforce their declared types, so those need no probe.
			return FinishColumn(c, typeName, () => (strict ? StrictTypeToClr(typeName) : null)
				?? ProbeColumnType(escapedName, c.ColumnName, typeName, probeLimit, tailProbeSafe), isTableEmpty);
		}

		Column FinishColumn(Column c, string typeName, Func<Type> deriveDataType, bool isTableEmpty)
		{
			// deriveDataType is called only when the type map has no entry for the declared name,
			// so no sampling queries run for recognised types.
			var rawType = TypeMap.GetDbTypeInfo(typeName, _cxInfo)?.Type
				?? deriveDataType();
			var targetType = rawType;

			// Date mapping needs both the option and a declared name of exactly date or datetime
			// in any case. A text-valued "DATETIME" column becomes DateTime, while "TIMESTAMP"
			// keeps its probed type.
			var convertDateTimes = _sqliteProps.MapDateTimes && (targetType == typeof(string) || targetType == typeof(long) || targetType == typeof(double))
				&& typeName.ToLowerInvariant() is "datetime" or "date";

			// An empty table's BOOLEAN column has no values to sample, so AffinityToClr returns
			// string for it, and that string is still mapped to bool below. A populated table
			// whose BOOLEAN column holds text stays string.
			if (convertDateTimes)
				targetType = typeof(DateTime);
			else if (_sqliteProps.MapBooleans && ((targetType == typeof(string) && isTableEmpty) || targetType == typeof(long)) && typeName.ToLowerInvariant() == "boolean")
				targetType = typeof(bool);

			// Nullable columns wrap value types once: long becomes long?, an existing Nullable<T>
			// is left as it is, and reference types such as string or byte[] are unchanged.
			if (c.IsNullable && targetType.IsValueType && (!targetType.IsGenericType || targetType.GetGenericTypeDefinition() != typeof(Nullable<>)))
				targetType = typeof(Nullable<>).MakeGenericType(targetType);

			c.SqlType = new DbTypeInfo(typeName, targetType, false, false);
			c.ClrType = targetType;
			c.IsTimeStamp = typeName.ToLowerInvariant() == "timestamp";

			return c;
		}

		// The tail of a CREATE TABLE statement after its column list (STRICT, WITHOUT ROWID, …).
		static string TableOptionsTail(string ddl)
		{
			// Options follow the last closing parenthesis. For "CREATE TABLE t(a INT) STRICT,
			// WITHOUT ROWID" the tail is " STRICT, WITHOUT ROWID"; with no parenthesis, the whole
			// text is returned.
			var i = ddl.LastIndexOf(')');
			return i < 0 ? ddl : ddl.Substring(i + 1);
		}

		// Map a STRICT table's declared column type to a CLR type.
		static Type StrictTypeToClr(string declaredType) => declaredType.Trim().ToUpperInvariant() switch
		{
			"INT" or "INTEGER" => typeof(long),
			"REAL" => typeof(double),
			"TEXT" => typeof(string),
			"BLOB" => typeof(byte[]),
			_ => null
		};

		List<ColumnInfo> ReadTableInfo(string escapedName)
		{
			var result = new List<ColumnInfo>();
			var cmd = _cx.CreateCommand();
			// Each row gives cid, declared type, the notnull flag and pk. pk is the column's
			// 1-based position in the primary key, or 0 when the column is not part of it.
			cmd.CommandText = "PRAGMA main.table_info ([" + escapedName + "])";

			using (var reader = cmd.ExecuteReader())
			{
				while (reader.Read())
					result.Add(new ColumnInfo
					{
						Cid = Convert.ToInt32(reader["cid"]),
						DeclType = reader["type"] as string,
						NotNull = Convert.ToInt64(reader["notnull"]) != 0,
						Pk = Convert.ToInt32(reader["pk"])
					});
			}

			return result;
		}

		readonly struct ColumnInfo
		{
			public int Cid { get; init; }
			public string DeclType { get; init; }
			public bool NotNull { get; init; }
			public int Pk { get; init; }
		}

		// Ladder: rows at the data's head, then (where safe) its tail by rowid, then a bounded deep probe for
		// non-null values under the interrupter. If no storage class is found, the declared type's affinity decides.
		Type ProbeColumnType(string escapedTable, string columnName, string declaredTypeName, int rowLimit, bool tailProbeSafe)
		{
			var mapDecimals = _sqliteProps.MapDecimals;

			string TryProbe(string sql)
			{
				var cmd = _cx.CreateCommand();
				cmd.CommandText = sql;
				return Util.Try(() => cmd.ExecuteScalar() as string);
			}

			// A head sample of 5000 rows holding 3000 integer, 1500 real and 500 null values votes
			// integer. A null result goes on to the tail probe, but only where the caller judged
			// rowid order safe.
			var storageType = TryProbe(StorageClassProbeSql(escapedTable, columnName, rowLimit));
			if (storageType == null && tailProbeSafe)
				storageType = TryProbe(StorageClassTailProbeSql(escapedTable, columnName, rowLimit));

			// Deep probes run under a per-probe timeout and a cumulative budget; without an interrupter,
			// while it's already armed, or once the budget is spent, they're skipped.
			string TryDeepProbe(string sql)
			{
				var interrupter = GetInterrupter();
				// The budget is checked only before a probe starts, so a probe begun at 9.5 s of
				// spent time may still run its full 2 s, for about 11.5 s in total.
				if (interrupter == null || interrupter.IsArmed || _deepProbeSpent.Elapsed >= DeepProbeTotalBudget)
					return null;

				// Start and Stop bracket the probe in try/finally, so the stopwatch stops even
				// when the probe throws.
				_deepProbeSpent.Start();
				try
				{
					var timeoutResult = Util.Try(() =>
					{
						using var _ = interrupter.BeginTimeout(DeepProbeTimeout);
						return TryProbe(sql);
					}, ex => { Log.Write(ex, "SQLite deep type probe failed to arm/disarm the interrupter"); return null; });

					// TimedOut is read after the timeout scope has closed. The returned value is
					// used as it is, and a null one hands the choice to the declared type's
					// affinity.
					if (interrupter.TimedOut)
						LogCore.Write($"SQLite column '{escapedTable}.{columnName}': type probe exceeded the {DeepProbeTimeout.TotalSeconds:0}s budget (a sparsely-populated column in a large table?); falling back to the declared type's affinity.");

					return timeoutResult;
				}
				finally { _deepProbeSpent.Stop(); }
			}

			if (storageType == null)
				storageType = TryDeepProbe(StorageClassNonNullProbeSql(escapedTable, columnName, DeepProbeValueLimit));

			var result = storageType != null
				? SqliteStorageTypeToClr(storageType)
				: AffinityToClr(declaredTypeName, mapDecimals);

			// A DECIMAL(18,4) column whose sample held only integers would come out as long; with
			// MapDecimals on it becomes double instead, while other long columns are untouched.
			return result == typeof(long) && mapDecimals && IsDecimalTypeName(declaredTypeName) ? typeof(double) : result;  // DECIMAL(p,s) holds arbitrary magnitudes
		}

		static bool HasNoAffinity(string declaredType)
		{
			// Null or blank declarations have no affinity. Names containing INT, CHAR, CLOB or
			// TEXT have affinity, and BLOB names count as none: "VARCHAR(20)" gives false, "BLOB"
			// gives true, and other names such as REAL give false.
			if (String.IsNullOrWhiteSpace(declaredType)) return true;
			if (Contains("INT", ref declaredType)) return false;                    // INT/INTEGER
			if (Contains("CHAR", ref declaredType) || Contains("CLOB", ref declaredType) || Contains("TEXT", ref declaredType)) return false; // TEXT
			return Contains("BLOB", ref declaredType);                              // BLOB — storage class is applied as-is on write
		}

		/// <summary>
		/// Case-insensitive substring test; the ref parameter is only read.
		/// </summary>
		static bool Contains(string token, ref string declaredType)
			=> declaredType.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;

		/// <summary>
		/// typeof yields lowercase storage class names; the remaining name, blob, maps to byte[].
		/// </summary>
		static Type SqliteStorageTypeToClr(string storageType) => storageType switch
		{
			"integer" => typeof(long),
			"real" => typeof(double),
			"text" => typeof(string),
			_ => typeof(byte[])
		};

		// Fallback: derive .NET type from SQLite type affinity (per https://www.sqlite.org/datatype3.html).
		static Type AffinityToClr(string declaredTypeName, bool mapDecimals)
		{
			if (declaredTypeName is null) return typeof(byte[]); // unspecified - no type affinity
			// The checks run in precedence order and the first match wins. Because INT is tested
			// before the later rules, "BIGINT", "FLOATING POINT" and "CHARINT" all give long.
			if (Contains("INT", ref declaredTypeName)) return typeof(long);                               // INT | INTEGER
			if (Contains("CHAR", ref declaredTypeName) || Contains("CLOB", ref declaredTypeName) || Contains("TEXT", ref declaredTypeName)) return typeof(string); // TEXT
			if (Contains("BLOB", ref declaredTypeName)) return typeof(byte[]);                           // BLOB
			if (Contains("REAL", ref declaredTypeName) || Contains("FLOA", ref declaredTypeName) || Contains("DOUB", ref declaredTypeName)) return typeof(double); // REAL
			if (mapDecimals && IsDecimalTypeName(declaredTypeName)) return typeof(double);               // NUMERIC affinity: DECIMAL(p,s)
			// Names that match no rule, such as NUMERIC without MapDecimals, BOOLEAN or DATE, fall
			// back to string.
			return typeof(string);
		}

		static bool IsDecimalTypeName(string declaredTypeName)
		{
			// Takes the first identifier token after skipping leading spaces or punctuation. "
			// decimal(10,2)" yields DECIMAL and matches, "NUMERIC" matches, but "UNSIGNED DECIMAL"
			// yields UNSIGNED and does not.
			var tokenStart = 0;
			while (tokenStart < declaredTypeName.Length && !IsIdentifierChar(declaredTypeName[tokenStart])) tokenStart++;
			var tokenEnd = tokenStart;
			while (tokenEnd < declaredTypeName.Length && IsIdentifierChar(declaredTypeName[tokenEnd])) tokenEnd++;
			return declaredTypeName.Substring(tokenStart, tokenEnd - tokenStart).ToUpperInvariant() is "DECIMAL" or "DEC" or "NUMERIC" or "NUMBER" or "NUM";
		}

		internal static bool IsIdentifierChar(char c) => Char.IsLetterOrDigit(c) || c == '_'; // e.g. BIGINT, VARBINARY — but not (p, s)

		IEnumerable<Column> GetViewColumnsViaSchemaTable(string viewName, string escapedName, bool isEmpty)
		{
			var cmd = _cx.CreateCommand();
			cmd.CommandText = "select * from main.[" + escapedName + "]";

			using var reader = cmd.ExecuteReader(CommandBehavior.SchemaOnly);
			// The provider's schema table supplies the ordinal, name, nullability, key flag and
			// CLR type for each view column when native metadata is unavailable.
			var schemaTable = reader.GetSchemaTable();

			foreach (var row in schemaTable.Rows.Cast<DataRow>())
			{
				var c = new Column
				{
					ObjectName = viewName,
					ObjectKind = DbObjectKind.View,
					ColumnID = int.Parse(row["ColumnOrdinal"].ToString()),
					ColumnOrdinal = int.Parse(row["ColumnOrdinal"].ToString()),
					ColumnName = (string)row["ColumnName"],
					IsNullable = row["AllowDBNull"] is not false,
					IsAutoGen = row["IsAutoIncrement"] is bool ai && ai,
					IsKey = row["IsKey"] is bool ik && ik,
				};

				var typeName = ((string)row["DataTypeName"]).Trim();

				// The provider's DataType serves as the fallback CLR type when the map has no
				// entry, so no values are sampled for views on this path.
				yield return FinishColumn(c, typeName, () => (Type)row["DataType"], isEmpty);
			}
		}

		IEnumerable<ColumnAssociation> GetAssociations()
		{
			var cmd = _cx.CreateCommand();
			// LIKE without wildcards matches 'table' case-insensitively, so views are excluded.
			// Column 2 of sqlite_master is tbl_name.
			cmd.CommandText = "select * from main.sqlite_master where type like 'table'";

			using var reader = cmd.ExecuteReader();
			while (reader.Read())
			{
				var tableCmd = _cx.CreateCommand();
				var childTable = reader.GetString(2);
				tableCmd.CommandText = "PRAGMA main.foreign_key_list([" + reader.GetString(2).Replace("]", "]]") + "])";

				using var tableReader = tableCmd.ExecuteReader();

				while (tableReader.Read())
				{
					var parentTable = tableReader["table"] as string;
					var childColumn = tableReader["from"] as string; // actual column
					var parentColumn = tableReader["to"] as string;

					// Rows with a null target column, as when a foreign key names only the parent
					// table, are skipped. orders.customer_id referencing customers.id gives
					// FK_customers_id_orders_customer_id.
					if (parentTable != null && childColumn != null && parentColumn != null)
						yield return new ColumnAssociation
						{
							RelationshipName = $"FK_{parentTable}_{parentColumn}_{childTable}_{childColumn}",
							ParentTable = parentTable,
							ParentColumn = parentColumn,
							ChildTable = childTable,
							ChildColumn = childColumn
						};
				}
			}
		}
	}
}
