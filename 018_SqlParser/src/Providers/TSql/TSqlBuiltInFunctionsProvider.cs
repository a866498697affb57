/*
 * Builds a fixed catalogue of 177 T-SQL built-in functions once and serves it through one shared
 * instance that holds no state of its own. CreateFunctions fills the catalogue when the type is
 * first used, calling Fn for each entry, and the result is kept in a static read-only field.
 * GetAll hands back that same list on every call. GetByCategory scans the list from start to end
 * and copies the matching entries into a new list on each call, keeping catalogue order. Entries
 * are written grouped by category, so the order below is the order callers see.
 */
using System.Collections.Generic;
using System.Linq;
using SqlParser.Completion;

namespace SqlParser.Providers.TSql;

/// <summary>
/// Provides T-SQL (SQL Server) built-in functions with metadata.
/// </summary>
internal sealed class TSqlBuiltInFunctionsProvider : IBuiltInFunctionsProvider
{
    /// <summary>
    /// Gets the singleton instance of the T-SQL functions provider.
    /// </summary>
    public static TSqlBuiltInFunctionsProvider Instance { get; } = new();

    /// <summary>
    /// Private, so the only instance is the static Instance property. The constructor does nothing
    /// because the catalogue lives in a static field, not in the object.
    /// </summary>
    private TSqlBuiltInFunctionsProvider()
    {
    }

    /// <inheritdoc />
    public string DialectName => "T-SQL";

    /// <inheritdoc />
    public IReadOnlyList<BuiltInFunctionInfo> GetAll() => _allFunctions;

    /// <inheritdoc />
    public IReadOnlyList<BuiltInFunctionInfo> GetByCategory(BuiltInFunctionCategory category) =>
        _allFunctions.Where(f => f.Category == category).ToList();

    /// <summary>
    /// Filled once, the first time the type is used, and shared by every call to GetAll and
    /// GetByCategory. Static initialisers run in the order they are written, so Instance is created
    /// before this field is set. The constructor must therefore never read this field, or it would
    /// see null.
    /// </summary>
    private static readonly IReadOnlyList<BuiltInFunctionInfo> _allFunctions = CreateFunctions();

    /// <summary>
    /// Builds one catalogue entry from its four parts with an object initialiser. Nothing is
    /// checked or normalised, so names keep their exact case and any prefix. Return types stay free
    /// text, with "varies" where the result type follows the arguments and "table" for table-valued
    /// entries.
    /// </summary>
    private static BuiltInFunctionInfo Fn(
        string name,
        string returnType,
        BuiltInFunctionCategory category,
        string description) =>
        new()
        {
            Name = name,
            ReturnType = returnType,
            Category = category,
            Description = description
        };

