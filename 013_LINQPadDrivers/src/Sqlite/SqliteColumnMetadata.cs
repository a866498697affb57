/*
 * Reads per-column metadata for a SQL statement by calling SQLitePCL.raw functions through
 * reflection on the connection's own native handle. TryCreate finds the handle, then finds the
 * raw, sqlite3, sqlite3_stmt and utf8z types in the handle's assembly. The constructor binds the
 * native methods and emits string getters, and a trial Read proves the binding before the instance
 * is returned. Any failure logs and yields null so callers can fall back. Read prepares a
 * statement, walks its columns, asks sqlite3_table_column_metadata about each column that traces
 * to a real table, and always finalizes the statement.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Reflection;
using System.Reflection.Emit;

namespace LINQPad.Drivers.Sqlite;

/// <summary>
/// Native column metadata for a single statement, read straight from SQLitePCL.raw via
/// sqlite3_prepare_v2 + the sqlite3_column_* / sqlite3_table_column_metadata getters,
/// as an alternative to SqliteCommand.GetSchemaTable().
///
/// It reuses the live handle from the connection (SqliteConnection.Handle), so no second
/// connection is opened. The delegates are built once, via Reflection.Emit, against the real
/// (possibly load-isolated) stmt/utf8z types.
/// </summary>
internal sealed class SqliteColumnMetadata
{
    private readonly object _db;
    private readonly MethodInfo _prepare;
    private readonly MethodInfo _columnCount;
    private readonly MethodInfo _finalize;
    private readonly MethodInfo _tableColumnMetadata;
    private readonly Func<object, int, string> _columnName;
    private readonly Func<object, int, string> _columnDeclType;
    private readonly Func<object, int, string> _originDb;
    private readonly Func<object, int, string> _originTable;
    private readonly Func<object, int, string> _originColumn;

    /// <summary>
    /// Methods are looked up by exact parameter types, with by-ref types for out parameters, so
    /// GetMethod returns null on any signature mismatch; the check below turns such a null into
    /// MissingMethodException.
    /// </summary>
    private SqliteColumnMetadata(object db, Type raw, Type sqlite3, Type stmtType, Type utf8z)
    {
        _db = db;
        _prepare = raw.GetMethod("sqlite3_prepare_v2", BindingFlags.Public | BindingFlags.Static, null,
            new[] { sqlite3, typeof(string), stmtType.MakeByRefType() }, null)!;
        _columnCount = raw.GetMethod("sqlite3_column_count", BindingFlags.Public | BindingFlags.Static, null,
            new[] { stmtType }, null)!;
        _finalize = raw.GetMethod("sqlite3_finalize", BindingFlags.Public | BindingFlags.Static, null,
            new[] { stmtType }, null)!;
        // Arguments are db, database name, table and column, followed by five outs: data type,
        // collation sequence, not-null flag, primary-key flag and autoincrement flag; Read uses
        // the two flags at indexes 6 and 7.
        _tableColumnMetadata = raw.GetMethod("sqlite3_table_column_metadata", BindingFlags.Public | BindingFlags.Static, null,
            new[] { sqlite3, typeof(string), typeof(string), typeof(string),
                    typeof(string).MakeByRefType(), typeof(string).MakeByRefType(),
                    typeof(int).MakeByRefType(), typeof(int).MakeByRefType(), typeof(int).MakeByRefType() }, null)!;

        if (_prepare is null || _columnCount is null || _finalize is null || _tableColumnMetadata is null)
            throw new MissingMethodException("SQLitePCL.raw is missing an expected method.");

        var utf8ToString = utf8z.GetMethod("utf8_to_string", Type.EmptyTypes)
                           ?? throw new MissingMethodException("SQLitePCL.utf8z.utf8_to_string");

        _columnName     = BuildStringGetter(raw, stmtType, utf8z, utf8ToString, "sqlite3_column_name");
        _columnDeclType = BuildStringGetter(raw, stmtType, utf8z, utf8ToString, "sqlite3_column_decltype");
        _originDb       = BuildStringGetter(raw, stmtType, utf8z, utf8ToString, "sqlite3_column_database_name");
        _originTable    = BuildStringGetter(raw, stmtType, utf8z, utf8ToString, "sqlite3_column_table_name");
        _originColumn   = BuildStringGetter(raw, stmtType, utf8z, utf8ToString, "sqlite3_column_origin_name");
    }

    public static SqliteColumnMetadata? TryCreate(DbConnection cx)
    {
        try
        {
            // Handle is read by reflection, so any DbConnection can be passed; one without a
            // public Handle property, or with a null Handle, yields null.
            var handle = cx.GetType().GetProperty("Handle", BindingFlags.Public | BindingFlags.Instance)?.GetValue(cx);
            if (handle is null) return Unavailable("connection exposes no SQLitePCL 'Handle'", null);

            var asm = handle.GetType().Assembly;
            var raw        = asm.GetType("SQLitePCL.raw");
            var sqlite3    = asm.GetType("SQLitePCL.sqlite3");
            var stmtType   = asm.GetType("SQLitePCL.sqlite3_stmt");
            var utf8z      = asm.GetType("SQLitePCL.utf8z");
            if (raw is null || sqlite3 is null || stmtType is null || utf8z is null)
                return Unavailable("SQLitePCL types not found on " + asm.GetName().Name, null);

            // The handle must be an instance of the exact sqlite3 Type found in its assembly, or
            // the bound methods could not accept it as their first argument.
            if (!sqlite3.IsInstanceOfType(handle))
                return Unavailable("handle type identity mismatch (wrong load context?)", null);

            var reader = new SqliteColumnMetadata(handle, raw, sqlite3, stmtType, utf8z);

            // Validate natively with a trivial statement so a binding/layout issue surfaces here
            // rather than on the first real use.
            reader.Read("select 1");
            return reader;
        }
        catch (Exception ex)
        {
            return Unavailable("exception building native column-metadata reader", ex);
        }
    }

    /// <summary>
    /// Logs the reason, together with the exception when there is one, calls LogCore.BreakIfDev,
    /// and always returns null so callers can return the result directly.
    /// </summary>
    private static SqliteColumnMetadata? Unavailable(string reason, Exception? ex)
    {
        const string durable = "SqliteColumnMetadata unavailable - falling back to GetSchemaTable (slow on large views): ";
        var msg = durable + reason;
        if (ex is not null) LINQPad.Log.Write(ex, msg, null);
        else LogCore.Write(msg, null);
        LogCore.BreakIfDev(msg);
        return null;
    }

    /// <summary>
    /// Per-column info gathered in one prepare/finalize pass over the native statement.
    /// Columns that resolve to a real table/column carry NULLability and primary key
    /// from sqlite3_table_column_metadata.
    /// </summary>
    public readonly struct ColumnMeta
    {
        public string Name { get; init; }
        public string? DeclaredType { get; init; }
        public bool Resolved { get; init; }
        public bool NotNull { get; init; }
        public bool IsKey { get; init; }
    }

    /// <summary>Prepare <paramref name="sql"/> (inline values, no parameters), read metadata, finalize.</summary>
    public List<ColumnMeta> Read(string sql)
    {
        var list  = new List<ColumnMeta>();
        // MethodInfo.Invoke writes by-ref results back into the argument array, so after the call
        // args[2] holds the prepared sqlite3_stmt.
        var args = new object?[] { _db, sql, null };
        var rc = (int)_prepare.Invoke(null, args)!;
        // A non-zero rc throws before there is a statement, so there is nothing to finalize on
        // this path.
        if (rc != 0) throw new InvalidOperationException($"sqlite3_prepare_v2 failed (rc={rc}) for: {sql}");
        var stmt = args[2]!;
        try
        {
            var count = (int)_columnCount.Invoke(null, new[] { stmt })!;
            for (var i = 0; i < count; i++)
            {
                // Origin table and column are null or empty for columns without a table source,
                // such as the 1 in "select 1" or a count(*); those columns keep Resolved, NotNull
                // and IsKey false.
                var tbl = _originTable(stmt, i);
                var col = _originColumn(stmt, i);
                var resolved = false;
                var notNull  = false;
                var isKey    = false;
                if (!string.IsNullOrEmpty(tbl) && !string.IsNullOrEmpty(col))
                {
                    var dbName  = _originDb(stmt, i);
                    // An empty origin database name falls back to "main"; the int out slots are
                    // preset to 0 so each one holds a boxed int.
                    var tblArgs = new object?[] { _db, string.IsNullOrEmpty(dbName) ? "main" : dbName, tbl, col,
                                                  null, null, 0, 0, 0 };
                    // Only a zero result sets Resolved; on any other code the column is still
                    // listed, with all three flags false.
                    if ((int)_tableColumnMetadata.Invoke(null, tblArgs)! == 0)
                    {
                        resolved = true;
                        notNull  = (int)tblArgs[6]! != 0;
                        isKey    = (int)tblArgs[7]! != 0;
                    }
                }
                list.Add(new ColumnMeta { Name = _columnName(stmt, i), DeclaredType = _columnDeclType(stmt, i),
                                          Resolved = resolved, NotNull = notNull, IsKey = isKey });
            }
        }
        finally
        {
            // Runs even when a getter or the metadata call throws, so the prepared statement is
            // released on every path.
            _finalize.Invoke(null, new[] { stmt });
        }
        return list;
    }

    /// <summary>
    /// Build a (stmt, index) -> string delegate calling a SQLitePCL.raw getter that returns
    /// utf8z, without ever materialising that struct on the typed side.
    /// </summary>
    private static Func<object, int, string> BuildStringGetter(Type raw, Type stmtType, Type utf8z,
        MethodInfo utf8ToString, string methodName)
    {
        var m = raw.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static, null,
            new[] { stmtType, typeof(int) }, null)
            ?? throw new MissingMethodException("SQLitePCL.raw." + methodName);

        // The method takes the statement as object, so callers never need the sqlite3_stmt type at
        // compile time; tying it to raw's module with skipVisibility lets the emitted code use
        // raw's types.
        var dm = new DynamicMethod(methodName + "_str", typeof(string), new[] { typeof(object), typeof(int) }, raw.Module, skipVisibility: true);
        var il = dm.GetILGenerator();
        var utfLocal = il.DeclareLocal(utf8z);

        il.Emit(OpCodes.Ldarg_0);
        // Casts the object to sqlite3_stmt, calls the getter with the index, and stores the utf8z
        // result in a local. It then loads the local's address, because utf8_to_string is an
        // instance method on a value type.
        il.Emit(OpCodes.Castclass, stmtType);
        il.Emit(OpCodes.Ldarg_1);
        il.Emit(OpCodes.Call, m);
        il.Emit(OpCodes.Stloc, utfLocal);
        il.Emit(OpCodes.Ldloca, utfLocal);
        il.Emit(OpCodes.Call, utf8ToString);
        il.Emit(OpCodes.Ret);

        return (Func<object, int, string>)dm.CreateDelegate(typeof(Func<object, int, string>));
    }
}
