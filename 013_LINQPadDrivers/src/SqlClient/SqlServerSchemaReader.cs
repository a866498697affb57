/*
 * Reads a SQL Server database's schema from the sys catalog views: columns of user tables and
 * views (with computed and default definitions), primary keys, foreign keys, routine parameters and,
 * when asked, trigger names. PopulateVersionInfo probes the server first; servers without the
 * non-legacy catalog (UseLegacySql) or without sys.foreign_key_columns (UseOldSysForeignKeys) are
 * read through the older views. The result is a SqlDatabase whose system schema is sys.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using LINQPad.Extensibility.DataContext;
using LINQPad.Extensibility.DataContext.DbSchema;

#nullable disable
namespace LINQPad.Drivers.SqlClient
{
	class SqlServerSchemaReader : SqlSchemaReader
	{
		readonly bool _needTriggers;
		IDbConnection _cx;
		IConnectionInfo _cxInfo;

		/// <summary>Major version of the server (e.g. 16 for SQL Server 2022); null until probed.</summary>
		protected int? _sqlVersionMajor;

		/// <summary>True for servers whose catalog lacks the non-legacy schema views.</summary>
		protected bool UseLegacySql;

		protected bool SupportsGeneratedAlwaysTypeColumn;

		public SqlServerSchemaReader (DbTypeMap map, bool needTriggers = false) : base (map)
		{
			_needTriggers = needTriggers;
		}

		protected override bool ShouldFetchTriggerNames => _needTriggers;

		/// <summary>Primary-key reads join several catalog views; some servers need the join order forced.</summary>
		protected virtual bool RequiresForceOrderOnPKeySchema => _sqlVersionMajor is >= 10;

		/// <summary>Servers before SQL Server 2005 keep foreign keys in sysforeignkeys only.</summary>
		protected virtual bool UseOldSysForeignKeys => _sqlVersionMajor is < 9;

		protected virtual void PopulateVersionInfo (string quotedLinkedServer)
		{
			new SqlServerVersionProber (CreateCommand).GetVersionInfo (quotedLinkedServer, out _, out var major, out var nonLegacy, out var generatedAlways);
			_sqlVersionMajor = major;
			UseLegacySql = !nonLegacy;
			SupportsGeneratedAlwaysTypeColumn = generatedAlways;
		}

		IDbCommand CreateCommand (string sql)
		{
			var cmd = _cx.CreateCommand ();
			cmd.CommandText = sql;
			cmd.CommandTimeout = 300;
			return cmd;
		}

		public override Database GetDatabase (DataContextDriver driver, IConnectionInfo cxInfo)
		{
			_cxInfo = cxInfo;
			using (_cx = driver.GetOpenConnection (cxInfo))
			{
				PopulateVersionInfo (null);

				var keys = ReadKeys ();
				var columns = ReadColumns (keys).ToList ();
				var associations = ReadAssociations ().ToList ();
				var parameters = cxInfo.DynamicSchemaOptions.ExcludeRoutines ? null : ReadParameters ().ToList ();
				var triggers = ShouldFetchTriggerNames ? ReadTriggers ().ToList () : null;
				var compatibilityLevel = UseLegacySql ? null : Util.Try (() => CreateCommand ("select compatibility_level from sys.databases where name = db_name()").ExecuteScalar ()?.ToString (), (string)null);

				return new SqlDatabase (cxInfo.DatabaseInfo.Server, _cx.Database, "sys", cxInfo.DynamicSchemaOptions, columns, associations, parameters, triggers, new Database[0], compatibilityLevel);
			}
		}

		HashSet<string> ReadKeys ()
		{
			var sql = UseLegacySql
				? @"select tc.TABLE_SCHEMA, tc.TABLE_NAME, kcu.COLUMN_NAME
from INFORMATION_SCHEMA.TABLE_CONSTRAINTS tc
join INFORMATION_SCHEMA.KEY_COLUMN_USAGE kcu on kcu.CONSTRAINT_NAME = tc.CONSTRAINT_NAME and kcu.CONSTRAINT_SCHEMA = tc.CONSTRAINT_SCHEMA
where tc.CONSTRAINT_TYPE = 'PRIMARY KEY'"
				: @"select s.name, o.name, c.name
from sys.indexes i
join sys.index_columns ic on ic.object_id = i.object_id and ic.index_id = i.index_id
join sys.columns c on c.object_id = ic.object_id and c.column_id = ic.column_id
join sys.objects o on o.object_id = i.object_id
join sys.schemas s on s.schema_id = o.schema_id
where i.is_primary_key = 1" + (RequiresForceOrderOnPKeySchema ? "\r\noption (force order)" : "");

			var keys = new HashSet<string> (StringComparer.OrdinalIgnoreCase);
			using var reader = CreateCommand (sql).ExecuteReader ();
			while (reader.Read ())
				keys.Add (reader.GetString (0) + "." + reader.GetString (1) + "." + reader.GetString (2));
			return keys;
		}

		IEnumerable<Column> ReadColumns (HashSet<string> keys)
		{
			var sql = UseLegacySql
				? @"select c.TABLE_SCHEMA, c.TABLE_NAME, t.TABLE_TYPE, c.ORDINAL_POSITION, c.COLUMN_NAME, c.DATA_TYPE,
	c.CHARACTER_MAXIMUM_LENGTH, c.NUMERIC_PRECISION, c.NUMERIC_SCALE, case c.IS_NULLABLE when 'YES' then 1 else 0 end,
	columnproperty(object_id(c.TABLE_SCHEMA + '.' + c.TABLE_NAME), c.COLUMN_NAME, 'IsIdentity'),
	columnproperty(object_id(c.TABLE_SCHEMA + '.' + c.TABLE_NAME), c.COLUMN_NAME, 'IsComputed'),
	null, c.COLUMN_DEFAULT, object_id(c.TABLE_SCHEMA + '.' + c.TABLE_NAME)
from INFORMATION_SCHEMA.COLUMNS c
join INFORMATION_SCHEMA.TABLES t on t.TABLE_SCHEMA = c.TABLE_SCHEMA and t.TABLE_NAME = c.TABLE_NAME"
				: @"select s.name, o.name, o.type, c.column_id, c.name, type_name(c.system_type_id),
	case when type_name(c.system_type_id) in ('nchar', 'nvarchar') and c.max_length > 0 then c.max_length / 2 else c.max_length end,
	c.precision, c.scale, c.is_nullable, c.is_identity, c.is_computed, cc.definition, dc.definition, o.object_id
from sys.objects o
join sys.schemas s on s.schema_id = o.schema_id
join sys.columns c on c.object_id = o.object_id
left join sys.computed_columns cc on cc.object_id = c.object_id and cc.column_id = c.column_id
left join sys.default_constraints dc on dc.object_id = c.default_object_id
where o.type in ('U', 'V') and o.is_ms_shipped = 0";

			using var reader = CreateCommand (sql).ExecuteReader ();
			while (reader.Read ())
			{
				var objectType = reader.GetString (2).Trim ();
				var c = new SqlColumn
				{
					SchemaName = reader.GetString (0),
					ObjectName = reader.GetString (1),
					ObjectKind = objectType is "V" or "VIEW" ? DbObjectKind.View : DbObjectKind.Table,
					ColumnID = Convert.ToInt32 (reader.GetValue (3)),
					ColumnName = reader.GetString (4),
					IsNullable = Convert.ToBoolean (reader.GetValue (9)),
					IsAutoGen = !reader.IsDBNull (10) && Convert.ToBoolean (reader.GetValue (10)),
					IsComputed = !reader.IsDBNull (11) && Convert.ToBoolean (reader.GetValue (11)),
					ComputedColumnSql = reader.IsDBNull (12) ? null : reader.GetString (12),
					DefaultValueSql = reader.IsDBNull (13) ? null : reader.GetString (13),
					ObjectID = Convert.ToInt32 (reader.GetValue (14)),
				};
				c.ColumnOrdinal = c.ColumnID;
				c.HasDefaultValue = c.DefaultValueSql != null;
				c.IsKey = keys.Contains (c.SchemaName + "." + c.ObjectName + "." + c.ColumnName);

				var typeName = reader.GetString (5);
				var length = reader.IsDBNull (6) ? 0 : Convert.ToInt32 (reader.GetValue (6));
				c.Length = length < 0 ? 0 : length;   // -1 = (max)
				c.Precision = reader.IsDBNull (7) ? 0 : Convert.ToInt32 (reader.GetValue (7));
				c.Scale = reader.IsDBNull (8) ? 0 : Convert.ToInt32 (reader.GetValue (8));

				c.SqlType = TypeMap.GetDbTypeInfo (typeName, _cxInfo) ?? new DbTypeInfo (typeName, typeof (object));
				c.IsTimeStamp = typeName is "timestamp" or "rowversion";
				if (c.IsTimeStamp) c.IsComputed = true;

				var clrType = c.SqlType.Type;
				c.ClrType = c.IsNullable && clrType.IsValueType && Nullable.GetUnderlyingType (clrType) == null
					? typeof (Nullable<>).MakeGenericType (clrType)
					: clrType;

				yield return c;
			}
		}

		IEnumerable<ColumnAssociation> ReadAssociations ()
		{
			var sql = UseOldSysForeignKeys
				? @"select object_name(constid), object_schema_name(fkeyid), object_name(fkeyid), col_name(fkeyid, fkey),
	object_schema_name(rkeyid), object_name(rkeyid), col_name(rkeyid, rkey)
from dbo.sysforeignkeys
order by constid, keyno"
				: @"select fk.name, object_schema_name(fkc.parent_object_id), object_name(fkc.parent_object_id), col_name(fkc.parent_object_id, fkc.parent_column_id),
	object_schema_name(fkc.referenced_object_id), object_name(fkc.referenced_object_id), col_name(fkc.referenced_object_id, fkc.referenced_column_id)
from sys.foreign_key_columns fkc
join sys.foreign_keys fk on fk.object_id = fkc.constraint_object_id
order by fk.name, fkc.constraint_column_id";

			using var reader = CreateCommand (sql).ExecuteReader ();
			while (reader.Read ())
				yield return new ColumnAssociation
				{
					RelationshipName = reader.GetString (0),
					ChildSchema = reader.GetString (1),
					ChildTable = reader.GetString (2),
					ChildColumn = reader.GetString (3),
					ParentSchema = reader.GetString (4),
					ParentTable = reader.GetString (5),
					ParentColumn = reader.GetString (6)
				};
		}

		IEnumerable<Parameter> ReadParameters ()
		{
			if (UseLegacySql) yield break;

			const string sql = @"select s.name, o.name, o.type, p.parameter_id, p.name, type_name(p.system_type_id), p.is_output
from sys.objects o
join sys.schemas s on s.schema_id = o.schema_id
join sys.parameters p on p.object_id = o.object_id
where o.type in ('P', 'FN', 'IF', 'TF') and o.is_ms_shipped = 0
order by s.name, o.name, p.parameter_id";

			using var reader = CreateCommand (sql).ExecuteReader ();
			while (reader.Read ())
			{
				var typeName = reader.GetString (5);
				var dbType = TypeMap.GetDbTypeInfo (typeName, _cxInfo) ?? new DbTypeInfo (typeName, typeof (object));
				var ordinal = reader.GetInt32 (3);
				yield return new Parameter
				{
					RoutineSchema = reader.GetString (0),
					RoutineName = reader.GetString (1),
					RoutineKind = reader.GetString (2).Trim () switch { "P" => DbObjectKind.StoredProc, "FN" => DbObjectKind.ScalarFunction, _ => DbObjectKind.TableFunction },
					Ordinal = ordinal,
					IsReturnValue = ordinal == 0,
					ParamName = reader.GetString (4),
					ParamDbType = dbType,
					ClrType = dbType.Type,
					IsOutput = reader.GetBoolean (6)
				};
			}
		}

		IEnumerable<Trigger> ReadTriggers ()
		{
			const string sql = "select object_schema_name(parent_id), object_name(parent_id), name from sys.triggers where parent_class = 1";
			using var reader = CreateCommand (sql).ExecuteReader ();
			while (reader.Read ())
				yield return new Trigger { TableSchema = reader.GetString (0), TableName = reader.GetString (1), TriggerName = reader.GetString (2) };
		}
	}
}