    /// <summary>
    /// Writes every entry into a list sized in advance rather than adding them one by one. The
    /// index each entry is written to fixes its position in the catalogue and so its position in
    /// every result.
    /// </summary>
    private static List<BuiltInFunctionInfo> CreateFunctions()
    {
        // Must equal the number of entries written below, which run from index 0 to 176. Any index
        // left unassigned stays null, and GetAll would return it as a null entry. Writing to an
        // index at or past count throws IndexOutOfRangeException. For example, adding a function
        // after DECRYPTBYKEY means raising this to 178 and writing span[177].
        const int count = 177;
        // The capacity argument allocates the backing array at full size, so the SetCount call
        // below has no need to grow it.
        var items = new List<BuiltInFunctionInfo>(count);
        // Raises Count to 177 at once and fills the slots with default values, which for this
        // reference type is null. Without this call the list would stay empty, the span below
        // would have length zero, and the first write would throw.
        System.Runtime.InteropServices.CollectionsMarshal.SetCount(items, count);
        // The span views the list's own backing array, so each assignment lands in items directly.
        // It stays valid only while the list is not resized. Calling Add or changing the count
        // before the last write would leave the span pointing at an array the list no longer uses.
        var span = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(items);

        // Date and time entries take indices 0 to 23, so GetByCategory with DateTime returns these
        // 24 entries in this order.
        span[0] = Fn("GETDATE", "datetime", BuiltInFunctionCategory.DateTime, "Returns the current database system date and time.");
        span[1] = Fn("GETUTCDATE", "datetime", BuiltInFunctionCategory.DateTime, "Returns the current UTC date and time.");
        span[2] = Fn("SYSDATETIME", "datetime2", BuiltInFunctionCategory.DateTime, "Returns the current database system date and time with higher precision.");
        span[3] = Fn("SYSUTCDATETIME", "datetime2", BuiltInFunctionCategory.DateTime, "Returns the current UTC date and time with higher precision.");
        span[4] = Fn("SYSDATETIMEOFFSET", "datetimeoffset", BuiltInFunctionCategory.DateTime, "Returns the current date and time with time zone offset.");
        // CURRENT_TIMESTAMP is its own entry next to GETDATE, so completion offers both names.
        // Here they share a return type and category and differ only in name and description.
        span[5] = Fn("CURRENT_TIMESTAMP", "datetime", BuiltInFunctionCategory.DateTime, "Returns the current database system date and time (ANSI SQL equivalent of GETDATE).");
        span[6] = Fn("DATEADD", "datetime", BuiltInFunctionCategory.DateTime, "Adds an interval to a date.");
        span[7] = Fn("DATEDIFF", "int", BuiltInFunctionCategory.DateTime, "Returns the difference between two dates.");
        span[8] = Fn("DATEDIFF_BIG", "bigint", BuiltInFunctionCategory.DateTime, "Returns the difference between two dates as a bigint.");
        span[9] = Fn("DATENAME", "nvarchar", BuiltInFunctionCategory.DateTime, "Returns the name of a date part.");
        span[10] = Fn("DATEPART", "int", BuiltInFunctionCategory.DateTime, "Returns an integer representing a date part.");
        span[11] = Fn("DAY", "int", BuiltInFunctionCategory.DateTime, "Returns the day of the month.");
        span[12] = Fn("MONTH", "int", BuiltInFunctionCategory.DateTime, "Returns the month.");
        span[13] = Fn("YEAR", "int", BuiltInFunctionCategory.DateTime, "Returns the year.");
        span[14] = Fn("DATEFROMPARTS", "date", BuiltInFunctionCategory.DateTime, "Creates a date from year, month, and day.");
        span[15] = Fn("DATETIME2FROMPARTS", "datetime2", BuiltInFunctionCategory.DateTime, "Creates a datetime2 from parts.");
        span[16] = Fn("DATETIMEFROMPARTS", "datetime", BuiltInFunctionCategory.DateTime, "Creates a datetime from parts.");
        span[17] = Fn("DATETIMEOFFSETFROMPARTS", "datetimeoffset", BuiltInFunctionCategory.DateTime, "Creates a datetimeoffset from parts.");
        span[18] = Fn("SMALLDATETIMEFROMPARTS", "smalldatetime", BuiltInFunctionCategory.DateTime, "Creates a smalldatetime from parts.");
        span[19] = Fn("TIMEFROMPARTS", "time", BuiltInFunctionCategory.DateTime, "Creates a time from parts.");
        span[20] = Fn("EOMONTH", "date", BuiltInFunctionCategory.DateTime, "Returns the last day of the month.");
        span[21] = Fn("SWITCHOFFSET", "datetimeoffset", BuiltInFunctionCategory.DateTime, "Changes the time zone offset.");
        span[22] = Fn("TODATETIMEOFFSET", "datetimeoffset", BuiltInFunctionCategory.DateTime, "Converts to datetimeoffset.");
        // ISDATE closes the date and time group at index 23, and the string group starts at 24.
        // Keeping the indices unbroken across groups is what keeps every slot filled.
        span[23] = Fn("ISDATE", "int", BuiltInFunctionCategory.DateTime, "Returns 1 if the expression is a valid date.");

        // String functions
        span[24] = Fn("LEN", "int", BuiltInFunctionCategory.String, "Returns the number of characters in a string.");
        span[25] = Fn("DATALENGTH", "int", BuiltInFunctionCategory.String, "Returns the number of bytes in a string.");
        // ReturnType holds one fixed string per entry, so LEFT and the string entries after it
        // report "varchar" whatever the type of their argument.
        span[26] = Fn("LEFT", "varchar", BuiltInFunctionCategory.String, "Returns the left part of a string.");
        span[27] = Fn("RIGHT", "varchar", BuiltInFunctionCategory.String, "Returns the right part of a string.");
        span[28] = Fn("SUBSTRING", "varchar", BuiltInFunctionCategory.String, "Returns part of a string.");
        span[29] = Fn("UPPER", "varchar", BuiltInFunctionCategory.String, "Converts to uppercase.");
        span[30] = Fn("LOWER", "varchar", BuiltInFunctionCategory.String, "Converts to lowercase.");
        span[31] = Fn("LTRIM", "varchar", BuiltInFunctionCategory.String, "Removes leading spaces.");
        span[32] = Fn("RTRIM", "varchar", BuiltInFunctionCategory.String, "Removes trailing spaces.");
        span[33] = Fn("TRIM", "varchar", BuiltInFunctionCategory.String, "Removes leading and trailing spaces.");
        span[34] = Fn("REPLACE", "varchar", BuiltInFunctionCategory.String, "Replaces occurrences of a substring.");
        span[35] = Fn("REPLICATE", "varchar", BuiltInFunctionCategory.String, "Repeats a string a specified number of times.");
        span[36] = Fn("REVERSE", "varchar", BuiltInFunctionCategory.String, "Reverses a string.");
        span[37] = Fn("CHARINDEX", "int", BuiltInFunctionCategory.String, "Returns the position of a substring.");
        span[38] = Fn("PATINDEX", "int", BuiltInFunctionCategory.String, "Returns the position of a pattern.");
        span[39] = Fn("CONCAT", "varchar", BuiltInFunctionCategory.String, "Concatenates strings.");
        span[40] = Fn("CONCAT_WS", "varchar", BuiltInFunctionCategory.String, "Concatenates strings with a separator.");
        // STRING_AGG is filed under String, not Aggregate. Only GetByCategory with String returns
        // it, even though its description calls it an aggregate.
        span[41] = Fn("STRING_AGG", "varchar", BuiltInFunctionCategory.String, "Concatenates values with a separator (aggregate).");
        span[42] = Fn("STUFF", "varchar", BuiltInFunctionCategory.String, "Inserts a string into another string.");
        span[43] = Fn("SPACE", "varchar", BuiltInFunctionCategory.String, "Returns a string of spaces.");
        span[44] = Fn("STR", "varchar", BuiltInFunctionCategory.String, "Converts a number to a string.");
        span[45] = Fn("CHAR", "char", BuiltInFunctionCategory.String, "Returns the character for an ASCII code.");
        span[46] = Fn("ASCII", "int", BuiltInFunctionCategory.String, "Returns the ASCII code of a character.");
        span[47] = Fn("UNICODE", "int", BuiltInFunctionCategory.String, "Returns the Unicode code of a character.");
        span[48] = Fn("NCHAR", "nchar", BuiltInFunctionCategory.String, "Returns the Unicode character.");
        span[49] = Fn("QUOTENAME", "nvarchar", BuiltInFunctionCategory.String, "Returns a string with delimiters for use as an identifier.");
        span[50] = Fn("SOUNDEX", "varchar", BuiltInFunctionCategory.String, "Returns a four-character SOUNDEX code.");
        span[51] = Fn("DIFFERENCE", "int", BuiltInFunctionCategory.String, "Returns the difference between SOUNDEX values.");
        span[52] = Fn("FORMAT", "nvarchar", BuiltInFunctionCategory.String, "Formats a value with the specified format.");
        span[53] = Fn("STRING_ESCAPE", "nvarchar", BuiltInFunctionCategory.String, "Escapes special characters.");
        // Its return type is "table" rather than a scalar type, like the table-valued OPENJSON
        // entry in the JSON group.
        span[54] = Fn("STRING_SPLIT", "table", BuiltInFunctionCategory.String, "Splits a string into rows (table-valued).");
        span[55] = Fn("TRANSLATE", "varchar", BuiltInFunctionCategory.String, "Replaces characters in a string.");

        // Math functions
        span[56] = Fn("ABS", "numeric", BuiltInFunctionCategory.Math, "Returns the absolute value.");
        // Math entries run from 56 to 78, 23 in all. Their return types mix "numeric", "float" and
        // "int", and each is stored exactly as written.
        span[57] = Fn("CEILING", "numeric", BuiltInFunctionCategory.Math, "Returns the smallest integer >= the value.");
        span[58] = Fn("FLOOR", "numeric", BuiltInFunctionCategory.Math, "Returns the largest integer <= the value.");
        span[59] = Fn("ROUND", "numeric", BuiltInFunctionCategory.Math, "Rounds to a specified precision.");
        span[60] = Fn("POWER", "float", BuiltInFunctionCategory.Math, "Returns x raised to the power y.");
        span[61] = Fn("SQRT", "float", BuiltInFunctionCategory.Math, "Returns the square root.");
        span[62] = Fn("SQUARE", "float", BuiltInFunctionCategory.Math, "Returns the square.");
        span[63] = Fn("EXP", "float", BuiltInFunctionCategory.Math, "Returns e raised to a power.");
        span[64] = Fn("LOG", "float", BuiltInFunctionCategory.Math, "Returns the natural logarithm.");
        span[65] = Fn("LOG10", "float", BuiltInFunctionCategory.Math, "Returns the base-10 logarithm.");
        span[66] = Fn("SIGN", "int", BuiltInFunctionCategory.Math, "Returns the sign of a number.");
        span[67] = Fn("PI", "float", BuiltInFunctionCategory.Math, "Returns the value of PI.");
        span[68] = Fn("RAND", "float", BuiltInFunctionCategory.Math, "Returns a random float between 0 and 1.");
        span[69] = Fn("SIN", "float", BuiltInFunctionCategory.Math, "Returns the sine.");
        span[70] = Fn("COS", "float", BuiltInFunctionCategory.Math, "Returns the cosine.");
        span[71] = Fn("TAN", "float", BuiltInFunctionCategory.Math, "Returns the tangent.");
        span[72] = Fn("ASIN", "float", BuiltInFunctionCategory.Math, "Returns the arc sine.");
        span[73] = Fn("ACOS", "float", BuiltInFunctionCategory.Math, "Returns the arc cosine.");
        span[74] = Fn("ATAN", "float", BuiltInFunctionCategory.Math, "Returns the arc tangent.");
        span[75] = Fn("ATN2", "float", BuiltInFunctionCategory.Math, "Returns the arc tangent of y/x.");
        span[76] = Fn("COT", "float", BuiltInFunctionCategory.Math, "Returns the cotangent.");
        span[77] = Fn("DEGREES", "float", BuiltInFunctionCategory.Math, "Converts radians to degrees.");
        span[78] = Fn("RADIANS", "float", BuiltInFunctionCategory.Math, "Converts degrees to radians.");

        // Conversion functions
        span[79] = Fn("CAST", "varies", BuiltInFunctionCategory.Conversion, "Converts an expression to a data type.");
        // All conversion entries, indices 79 to 84, use "varies" as their return type, because the
        // result type comes from the target type named in the call.
        span[80] = Fn("CONVERT", "varies", BuiltInFunctionCategory.Conversion, "Converts an expression to a data type with style.");
        span[81] = Fn("TRY_CAST", "varies", BuiltInFunctionCategory.Conversion, "Returns null if conversion fails.");
        span[82] = Fn("TRY_CONVERT", "varies", BuiltInFunctionCategory.Conversion, "Returns null if conversion fails (with style).");
        span[83] = Fn("PARSE", "varies", BuiltInFunctionCategory.Conversion, "Parses a string to a data type.");
        span[84] = Fn("TRY_PARSE", "varies", BuiltInFunctionCategory.Conversion, "Returns null if parsing fails.");

        // Null functions
        span[85] = Fn("ISNULL", "varies", BuiltInFunctionCategory.Null, "Replaces null with a specified value.");
        // The null-handling group is the three entries 85 to 87, each with return type "varies".
        span[86] = Fn("COALESCE", "varies", BuiltInFunctionCategory.Null, "Returns the first non-null value.");
        span[87] = Fn("NULLIF", "varies", BuiltInFunctionCategory.Null, "Returns null if two values are equal.");

        // Logical functions
        span[88] = Fn("IIF", "varies", BuiltInFunctionCategory.Logical, "Returns one of two values based on a condition.");
        // Logical holds only IIF and CHOOSE, at indices 88 and 89.
        span[89] = Fn("CHOOSE", "varies", BuiltInFunctionCategory.Logical, "Returns the item at the specified index.");

        // Aggregate functions
        span[90] = Fn("COUNT", "int", BuiltInFunctionCategory.Aggregate, "Returns the count of items.");
        // Aggregate entries run from 90 to 102. MIN and MAX use "varies", while the counting
        // entries carry fixed integer types.
        span[91] = Fn("COUNT_BIG", "bigint", BuiltInFunctionCategory.Aggregate, "Returns the count as bigint.");
        span[92] = Fn("SUM", "numeric", BuiltInFunctionCategory.Aggregate, "Returns the sum.");
        span[93] = Fn("AVG", "numeric", BuiltInFunctionCategory.Aggregate, "Returns the average.");
        span[94] = Fn("MIN", "varies", BuiltInFunctionCategory.Aggregate, "Returns the minimum value.");
        span[95] = Fn("MAX", "varies", BuiltInFunctionCategory.Aggregate, "Returns the maximum value.");
        span[96] = Fn("STDEV", "float", BuiltInFunctionCategory.Aggregate, "Returns the statistical standard deviation.");
        span[97] = Fn("STDEVP", "float", BuiltInFunctionCategory.Aggregate, "Returns the population standard deviation.");
        span[98] = Fn("VAR", "float", BuiltInFunctionCategory.Aggregate, "Returns the statistical variance.");
        span[99] = Fn("VARP", "float", BuiltInFunctionCategory.Aggregate, "Returns the population variance.");
        span[100] = Fn("CHECKSUM_AGG", "int", BuiltInFunctionCategory.Aggregate, "Returns the checksum of values.");
        span[101] = Fn("GROUPING", "tinyint", BuiltInFunctionCategory.Aggregate, "Indicates whether a column is aggregated.");
        span[102] = Fn("GROUPING_ID", "int", BuiltInFunctionCategory.Aggregate, "Computes the level of grouping.");

        // System functions
        span[103] = Fn("NEWID", "uniqueidentifier", BuiltInFunctionCategory.System, "Creates a new unique identifier.");
        span[104] = Fn("NEWSEQUENTIALID", "uniqueidentifier", BuiltInFunctionCategory.System, "Creates a sequential unique identifier.");
        // Names such as @@IDENTITY are stored with their @@ prefix. Any comparison of typed text
        // against Name sees those two characters as part of the name.
        span[105] = Fn("@@IDENTITY", "numeric", BuiltInFunctionCategory.System, "Returns the last identity value inserted.");
        span[106] = Fn("SCOPE_IDENTITY", "numeric", BuiltInFunctionCategory.System, "Returns the last identity value in the current scope.");
        span[107] = Fn("IDENT_CURRENT", "numeric", BuiltInFunctionCategory.System, "Returns the current identity value for a table.");
        span[108] = Fn("@@ROWCOUNT", "int", BuiltInFunctionCategory.System, "Returns the number of rows affected.");
        span[109] = Fn("ROWCOUNT_BIG", "bigint", BuiltInFunctionCategory.System, "Returns the number of rows as bigint.");
        span[110] = Fn("@@ERROR", "int", BuiltInFunctionCategory.System, "Returns the error number of the last statement.");
        span[111] = Fn("ERROR_NUMBER", "int", BuiltInFunctionCategory.System, "Returns the error number in a CATCH block.");
        span[112] = Fn("ERROR_MESSAGE", "nvarchar", BuiltInFunctionCategory.System, "Returns the error message in a CATCH block.");
        span[113] = Fn("ERROR_SEVERITY", "int", BuiltInFunctionCategory.System, "Returns the error severity in a CATCH block.");
        span[114] = Fn("ERROR_STATE", "int", BuiltInFunctionCategory.System, "Returns the error state in a CATCH block.");
        span[115] = Fn("ERROR_LINE", "int", BuiltInFunctionCategory.System, "Returns the line number where an error occurred.");
        span[116] = Fn("ERROR_PROCEDURE", "nvarchar", BuiltInFunctionCategory.System, "Returns the name of the procedure where an error occurred.");
        // System is the largest group, indices 103 to 144. It mixes @@ globals with ordinary
        // function names, and all of them come back together when System is requested.
        span[117] = Fn("DB_ID", "int", BuiltInFunctionCategory.System, "Returns the database ID.");
        span[118] = Fn("DB_NAME", "nvarchar", BuiltInFunctionCategory.System, "Returns the database name.");
        span[119] = Fn("OBJECT_ID", "int", BuiltInFunctionCategory.System, "Returns the object ID.");
        span[120] = Fn("OBJECT_NAME", "nvarchar", BuiltInFunctionCategory.System, "Returns the object name.");
        span[121] = Fn("SCHEMA_ID", "int", BuiltInFunctionCategory.System, "Returns the schema ID.");
        span[122] = Fn("SCHEMA_NAME", "nvarchar", BuiltInFunctionCategory.System, "Returns the schema name.");
        span[123] = Fn("TYPE_ID", "int", BuiltInFunctionCategory.System, "Returns the type ID.");
        span[124] = Fn("TYPE_NAME", "nvarchar", BuiltInFunctionCategory.System, "Returns the type name.");
        span[125] = Fn("COL_LENGTH", "smallint", BuiltInFunctionCategory.System, "Returns the column length.");
        span[126] = Fn("COL_NAME", "nvarchar", BuiltInFunctionCategory.System, "Returns the column name.");
        span[127] = Fn("COLUMNPROPERTY", "int", BuiltInFunctionCategory.System, "Returns column property information.");
        span[128] = Fn("DATABASEPROPERTYEX", "sql_variant", BuiltInFunctionCategory.System, "Returns database property information.");
        span[129] = Fn("OBJECTPROPERTY", "int", BuiltInFunctionCategory.System, "Returns object property information.");
        span[130] = Fn("OBJECTPROPERTYEX", "sql_variant", BuiltInFunctionCategory.System, "Returns object property information.");
        span[131] = Fn("SERVERPROPERTY", "sql_variant", BuiltInFunctionCategory.System, "Returns server property information.");
        span[132] = Fn("@@VERSION", "nvarchar", BuiltInFunctionCategory.System, "Returns SQL Server version information.");
        span[133] = Fn("@@SERVERNAME", "nvarchar", BuiltInFunctionCategory.System, "Returns the server name.");
        span[134] = Fn("@@SPID", "smallint", BuiltInFunctionCategory.System, "Returns the session ID.");
        span[135] = Fn("HOST_NAME", "nvarchar", BuiltInFunctionCategory.System, "Returns the workstation name.");
        span[136] = Fn("APP_NAME", "nvarchar", BuiltInFunctionCategory.System, "Returns the application name.");
        span[137] = Fn("SUSER_NAME", "nvarchar", BuiltInFunctionCategory.System, "Returns the login name.");
        span[138] = Fn("SUSER_SNAME", "nvarchar", BuiltInFunctionCategory.System, "Returns the login name for a SID.");
        span[139] = Fn("USER_NAME", "nvarchar", BuiltInFunctionCategory.System, "Returns the database user name.");
        span[140] = Fn("CURRENT_USER", "nvarchar", BuiltInFunctionCategory.System, "Returns the current user.");
        span[141] = Fn("SESSION_USER", "nvarchar", BuiltInFunctionCategory.System, "Returns the session user.");
        span[142] = Fn("SYSTEM_USER", "nvarchar", BuiltInFunctionCategory.System, "Returns the system user.");
        span[143] = Fn("USER", "nvarchar", BuiltInFunctionCategory.System, "Returns the database user.");
        span[144] = Fn("ORIGINAL_LOGIN", "nvarchar", BuiltInFunctionCategory.System, "Returns the original login name.");

        // JSON functions
        span[145] = Fn("JSON_VALUE", "nvarchar", BuiltInFunctionCategory.Json, "Extracts a scalar value from JSON.");
        // JSON entries run from 145 to 150. JSON_PATH_EXISTS is the only entry in the catalogue
        // with return type "bit".
        span[146] = Fn("JSON_QUERY", "nvarchar", BuiltInFunctionCategory.Json, "Extracts an object or array from JSON.");
        span[147] = Fn("JSON_MODIFY", "nvarchar", BuiltInFunctionCategory.Json, "Modifies a value in a JSON string.");
        span[148] = Fn("ISJSON", "int", BuiltInFunctionCategory.Json, "Tests whether a string is valid JSON.");
        span[149] = Fn("JSON_PATH_EXISTS", "bit", BuiltInFunctionCategory.Json, "Tests whether a path exists in JSON.");
        span[150] = Fn("OPENJSON", "table", BuiltInFunctionCategory.Json, "Parses JSON text and returns objects (table-valued).");

        // Security functions
        span[151] = Fn("HAS_DBACCESS", "int", BuiltInFunctionCategory.Security, "Returns 1 if user has database access.");
        // Security entries are 151 to 157. SUSER_ID and USER_ID sit here, while SUSER_NAME and
        // USER_NAME are in the System group, so the two halves of each pair come back from
        // different categories.
        span[152] = Fn("HAS_PERMS_BY_NAME", "int", BuiltInFunctionCategory.Security, "Returns 1 if user has permission.");
        span[153] = Fn("IS_MEMBER", "int", BuiltInFunctionCategory.Security, "Returns 1 if user is a member of a role.");
        span[154] = Fn("IS_ROLEMEMBER", "int", BuiltInFunctionCategory.Security, "Returns 1 if user is a member of a database role.");
        span[155] = Fn("IS_SRVROLEMEMBER", "int", BuiltInFunctionCategory.Security, "Returns 1 if user is a member of a server role.");
        span[156] = Fn("SUSER_ID", "int", BuiltInFunctionCategory.Security, "Returns the login ID.");
        span[157] = Fn("USER_ID", "int", BuiltInFunctionCategory.Security, "Returns the database user ID.");

        // Ranking functions
        span[158] = Fn("ROW_NUMBER", "bigint", BuiltInFunctionCategory.Ranking, "Returns a sequential row number.");
        // Ranking, indices 158 to 169, also holds offset and distribution functions such as LAG,
        // LEAD and PERCENTILE_CONT. They are returned only when the Ranking category is requested.
        span[159] = Fn("RANK", "bigint", BuiltInFunctionCategory.Ranking, "Returns the rank with gaps.");
        span[160] = Fn("DENSE_RANK", "bigint", BuiltInFunctionCategory.Ranking, "Returns the rank without gaps.");
        span[161] = Fn("NTILE", "bigint", BuiltInFunctionCategory.Ranking, "Distributes rows into groups.");
        span[162] = Fn("LAG", "varies", BuiltInFunctionCategory.Ranking, "Accesses a previous row.");
        span[163] = Fn("LEAD", "varies", BuiltInFunctionCategory.Ranking, "Accesses a subsequent row.");
        span[164] = Fn("FIRST_VALUE", "varies", BuiltInFunctionCategory.Ranking, "Returns the first value in a partition.");
        span[165] = Fn("LAST_VALUE", "varies", BuiltInFunctionCategory.Ranking, "Returns the last value in a partition.");
        span[166] = Fn("CUME_DIST", "float", BuiltInFunctionCategory.Ranking, "Returns the cumulative distribution.");
        span[167] = Fn("PERCENT_RANK", "float", BuiltInFunctionCategory.Ranking, "Returns the relative rank.");
        span[168] = Fn("PERCENTILE_CONT", "float", BuiltInFunctionCategory.Ranking, "Returns a percentile (continuous).");
        span[169] = Fn("PERCENTILE_DISC", "varies", BuiltInFunctionCategory.Ranking, "Returns a percentile (discrete).");

        // Other functions
        span[170] = Fn("CHECKSUM", "int", BuiltInFunctionCategory.Other, "Returns the checksum value.");
        // The last seven entries, 170 to 176, fill the final slots. DECRYPTBYKEY at 176 must stay
        // the highest index while count is 177.
        span[171] = Fn("BINARY_CHECKSUM", "int", BuiltInFunctionCategory.Other, "Returns the binary checksum.");
        span[172] = Fn("HASHBYTES", "varbinary", BuiltInFunctionCategory.Other, "Returns a hash of the input.");
        span[173] = Fn("COMPRESS", "varbinary", BuiltInFunctionCategory.Other, "Compresses the input.");
        span[174] = Fn("DECOMPRESS", "varbinary", BuiltInFunctionCategory.Other, "Decompresses the input.");
        span[175] = Fn("ENCRYPTBYKEY", "varbinary", BuiltInFunctionCategory.Other, "Encrypts data with a symmetric key.");
        span[176] = Fn("DECRYPTBYKEY", "varbinary", BuiltInFunctionCategory.Other, "Decrypts data with a symmetric key.");

        // Count is already 177 from SetCount, and every slot has been written through the span.
        // The list is returned as it is and becomes the shared catalogue.
        return items;
    }
}
