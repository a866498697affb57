/*
 * Reads a MySQL or MariaDB database's schema from information_schema: the columns of the
 * connection's database (tables and views), their keys, auto-increment, generated and default
 * flags, and its foreign keys. Types are looked up by DATA_TYPE in the type map; unsigned integers
 * take the unsigned CLR type and tinyint(1) maps to bool, as the EF Core MySQL providers scaffold
 * them. Objects of the connection's own database have an empty schema name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using LINQPad.Extensibility.DataContext;
using LINQPad.Extensibility.DataContext.DbSchema;

#nullable disable
namespace LINQPad.Drivers.MySql
{
	class MySqlSchemaReader : IDbSchemaReader
	{
		IConnectionInfo _cxInfo;
		DbConnection _cx;

		public DbTypeMap TypeMap { get; private set; }

		public MySqlSchemaReader (DbTypeMap typeMap)
		{
			TypeMap = typeMap;
		}

		public Database GetDatabase (DataContextDriver driver, IConnectionInfo cxInfo)
		{
			_cxInfo = cxInfo;
			using (_cx = (DbConnection)driver.GetOpenConnection (cxInfo))
			{
				var columns = ReadColumns ().ToList ();
				var associations = ReadAssociations ().ToList ();
				return new Database (cxInfo.DynamicSchemaOptions, columns, associations);
			}
		}

		DbCommand CreateCommand (string sql)
		{
			var cmd = _cx.CreateCommand ();
			cmd.CommandText = sql;
			cmd.CommandTimeout = 300;
			return cmd;
		}

		IEnumerable<Column> ReadColumns ()
		{
			const string sql = @"select c.TABLE_NAME, t.TABLE_TYPE, c.ORDINAL_POSITION, c.COLUMN_NAME, c.DATA_TYPE, c.COLUMN_TYPE, c.IS_NULLABLE,
	c.COLUMN_KEY, c.EXTRA, c.COLUMN_DEFAULT, c.CHARACTER_MAXIMUM_LENGTH, c.NUMERIC_PRECISION, c.NUMERIC_SCALE
from information_schema.COLUMNS c
join information_schema.TABLES t on t.TABLE_SCHEMA = c.TABLE_SCHEMA and t.TABLE_NAME = c.TABLE_NAME
where c.TABLE_SCHEMA = database()
order by c.TABLE_NAME, c.ORDINAL_POSITION";

			using var reader = CreateCommand (sql).ExecuteReader ();
			while (reader.Read ())
			{
				var extra = (reader.IsDBNull (8) ? "" : reader.GetString (8)).ToLowerInvariant ();
				var c = new Column
				{
					ObjectName = reader.GetString (0),
					ObjectKind = reader.GetString (1).Contains ("VIEW", StringComparison.OrdinalIgnoreCase) ? DbObjectKind.View : DbObjectKind.Table,
					ColumnID = Convert.ToInt32 (reader.GetValue (2)),
					ColumnName = reader.GetString (3),
					IsNullable = reader.GetString (6) == "YES",
					IsKey = (reader.IsDBNull (7) ? "" : reader.GetString (7)) == "PRI",
					IsAutoGen = extra.Contains ("auto_increment"),
					IsComputed = extra.Contains ("generated") || extra.Contains ("persistent") || extra.Contains ("virtual"),
					IsTimeStamp = extra.Contains ("on update current_timestamp"),
				};
				c.ColumnOrdinal = c.ColumnID;
				// MariaDB reports a missing default as the text NULL.
				var defaultValue = reader.IsDBNull (9) ? null : reader.GetValue (9)?.ToString ();
				c.HasDefaultValue = !c.IsAutoGen && !c.IsComputed && defaultValue != null && defaultValue != "NULL";
				if (c.HasDefaultValue) c.DefaultValueSql = defaultValue;

				var dataType = reader.GetString (4);
				var columnType = reader.GetString (5).ToLowerInvariant ();
				c.Length = reader.IsDBNull (10) ? 0 : (int)Math.Min (int.MaxValue, Convert.ToInt64 (reader.GetValue (10)));
				c.Precision = reader.IsDBNull (11) ? 0 : Convert.ToInt32 (reader.GetValue (11));
				c.Scale = reader.IsDBNull (12) ? 0 : Convert.ToInt32 (reader.GetValue (12));

				c.SqlType = TypeMap.GetDbTypeInfo (dataType, _cxInfo) ?? new DbTypeInfo (dataType, typeof (string));
				var clrType = columnType == "tinyint(1)" ? typeof (bool)
					: columnType.Contains ("unsigned") ? ToUnsigned (c.SqlType.Type)
					: c.SqlType.Type;
				c.ClrType = c.IsNullable && clrType.IsValueType && Nullable.GetUnderlyingType (clrType) == null
					? typeof (Nullable<>).MakeGenericType (clrType)
					: clrType;

				yield return c;
			}
		}

		static Type ToUnsigned (Type t) =>
			t == typeof (sbyte) ? typeof (byte)
			: t == typeof (short) ? typeof (ushort)
			: t == typeof (int) ? typeof (uint)
			: t == typeof (long) ? typeof (ulong)
			: t;

		IEnumerable<ColumnAssociation> ReadAssociations ()
		{
			const string sql = @"select CONSTRAINT_NAME, TABLE_NAME, COLUMN_NAME, REFERENCED_TABLE_NAME, REFERENCED_COLUMN_NAME
from information_schema.KEY_COLUMN_USAGE
where TABLE_SCHEMA = database() and REFERENCED_TABLE_SCHEMA = database() and REFERENCED_TABLE_NAME is not null
order by TABLE_NAME, CONSTRAINT_NAME, ORDINAL_POSITION";

			using var reader = CreateCommand (sql).ExecuteReader ();
			while (reader.Read ())
				yield return new ColumnAssociation
				{
					RelationshipName = reader.GetString (0),
					ChildTable = reader.GetString (1),
					ChildColumn = reader.GetString (2),
					ParentTable = reader.GetString (3),
					ParentColumn = reader.GetString (4)
				};
		}
	}
}
