using LINQPad.Extensibility.DataContext;
using LINQPad.Extensibility.DataContext.DbSchema;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Common;

namespace LINQPad.Drivers.Sqlite;
class SqliteSchemaReader : IDbSchemaReader
{
	IConnectionInfo _cxInfo;
	SqliteProps _sqliteProps;
	DbConnection _cx; // available only in GetColumns() and GetAssociations() calls
	public DbTypeMap TypeMap { get; private set; }
	public SqliteSchemaReader(DbTypeMap typeMap) { TypeMap = typeMap; }

	public Database GetDatabase(DataContextDriver driver, IConnectionInfo cxInfo)
	{
		_cxInfo = cxInfo;
		_sqliteProps = new SqliteProps(cxInfo);

		// Both iterators read _cx lazily. ToList runs them fully before the using block disposes
		// the connection.
		using var cx = _cx = (DbConnection) driver.GetOpenConnection(cxInfo);

		var columns = GetColumns().ToList();

		var associations = GetAssociations().ToList();

		return new Database(cxInfo.DynamicSchemaOptions, columns, associations, null);
	}

	/// <summary>
	/// Wraps the name in double quotes and doubles any embedded quote, e.g. my"t becomes "my""t".
	/// </summary>
	static string QuoteIdentifier(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

	IEnumerable<Column> GetColumns()
	{
		using var cmd = _cx.CreateCommand();
		cmd.CommandText = "select * from main.sqlite_master where type like 'table' or type like 'view'";

		using var dr = cmd.ExecuteReader();

		while (dr.Read())
		{
			using var tableCmd = _cx.CreateCommand();
			// Ordinal 2 of sqlite_master is tbl_name, which for a table or view is its own name.
			var tableName = dr.GetString(2);

			tableCmd.CommandText = "select exists (select * from main." + QuoteIdentifier(tableName) + ")";
			// exists returns 1 when any row is present, so 0 means empty. If the query throws, the
			// table counts as non-empty.
			var isTableEmpty = Util.Try(() => tableCmd.ExecuteScalar() is long count && count == 0, false); // for virtual tables VT reference to module CSV which is missing

			tableCmd.CommandText = "select * from main." + QuoteIdentifier(tableName);
			// SchemaOnly gives column metadata without reading rows. GetSchemaTable then yields
			// one DataRow per column.
			using var sr = tableCmd.ExecuteReader(CommandBehavior.SchemaOnly);
			var schema = sr.GetSchemaTable();

			foreach (DataRow row in schema.Rows)
				yield return GetColumn(tableName, row, isTableEmpty);
		}
	}

	IEnumerable<ColumnAssociation> GetAssociations()
	{
		using var cmd = _cx.CreateCommand();
		cmd.CommandText = "select * from main.sqlite_master where type like 'table'";

		using var dr = cmd.ExecuteReader();

		while (dr.Read())
		{
			using var fkCmd = _cx.CreateCommand();
			var tableName = dr.GetString(2);
			fkCmd.CommandText = "PRAGMA main.foreign_key_list(" + QuoteIdentifier(dr.GetString(2)) + ")";
			using var fkResult = fkCmd.ExecuteReader();

			while (fkResult.Read())
			{
				var parentTableName = fkResult["table"] as string;
				var fromColumnName = fkResult["from"] as string;
				var toColumnName = fkResult["to"] as string;

				// Rows missing any of the three names are skipped. For example, Orders.CustomerId
				// referencing Customers.Id is named FK_Customers_Id_Orders_CustomerId.
				if (parentTableName != null && fromColumnName != null && toColumnName != null)
					yield return new ColumnAssociation
					{
						RelationshipName = "FK_" + parentTableName + "_" + toColumnName + "_" + tableName + "_" + fromColumnName,
						ParentTable = parentTableName,
						ParentColumn = toColumnName,
						ChildTable = tableName,
						ChildColumn = fromColumnName,
					};
			}
		}
	}

	Column GetColumn(string tableName, DataRow dr, bool isTableEmpty)
	{
		// ColumnID and ColumnOrdinal both take the schema row's ColumnOrdinal. A non-false
		// AllowDBNull (DBNull included) counts as nullable. IsAutoIncrement and IsKey are true
		// only when stored as boolean true.
		var c = new Column
		{
			ObjectName = tableName,
			ObjectKind = DbObjectKind.Table,
			ColumnID = int.Parse(dr["ColumnOrdinal"].ToString()),
			ColumnOrdinal = int.Parse(dr["ColumnOrdinal"].ToString()),
			ColumnName = (string) dr["ColumnName"],

			IsNullable = dr["AllowDBNull"] is not false,
			IsAutoGen = dr["IsAutoIncrement"] is bool autoGen && (bool) autoGen,
			IsKey = dr["IsKey"] is bool bool1 && (bool) bool1,
		};

		// get type
		var typeStr = ((string) dr["DataTypeName"]).Trim();
		var mapping = TypeMap.GetDbTypeInfo(typeStr, _cxInfo);
		// The type map's mapping wins. The provider-reported DataType is used only when the
		// declared name has no mapping.
		var clrType = mapping?.Type ?? (Type) dr["DataType"];

		// Requires MapDateTimes, a declared type of datetime or date in any case, and a CLR type
		// of string, long or double.
		bool IsDate(string s) => _sqliteProps.MapDateTimes && (clrType == typeof(string) || clrType == typeof(long) || clrType == typeof(double)) && (typeStr.ToLowerInvariant() is "datetime" or "date");

		// Because && binds tighter than ||, a declared boolean becomes bool for long columns, or
		// for string columns only when the table is empty.
		if (IsDate(typeStr))
			clrType = typeof(DateTime);
		else if (_sqliteProps.MapBooleans && (clrType == typeof(string) && isTableEmpty || clrType == typeof(long)) && typeStr.ToLowerInvariant() == "boolean")
			clrType = typeof(bool);

		// Value types become nullable, e.g. long becomes long?. Generic types are skipped, so an
		// already nullable type is not wrapped twice.
		if (c.IsNullable && clrType.IsValueType && !clrType.IsGenericType)
			clrType = typeof(Nullable<>).MakeGenericType(clrType);

		// SqlType keeps the trimmed declared name paired with the final CLR type. IsTimeStamp is
		// true only for a declared type of timestamp.
		c.SqlType = new DbTypeInfo(typeStr, clrType, false, false);
		c.ClrType = clrType;
		c.IsTimeStamp = typeStr.ToLowerInvariant() == "timestamp";

		return c;
	}
}
