/*
 * Reads a PostgreSQL catalog in one batched command and turns it into the query tool's schema
 * model. GetDatabase opens the connection, parses the server version, and runs
 * GetMainSchemaReader, which joins four SELECTs (primary keys, columns, enum labels, foreign keys)
 * into one command. It then consumes the result sets in that order with the Read* methods,
 * advancing with NextResult between them. Every reader maps the schema name "public" to an empty
 * string, so the keys and table names built from different result sets match each other. Schema
 * and table regexes filter only the key and column queries; relationships survive only when both
 * ends are among the columns read.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Transactions;
using LINQPad.Extensibility.DataContext;

using LP = LINQPad.Extensibility.DataContext;
using DbSchema = LINQPad.Extensibility.DataContext.DbSchema;


namespace LINQPad.Drivers.Postgres
{
    /// <summary>
    /// Instances carry per-call state in _cxInfo, _cx and _dbVersion, which GetDatabase sets before
    /// the helper methods read them, so the helpers only work inside a GetDatabase call.
    /// </summary>
    internal class PostgresSchemaReader : IDbSchemaReader
    {
        /// <summary>
        /// Set at the start of GetDatabase and read later by GetMainSchemaReader for the regex
        /// options and by ReadColumns for type mapping.
        /// </summary>
        IConnectionInfo _cxInfo;
        /// <summary>
        /// Assigned by the using statement in GetDatabase, so the connection is disposed when
        /// GetDatabase returns and the query helpers rely on it only while that call runs.
        /// </summary>
        DbConnection _cx;

        int _majorEFCoreVersion;

        public DbTypeMap TypeMap { get; private set; }

        public PostgresSchemaReader(DbTypeMap typeMap, int majorEFCoreVersion)
        {
            TypeMap = typeMap;
            _majorEFCoreVersion = majorEFCoreVersion;
        }

        public DbSchema.Database GetDatabase(LP.DataContextDriver driver, IConnectionInfo cxInfo)
        {
            _cxInfo = cxInfo;
            var props = new PostgresProps(cxInfo);

            using (_cx = (DbConnection)driver.GetOpenConnection(cxInfo))
            {
                // Determine the database version
                var serverVersionString = _cx.ServerVersion;
                // Keeps the first "major.minor" pair, e.g. "15.4 (Debian)" gives 15.4; if the
                // string is empty or has no such pair, _dbVersion keeps its 9.6 default.
                if (!string.IsNullOrEmpty(serverVersionString))
                {
                    var match = Regex.Match(serverVersionString, @"(\d+)\.(\d+)");
                    if (match.Success && int.TryParse(match.Groups[1].Value, out int major) && int.TryParse(match.Groups[2].Value, out int minor))
                        _dbVersion = new Version(major, minor);
                }

                // Must run after the version is parsed, because GetColumnSql picks its select list
                // from _dbVersion.
                using var reader = GetMainSchemaReader();

                // The HashSet constructor fully enumerates the lazy ReadPKeys iterator, so the
                // first result set is exhausted before NextResult is called.
                var keys = new HashSet<string>(ReadPKeys(reader));
                // Drops the last segment of each key, e.g. ".orders.id" becomes ".orders" and
                // "sales.items.sku" becomes "sales.items".
                var tablesWithPKeys = new HashSet<string>(keys.Select(s => s.Substring(0, s.LastIndexOf('.'))));
                // The NextResult calls must follow the concatenation order in GetMainSchemaReader:
                // keys, columns, enums, relations.
                reader.NextResult();

                // ToList is needed because ReadColumns is a lazy iterator over the shared reader;
                // its rows must all be consumed before NextResult moves on.
                var columns = ReadColumns(reader, keys, tablesWithPKeys)
                    .OrderBy(c => c.SchemaName)
                    .ThenBy(c => c.ObjectName)
                    .ThenBy(c => c.ColumnID)
                    .ToList();
                reader.NextResult();

                // Sorting by Ordinal lists each enum's labels in the server's sort order rather
                // than in row order.
                var enums = this.ReadEnums(reader)
                    .OrderBy(e => e.EnumTypeSchema)
                    .ThenBy(e => e.EnumTypeSqlName)
                    .ThenBy(e => e.Ordinal)
                    .ToList();
                reader.NextResult();

                // ReadAssociations needs the finished column list to check that both ends of each
                // foreign key were kept by the filters.
                var associations = ReadAssociations(columns, reader).ToList();

                var options = ((Repository)cxInfo).Clone(shareCompilations: true).DynamicSchemaOptions;
                options.ConvertUnderscoresToPascal = !props.PreserveSnakeCase;
                // Raises the naming version to at least 3, e.g. 2 becomes 3 while 4 is left as is.
                if (options.NamingServiceVersion < 3) options.NamingServiceVersion = 3;

                return new DbSchema.Database(null!, null!, null, options, columns, associations, null!, null!, enums);
            }
        }

        DbDataReader GetMainSchemaReader()
        {
            var cmd = _cx.CreateCommand();
            // ADO.NET timeouts are in seconds, so the whole batch may run up to 300 seconds.
            cmd.CommandTimeout = 300;

            var regexClauses = new StringBuilder();

            // Adds one "and column op @param" filter per non-empty regex and binds the regex as a
            // parameter, so the regex text is never pasted into the SQL; each call passes a
            // distinct parameter name.
            void W(string regex, string column, bool include, string paramName)
            {
                if (regex.IsEmpty()) return;

                // Example: include "(?-i)Orders" becomes "c.relname ~ @regex_table_include" bound
                // to "Orders"; without the inline flag the case-insensitive "~*" is used.
                var op = StripInlinesAndGetOperator(ref regex, isInclude: include);

                regexClauses.Append($@"
	and {column} {op} @{paramName}");

                var arg = cmd.CreateParameter();
                arg.ParameterName = "@" + paramName;
                arg.Value = regex;
                cmd.Parameters.Add(arg);
            }

            W(_cxInfo.DynamicSchemaOptions.SchemasToIncludeRegex, "n.nspname", true, "regex_schema_include");
            W(_cxInfo.DynamicSchemaOptions.SchemasToExcludeRegex, "n.nspname", false, "regex_schema_exclude");
            W(_cxInfo.DynamicSchemaOptions.TablesToIncludeRegex, "c.relname", true, "regex_table_include");
            W(_cxInfo.DynamicSchemaOptions.TablesToExcludeRegex, "c.relname", false, "regex_table_exclude");

            var regexClausesSql = regexClauses.ToString();

            // The same filter text is appended to the key and column queries, whose WHERE clauses
            // end just before it; the enum and relation queries get no filters.
            var sql =
                GetPKeySql(regexClausesSql) + ";\n\n" +
                GetColumnSql(regexClausesSql) + ";\n\n" +
                GetEnumSQL() + ";\n\n" +
                GetRelationSql()
            ;

            cmd.CommandText = sql;

            // The caller owns the returned reader and disposes it with a using declaration.
            return cmd.ExecuteReader();
        }

        /// <summary>
        /// Every "(?-i)" is removed, not only the first, and its presence switches to PostgreSQL's
        /// case-sensitive match operators; otherwise "~*" or "!~*" matches case-insensitively.
        /// </summary>
        internal static string StripInlinesAndGetOperator(ref string regex, bool isInclude)
        {
            if (regex.Contains("(?-i)"))
            {
                regex = regex.Replace("(?-i)", "");
                return isInclude ? "~" : "!~";
            }
            else
            {
                return isInclude ? "~*" : "!~*";
            }
        }

        /// <summary>
        /// unnest over conkey yields one row per key column, so a two-column primary key produces
        /// two rows for the same table.
        /// </summary>
        private string GetPKeySql(string regexClauses) =>
$@"
SELECT 
    n.nspname as schema_name,
    c.relname as table_name,
    a.attname as column_name
FROM pg_catalog.pg_constraint con
JOIN pg_catalog.pg_namespace n ON con.connamespace = n.oid
JOIN pg_catalog.pg_class c ON con.conrelid = c.oid
CROSS JOIN LATERAL unnest(con.conkey) AS u(attnum)
JOIN pg_catalog.pg_attribute a ON a.attrelid = con.conrelid AND a.attnum = u.attnum
WHERE con.contype = 'p'
    AND n.nspname NOT IN ('pg_catalog', 'information_schema', 'pg_toast')
    AND n.nspname NOT LIKE 'pg_temp_%'
    AND n.nspname NOT LIKE 'pg_toast_temp_%' {regexClauses}"
        ;

        /// <summary>
        /// Builds "schema.table.column" with "public" mapped to empty, e.g. public.orders.id gives
        /// ".orders.id"; ReadColumns builds IsKey lookups in the same format.
        /// </summary>
        private IEnumerable<string> ReadPKeys(DbDataReader reader)
        {
            while (reader.Read())
            {
                var schemaName = reader.GetString(0);
                if (schemaName == "public") schemaName = "";
                var tableName = reader.GetString(1);
                var colName = reader.GetString(2);
                yield return schemaName + "." + tableName + "." + colName;
            }
        }

        /// <summary>
        /// Used when the server version cannot be parsed; GetDatabase overwrites it before
        /// GetColumnSql reads it.
        /// </summary>
        Version _dbVersion = new Version(9, 6); // Default to PG 9.6

        private string GetColumnSql(string regexClauses)
        {
            // Check version-specific features
            var hasIdentityColums = _dbVersion >= new Version(10, 0); // PG 10+
            // On older servers a null or empty char constant with the same alias replaces the missing
            // catalog column. This keeps the column count and positions unchanged for ReadColumns,
            // which reads by position.
            var hasGeneratedColumns = _dbVersion >= new Version(12, 0); // PG 12+

            var identityField = hasIdentityColums ? "a.attidentity" : "NULL::char as attidentity";
            var generatedField = hasGeneratedColumns ? "a.attgenerated" : "''::char as attgenerated";

            // Covers tables, views, materialized views, foreign and partitioned tables; attnum > 0
            // skips system columns, dropped columns are skipped, and char_max_length is null for
            // non-character types or when no length was declared.
            return
$@"
SELECT 
    n.nspname as schema_name,
    c.relname as table_name,
    c.relkind as table_kind,
    a.attnum as column_id,
    a.attname as column_name,
    t.typtype as type_type,
    t.typname as type_name,
    COALESCE(base.typname, t.typname) as base_type_name,
    t.typcategory as type_category,
    CASE WHEN t.typelem <> 0 AND t.typlen = -1 THEN elem.typname ELSE NULL END as element_type_name,
    format_type(a.atttypid, a.atttypmod) as formatted_type,
    NOT a.attnotnull as is_nullable,
    a.atthasdef as has_default,
    pg_get_expr(ad.adbin, ad.adrelid) as default_expr,
    {identityField},
    {generatedField},
    CASE 
        WHEN a.atttypmod >= 0 AND t.typname IN ('varchar', 'bpchar', 'char') 
        THEN a.atttypmod - 4
        ELSE NULL 
    END as char_max_length,
    information_schema._pg_numeric_precision(information_schema._pg_truetypid(a.*, t.*), information_schema._pg_truetypmod(a.*, t.*)) as numeric_precision,
    information_schema._pg_numeric_scale(information_schema._pg_truetypid(a.*, t.*), information_schema._pg_truetypmod(a.*, t.*)) as numeric_scale,
    CASE WHEN t.typcategory = 'A' THEN true ELSE false END as is_array
FROM pg_catalog.pg_namespace n
JOIN pg_catalog.pg_class c ON n.oid = c.relnamespace
JOIN pg_catalog.pg_attribute a ON c.oid = a.attrelid
JOIN pg_catalog.pg_type t ON a.atttypid = t.oid
LEFT JOIN pg_catalog.pg_type base ON t.typtype = 'd' AND t.typbasetype = base.oid
LEFT JOIN pg_catalog.pg_type elem ON t.typelem = elem.oid AND t.typelem <> 0
LEFT JOIN pg_catalog.pg_attrdef ad ON a.attrelid = ad.adrelid AND a.attnum = ad.adnum
WHERE n.nspname NOT IN ('pg_catalog', 'information_schema', 'pg_toast')
    AND n.nspname NOT LIKE 'pg_temp_%'
    AND n.nspname NOT LIKE 'pg_toast_temp_%'
    AND c.relkind IN ('r', 'v', 'm', 'f', 'p')
    AND a.attnum > 0
    AND NOT a.attisdropped {regexClauses}"
            ;
        }

        #region Helper Methods

        /// <summary>
        /// Parses a qualified identifier (schema.object) handling double-quoted identifiers
        /// </summary>
        internal static (string Schema, string Object) SplitQualifiedIdentifier(string qualifiedName)
        {
            // Examples: "\"My Schema\".\"Mood\"" gives ("My Schema", "Mood"), "mood" gives ("",
            // "mood"), and "a.b.c" gives ("b", "c").
            var parts = new List<string>();
            var current = new StringBuilder();
            bool inQuotes = false;

            for (int i = 0; i < qualifiedName.Length; i++)
            {
                char ch = qualifiedName[i];

                if (ch == '"')
                {
                    // Handle escaped quotes
                    if (inQuotes && i + 1 < qualifiedName.Length && qualifiedName[i + 1] == '"')
                    {
                        current.Append('"');
                        // A doubled quote inside a quoted name stands for one literal quote, so
                        // "\"a\"\"b\"" yields a"b.
                        i++; // Skip the next quote
                    }
                    else
                    {
                        // Quotes that are not doubled only toggle the state and are never added to
                        // the part, so a dot inside quotes stays part of the name.
                        inQuotes = !inQuotes;
                    }
                }
                else if (ch == '.' && !inQuotes)
                {
                    // Only unquoted dots split the name, so consecutive dots produce empty parts.
                    parts.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(ch);
                }
            }

            // The text after the last dot is always added, so an empty input gives one empty part
            // and the result ("", "").
            parts.Add(current.ToString());

            // Return last two parts (schema.typename) or just typename if no schema
            return parts.Count == 1
                ? ("", parts[0])
                : (parts[parts.Count - 2], parts[parts.Count - 1]);
        }

        #endregion

        #region Relationships

        private string GetRelationSql() =>
$@"
SELECT 
    con.conname as constraint_name,
    nchild.nspname as child_schema,
    cchild.relname as child_table,
    achild.attname as child_column,
    nparent.nspname as parent_schema,
    cparent.relname as parent_table,
    aparent.attname as parent_column
FROM pg_catalog.pg_constraint con
JOIN pg_catalog.pg_namespace nchild ON con.connamespace = nchild.oid
JOIN pg_catalog.pg_class cchild ON con.conrelid = cchild.oid
JOIN pg_catalog.pg_class cparent ON con.confrelid = cparent.oid
JOIN pg_catalog.pg_namespace nparent ON cparent.relnamespace = nparent.oid
CROSS JOIN LATERAL unnest(con.conkey) WITH ORDINALITY AS child_keys(attnum, ord)
CROSS JOIN LATERAL unnest(con.confkey) WITH ORDINALITY AS parent_keys(attnum, ord)
JOIN pg_catalog.pg_attribute achild ON achild.attrelid = con.conrelid AND achild.attnum = child_keys.attnum
JOIN pg_catalog.pg_attribute aparent ON aparent.attrelid = con.confrelid AND aparent.attnum = parent_keys.attnum
WHERE con.contype = 'f'
    AND child_keys.ord = parent_keys.ord
    AND nchild.nspname NOT IN ('pg_catalog', 'information_schema', 'pg_toast')
    AND nparent.nspname NOT IN ('pg_catalog', 'information_schema', 'pg_toast')
    AND nchild.nspname NOT LIKE 'pg_temp_%'
    AND nparent.nspname NOT LIKE 'pg_temp_%'
ORDER BY con.conname, child_keys.ord";

        /// <summary>
        /// Builds a case-insensitive index of table to column name and yields one association per
        /// foreign-key column pair. A two-column foreign key gives two associations sharing one
        /// RelationshipName, in key order.
        /// </summary>
        private IEnumerable<DbSchema.ColumnAssociation> ReadAssociations(IEnumerable<DbSchema.Column> columns, DbDataReader reader)
        {
            var columnDict = new Dictionary<string, Dictionary<string, DbSchema.Column>>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in columns)
            {
                var key = c.SchemaName + "." + c.ObjectName;

                if (!columnDict.TryGetValue(key, out var cc))
                    columnDict[key] = cc = new Dictionary<string, DbSchema.Column>(StringComparer.OrdinalIgnoreCase);

                // If two columns in one table differ only by case, the later one replaces the
                // earlier in the index.
                cc[c.ColumnName] = c;
            }

            while (reader.Read())
            {
                var ci = 0;
                // With LATERAL UNNEST we get individual constraint columns, not arrays
                var constraintName = reader.GetString(ci++);
                var childSchema = reader.GetString(ci++);
                // Mapping "public" to empty here matches the SchemaName values in columnDict, so
                // the lookups below succeed for public tables.
                if (childSchema == "public") childSchema = "";
                var childTable = reader.GetString(ci++);
                var childColumn = reader.GetString(ci++);
                var parentSchema = reader.GetString(ci++);
                if (parentSchema == "public") parentSchema = "";
                var parentTable = reader.GetString(ci++);
                var parentColumn = reader.GetString(ci++);

                var fullChildTable = childSchema + "." + childTable;
                var fullParentTable = parentSchema + "." + parentTable;

                // A relationship is skipped when either table or column is missing from the column
                // list, which is how the schema and table regex filters carry over to
                // relationships.
                if (!columnDict.TryGetValue(fullParentTable, out var parentColumns)) continue;
                if (!parentColumns.TryGetValue(parentColumn, out var pk)) continue;
                if (!columnDict.TryGetValue(fullChildTable, out var childColumns)) continue;
                if (!childColumns.TryGetValue(childColumn, out var fk)) continue;

                yield return new DbSchema.ColumnAssociation
                {
                    RelationshipName = constraintName,
                    ParentSchema = parentSchema,
                    ParentTable = parentTable,
                    ParentColumn = parentColumn,
                    ChildSchema = childSchema,
                    ChildTable = childTable,
                    ChildColumn = childColumn
                };
            }
        }
        #endregion

        #region Columns
        /// <summary>
        /// Reads the column result set by position in the exact order of GetColumnSql's select
        /// list, so adding or moving a selected column means changing both methods.
        /// </summary>
        internal IEnumerable<DbSchema.Column> ReadColumns(DbDataReader reader, HashSet<string> keys, HashSet<string> tablesWithPKeys)
        {
            while (reader.Read())
            {
                var c = new PostgresColumn();
                var i = 0;

                c.SchemaName = reader.GetString(i++);
                if (c.SchemaName == "public") c.SchemaName = "";
                c.ObjectName = reader.GetString(i++);

                var tableKind = reader.GetValue(i++)?.ToString();
                // relkind codes: r ordinary, p partitioned and f foreign tables map to Table; v
                // views and m materialized views map to View; anything else falls back to Table.
                c.ObjectKind = tableKind switch
                {
                    "r" or "p" or "f" => DbSchema.DbObjectKind.Table,
                    "v" or "m" => DbSchema.DbObjectKind.View,
                    _ => DbSchema.DbObjectKind.Table
                };

                c.ColumnID = reader.GetInt32(i++);
                c.ColumnOrdinal = c.ColumnID; // Use the PostgreSQL column ID as ordinal
                c.ColumnName = reader.GetString(i++);

                var typeType = reader.GetValue(i++)?.ToString();
                var typeName = reader.GetString(i++);
                var baseTypeName = reader.GetString(i++);
                var typeCategory = reader.GetValue(i++)?.ToString();

                // Composite-category columns are dropped after only part of the row is read; the
                // next Read call moves on, so the unread fields do no harm.
                if (typeCategory == "C") continue;

                var elementTypeName = reader.IsDBNull(i) ? null : reader.GetString(i);
                i++;

                var formattedType = reader.GetString(i++);

                c.IsNullable = reader.GetBoolean(i++);
                var hasDefault = reader.GetBoolean(i++);
                var defaultExpr = reader.IsDBNull(i) ? null : reader.GetString(i);
                i++;

                // Identity values are 'a' or 'd', or empty when not an identity column; an empty
                // string and a NUL character both count as no identity.
                var isIdentity = reader.IsDBNull(i) ? "" : reader.GetValue(i)?.ToString();
                i++;
                var isGenerated = reader.IsDBNull(i) ? "" : reader.GetValue(i)?.ToString();
                i++;

                var charMaxLength = reader.IsDBNull(i) ? (int?)null : reader.GetInt32(i);
                i++;
                var numericPrecision = reader.IsDBNull(i) ? (int?)null : reader.GetInt32(i);
                i++;
                var numericScale = reader.IsDBNull(i) ? (int?)null : reader.GetInt32(i);
                i++;
                var isArray = reader.GetBoolean(i++);

                // Check if this is an auto-generated column
                c.IsAutoGen = !string.IsNullOrEmpty(isIdentity) && isIdentity != "\0";
                if (c.IsAutoGen) c.AutoGenMode = isIdentity;

                // Also check if this is a serial column (has nextval() default)
                if (!c.IsAutoGen && hasDefault && defaultExpr != null &&
                    defaultExpr.StartsWith("nextval(", StringComparison.OrdinalIgnoreCase))
                {
                    c.IsAutoGen = true;
                    // For serial columns, don't treat nextval() as a regular default value
                    hasDefault = false;
                    defaultExpr = null;
                }

                // Only 's' marks a stored generated column; an empty value, including the pre-12
                // placeholder, leaves IsComputed false.
                c.IsComputed = isGenerated == "s"; // 's' = stored
                c.HasDefaultValue = !c.IsAutoGen && !c.IsComputed && hasDefault && !string.IsNullOrEmpty(defaultExpr);

                if (c.HasDefaultValue)
                {
                    c.DefaultValueSql = defaultExpr; // Store the DEFAULT SQL expression
                }

                // Matches the key format from ReadPKeys, so each column of a composite primary key
                // gets IsKey set.
                c.IsKey = keys.Contains(c.SchemaName + "." + c.ObjectName + "." + c.ColumnName);
                // pg_type names this type "timestamptz"; only columns of that type are marked for
                // UTC conversion.
                if (typeName switch { "timestamptz" or "timestamp with time zone" => true, _ => false })
                    c.RequiresUtcConversion = true;

                // Handle user-defined types (enums)
                if (typeCategory == "E") // Enum type
                {
                    (c.SqlEnumSchemaName, c.SqlEnumTypeName) = SplitQualifiedIdentifier(formattedType);
                }

                // Map PostgreSQL types to .NET types
                var sqlTypeName = isArray && elementTypeName != null ? elementTypeName : typeName;

                // Arrays are looked up by their element type, e.g. typname "_int4" with element
                // "int4" is mapped through "int4".
                c.SqlType = TypeMap.GetDbTypeInfo(sqlTypeName, _cxInfo);

                // For types the map does not know, the type category picks the CLR type; booleans,
                // date/time and numeric categories get bool, DateTime and decimal, the rest
                // string.
                if (c.SqlType == null)
                {
                    var clrType = typeCategory switch
                    {
                        "B" => typeof(bool),
                        "D" => typeof(DateTime),
                        "N" => typeof(decimal),
                        "S" => typeof(string),
                        "U" => typeof(string), // User-defined type, treat as string for now
                        "G" => typeof(string), // Geometric type
                        _ => typeof(string)
                    };
                    c.SqlType = new DbSchema.DbTypeInfo(typeName, clrType, false, false);
                }

                c.ClrType = c.SqlType.Type;

                // Special handling for array types of basic element types
                if (isArray && elementTypeName != null)
                {
                    // If the mapped type is already a CLR array it is kept; otherwise the element
                    // type is wrapped, e.g. int becomes List<int>.
                    if (!c.ClrType.IsArray)
                    {
                        // Convert to List<T>
                        c.ClrType = typeof(System.Collections.Generic.List<>).MakeGenericType(c.ClrType);
                    }
                }

                // Set length/precision/scale based on type info (common to both mapped and unmapped types)
                if (charMaxLength.HasValue)
                    c.Length = charMaxLength.Value;
                if (numericPrecision.HasValue)
                    c.Precision = numericPrecision.Value;
                if (numericScale.HasValue)
                    c.Scale = numericScale.Value;

                // Runs after the List wrapping, so nullable arrays stay as List<T> (a reference
                // type) while a nullable int4 column becomes int?.
                if (c.IsNullable && c.ClrType.IsValueType && !c.ClrType.IsArray)
                {
                    c.ClrType = typeof(Nullable<>).MakeGenericType(c.ClrType);
                }

                yield return c;
            }
        }


 #endregion

        #region Enums

        /// <summary>
        /// Reads schema, type name, label and sort order by position; sort order is read as a float
        /// because enumsortorder is a real column.
        /// </summary>
        internal IEnumerable<DbSchema.EnumMember> ReadEnums(DbDataReader reader)
        {
            while (reader.Read())
            {
                var em = new DbSchema.EnumMember();
                var i = 0;

                em.EnumTypeSchema = reader.GetString(i++);
                em.EnumTypeSqlName = reader.GetString(i++);
                em.MemberSqlName = reader.GetString(i++);
                em.Ordinal = reader.GetFloat(i++);

                if (em.EnumTypeSchema == "public") em.EnumTypeSchema = "";

                yield return em;
            }
        }

        /// <summary>
        /// No regex filter is applied here, so enum types from every non-system schema are returned
        /// whatever the schema filter says.
        /// </summary>
        private string GetEnumSQL() =>
@"SELECT 
	n.nspname as schema_name,
	t.typname as enum_name,
	e.enumlabel as enum_value,
	e.enumsortorder as sort_order
FROM pg_catalog.pg_type t
JOIN pg_catalog.pg_namespace n ON t.typnamespace = n.oid
JOIN pg_catalog.pg_enum e ON t.oid = e.enumtypid
WHERE t.typtype = 'e'
	AND n.nspname NOT IN ('pg_catalog', 'information_schema', 'pg_toast')
	AND n.nspname NOT LIKE 'pg_temp_%'
	AND n.nspname NOT LIKE 'pg_toast_temp_%'";

        #endregion
    }
}
