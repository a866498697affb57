/*
 * Holds one fixed, in-memory list of SQL function descriptors and hands it out through a single
 * shared provider object. During type initialization the runtime first creates the singleton and
 * then builds the list by calling the private factory, which turns each catalogue row into a
 * descriptor through the small helper. Callers either receive that one list whole or get a freshly
 * filtered copy for one category. Nothing changes after initialization, so every call sees the
 * same entries in the same order, and no database or network is read at any point.
 */
using System.Collections.Generic;
using System.Linq;
using SqlParser.Completion;

namespace SqlParser.Providers.MySQL;

/// <summary>
/// Sealed and internal, so no subclass can replace or extend the catalogue. Callers reach it only
/// through the static Instance property, because the constructor is private. All of its data lives
/// in static members. The instance carries no fields of its own, so its methods behave identically
/// no matter how many references to Instance exist. Its static members are initialized in the order
/// they are written: Instance first and _allFunctions last.
/// </summary>
internal sealed class MySQLBuiltInFunctionsProvider : IBuiltInFunctionsProvider
{
    /// <summary>
    /// The single shared object. It is created by the type's static initializer, which the runtime
    /// runs exactly once before any static member is first used. Concurrent first callers therefore
    /// all receive the same object, with no locking needed in this class. Because the provider
    /// keeps no per-instance state, handing everyone this one object is enough.
    /// </summary>
    public static MySQLBuiltInFunctionsProvider Instance { get; } = new();

    /// <summary>
    /// Private and empty, so Instance stays the only object of this type. The constructor runs
    /// while Instance is being initialized, which happens before _allFunctions is assigned further
    /// down the class. It must therefore not read _allFunctions, directly or through GetAll or
    /// GetByCategory. At that moment the field is still null, and such a read would fail or return
    /// null.
    /// </summary>
    private MySQLBuiltInFunctionsProvider()
    {
    }

    /// <summary>
    /// A fixed label with no backing field: every read returns the same string literal, and nothing
    /// in this class compares against it or depends on it.
    /// </summary>
    public string DialectName => "MySQL";

    /// <summary>
    /// Returns the one shared catalogue object itself rather than a copy, so repeated calls
    /// allocate nothing and return reference-equal results. Entries come back in exactly the order
    /// written in CreateFunctions. They are grouped by the section headings and mostly alphabetical
    /// within a section, but the whole list is not sorted. For example, the last section puts
    /// ANY_VALUE after SHA2, and AES_DECRYPT comes after the system entries such as VERSION. A
    /// caller that needs alphabetical suggestions must sort the result itself.
    /// </summary>
    public IReadOnlyList<BuiltInFunctionInfo> GetAll() => _allFunctions;

    /// <summary>
    /// Scans every entry in a linear pass, keeps those whose Category equals the argument, and
    /// copies them into a new List on each call, preserving catalogue order. Matching looks only at
    /// the category stored on each entry, never at the section headings or at name prefixes. So
    /// GetByCategory(Json) skips JSON_ARRAYAGG and JSON_OBJECTAGG, which are tagged Aggregate.
    /// GetByCategory(Logical) returns only IF, although IF sits under the null/conditional heading.
    /// GetByCategory(Null) returns COALESCE, IFNULL, NULLIF and ISNULL, in that order. A category
    /// that no entry uses, or an undefined enum value, gives an empty list, not null or an
    /// exception.
    /// </summary>
    public IReadOnlyList<BuiltInFunctionInfo> GetByCategory(BuiltInFunctionCategory category) => _allFunctions.Where(f => f.Category == category).ToList();

    /// <summary>
    /// Called once, from the _allFunctions initializer. It builds the catalogue as a List through a
    /// collection expression, one Fn call per row, in the written order, and that order is what
    /// GetAll and GetByCategory report. The headings are only visual grouping, so moving a row
    /// between sections changes its position but not its category. Nothing rejects duplicate names:
    /// a second row with an existing name makes both entries appear in results. ReturnType is free
    /// text, not a parsed type. Most rows give INT, VARCHAR and similar names, some use two words
    /// such as BIGINT UNSIGNED, and rows whose result depends on the arguments, such as MAX or LAG,
    /// say varies.
    /// </summary>
    private static List<BuiltInFunctionInfo> CreateFunctions() =>
    [
        // === String Functions ===
        Fn("ASCII", "INT", BuiltInFunctionCategory.String, "Returns ASCII value of leftmost character."),
        Fn("BIN", "VARCHAR", BuiltInFunctionCategory.String, "Returns binary string representation."),
        Fn("BIT_LENGTH", "BIGINT", BuiltInFunctionCategory.String, "Returns length of string in bits."),
        Fn("CHAR", "VARCHAR", BuiltInFunctionCategory.String, "Returns character for each integer passed."),
        Fn("CHAR_LENGTH", "INT", BuiltInFunctionCategory.String, "Returns number of characters in string."),
        Fn("CHARACTER_LENGTH", "INT", BuiltInFunctionCategory.String, "Synonym for CHAR_LENGTH."),
        Fn("CONCAT", "VARCHAR", BuiltInFunctionCategory.String, "Concatenates strings."),
        Fn("CONCAT_WS", "VARCHAR", BuiltInFunctionCategory.String, "Concatenates with separator."),
        Fn("ELT", "VARCHAR", BuiltInFunctionCategory.String, "Returns string at index number."),
        Fn("EXPORT_SET", "VARCHAR", BuiltInFunctionCategory.String, "Returns string representing bits in value."),
        Fn("FIELD", "INT", BuiltInFunctionCategory.String, "Returns index of first argument in subsequent arguments."),
        Fn("FIND_IN_SET", "INT", BuiltInFunctionCategory.String, "Returns position of string in comma-separated list."),
        Fn("FORMAT", "VARCHAR", BuiltInFunctionCategory.String, "Formats number with commas and decimals."),
        Fn("FROM_BASE64", "VARBINARY", BuiltInFunctionCategory.String, "Decodes base64-encoded string."),
        Fn("HEX", "VARCHAR", BuiltInFunctionCategory.String, "Returns hexadecimal representation."),
        Fn("INSERT", "VARCHAR", BuiltInFunctionCategory.String, "Inserts substring at specified position."),
        Fn("INSTR", "INT", BuiltInFunctionCategory.String, "Returns position of first occurrence of substring."),
        Fn("LCASE", "VARCHAR", BuiltInFunctionCategory.String, "Synonym for LOWER."),
        Fn("LEFT", "VARCHAR", BuiltInFunctionCategory.String, "Returns leftmost characters."),
        Fn("LENGTH", "INT", BuiltInFunctionCategory.String, "Returns length of string in bytes."),
        Fn("LOAD_FILE", "LONGTEXT", BuiltInFunctionCategory.String, "Loads named file."),
        Fn("LOCATE", "INT", BuiltInFunctionCategory.String, "Returns position of first occurrence of substring."),
        Fn("LOWER", "VARCHAR", BuiltInFunctionCategory.String, "Converts to lowercase."),
        Fn("LPAD", "VARCHAR", BuiltInFunctionCategory.String, "Pads string on left."),
        Fn("LTRIM", "VARCHAR", BuiltInFunctionCategory.String, "Removes leading spaces."),
        Fn("MAKE_SET", "VARCHAR", BuiltInFunctionCategory.String, "Returns set of comma-separated strings."),
        Fn("MID", "VARCHAR", BuiltInFunctionCategory.String, "Returns substring starting from specified position."),
        Fn("OCT", "VARCHAR", BuiltInFunctionCategory.String, "Returns octal representation."),
        Fn("OCTET_LENGTH", "INT", BuiltInFunctionCategory.String, "Synonym for LENGTH."),
        Fn("ORD", "INT", BuiltInFunctionCategory.String, "Returns character code for leftmost character."),
        Fn("POSITION", "INT", BuiltInFunctionCategory.String, "Synonym for LOCATE."),
        Fn("QUOTE", "VARCHAR", BuiltInFunctionCategory.String, "Escapes argument for use in SQL statement."),
        Fn("REPEAT", "VARCHAR", BuiltInFunctionCategory.String, "Repeats string specified number of times."),
        Fn("REPLACE", "VARCHAR", BuiltInFunctionCategory.String, "Replaces occurrences of substring."),
        Fn("REVERSE", "VARCHAR", BuiltInFunctionCategory.String, "Reverses characters in string."),
        Fn("RIGHT", "VARCHAR", BuiltInFunctionCategory.String, "Returns rightmost characters."),
        Fn("RPAD", "VARCHAR", BuiltInFunctionCategory.String, "Pads string on right."),
        Fn("RTRIM", "VARCHAR", BuiltInFunctionCategory.String, "Removes trailing spaces."),
        Fn("SOUNDEX", "VARCHAR", BuiltInFunctionCategory.String, "Returns soundex string."),
        Fn("SPACE", "VARCHAR", BuiltInFunctionCategory.String, "Returns string of specified number of spaces."),
        Fn("STRCMP", "INT", BuiltInFunctionCategory.String, "Compares two strings."),
        Fn("SUBSTR", "VARCHAR", BuiltInFunctionCategory.String, "Returns substring."),
        Fn("SUBSTRING", "VARCHAR", BuiltInFunctionCategory.String, "Returns substring."),
        Fn("SUBSTRING_INDEX", "VARCHAR", BuiltInFunctionCategory.String, "Returns substring before specified delimiter."),
        Fn("TO_BASE64", "VARCHAR", BuiltInFunctionCategory.String, "Encodes string as base64."),
        Fn("TRIM", "VARCHAR", BuiltInFunctionCategory.String, "Removes leading and trailing spaces."),
        Fn("UCASE", "VARCHAR", BuiltInFunctionCategory.String, "Synonym for UPPER."),
        Fn("UNHEX", "VARBINARY", BuiltInFunctionCategory.String, "Converts hexadecimal to string."),
        Fn("UPPER", "VARCHAR", BuiltInFunctionCategory.String, "Converts to uppercase."),
        Fn("WEIGHT_STRING", "VARBINARY", BuiltInFunctionCategory.String, "Returns weight string for input string."),

        // === Math Functions ===
        Fn("ABS", "DOUBLE", BuiltInFunctionCategory.Math, "Returns absolute value."),
        Fn("ACOS", "DOUBLE", BuiltInFunctionCategory.Math, "Returns arc cosine."),
        Fn("ASIN", "DOUBLE", BuiltInFunctionCategory.Math, "Returns arc sine."),
        Fn("ATAN", "DOUBLE", BuiltInFunctionCategory.Math, "Returns arc tangent."),
        Fn("ATAN2", "DOUBLE", BuiltInFunctionCategory.Math, "Returns arc tangent of two arguments."),
        Fn("CEIL", "BIGINT", BuiltInFunctionCategory.Math, "Returns smallest integer not less than argument."),
        Fn("CEILING", "BIGINT", BuiltInFunctionCategory.Math, "Returns smallest integer not less than argument."),
        Fn("CONV", "VARCHAR", BuiltInFunctionCategory.Math, "Converts numbers between bases."),
        Fn("COS", "DOUBLE", BuiltInFunctionCategory.Math, "Returns cosine."),
        Fn("COT", "DOUBLE", BuiltInFunctionCategory.Math, "Returns cotangent."),
        Fn("CRC32", "BIGINT UNSIGNED", BuiltInFunctionCategory.Math, "Computes cyclic redundancy check value."),
        Fn("DEGREES", "DOUBLE", BuiltInFunctionCategory.Math, "Converts radians to degrees."),
        Fn("EXP", "DOUBLE", BuiltInFunctionCategory.Math, "Returns e raised to power of argument."),
        Fn("FLOOR", "BIGINT", BuiltInFunctionCategory.Math, "Returns largest integer not greater than argument."),
        Fn("LN", "DOUBLE", BuiltInFunctionCategory.Math, "Returns natural logarithm."),
        Fn("LOG", "DOUBLE", BuiltInFunctionCategory.Math, "Returns natural logarithm (or log to specified base)."),
        Fn("LOG10", "DOUBLE", BuiltInFunctionCategory.Math, "Returns base-10 logarithm."),
        Fn("LOG2", "DOUBLE", BuiltInFunctionCategory.Math, "Returns base-2 logarithm."),
        Fn("MOD", "DOUBLE", BuiltInFunctionCategory.Math, "Returns remainder."),
        Fn("PI", "DOUBLE", BuiltInFunctionCategory.Math, "Returns value of pi."),
        Fn("POW", "DOUBLE", BuiltInFunctionCategory.Math, "Returns argument raised to specified power."),
        Fn("POWER", "DOUBLE", BuiltInFunctionCategory.Math, "Returns argument raised to specified power."),
        Fn("RADIANS", "DOUBLE", BuiltInFunctionCategory.Math, "Converts degrees to radians."),
        Fn("RAND", "DOUBLE", BuiltInFunctionCategory.Math, "Returns random floating-point value."),
        Fn("ROUND", "DOUBLE", BuiltInFunctionCategory.Math, "Rounds argument."),
        Fn("SIGN", "INT", BuiltInFunctionCategory.Math, "Returns sign of argument."),
        Fn("SIN", "DOUBLE", BuiltInFunctionCategory.Math, "Returns sine."),
        Fn("SQRT", "DOUBLE", BuiltInFunctionCategory.Math, "Returns square root."),
        Fn("TAN", "DOUBLE", BuiltInFunctionCategory.Math, "Returns tangent."),
        Fn("TRUNCATE", "DOUBLE", BuiltInFunctionCategory.Math, "Truncates to specified decimal places."),

        // === Date/Time Functions ===
        Fn("ADDDATE", "DATE", BuiltInFunctionCategory.DateTime, "Adds time values to date value."),
        Fn("ADDTIME", "TIME", BuiltInFunctionCategory.DateTime, "Adds time."),
        Fn("CONVERT_TZ", "DATETIME", BuiltInFunctionCategory.DateTime, "Converts between time zones."),
        Fn("CURDATE", "DATE", BuiltInFunctionCategory.DateTime, "Returns current date."),
        Fn("CURRENT_DATE", "DATE", BuiltInFunctionCategory.DateTime, "Synonym for CURDATE."),
        Fn("CURRENT_TIME", "TIME", BuiltInFunctionCategory.DateTime, "Synonym for CURTIME."),
        Fn("CURRENT_TIMESTAMP", "DATETIME", BuiltInFunctionCategory.DateTime, "Synonym for NOW."),
        Fn("CURTIME", "TIME", BuiltInFunctionCategory.DateTime, "Returns current time."),
        Fn("DATE", "DATE", BuiltInFunctionCategory.DateTime, "Extracts date part."),
        Fn("DATE_ADD", "DATE", BuiltInFunctionCategory.DateTime, "Adds time values to date value."),
        Fn("DATE_FORMAT", "VARCHAR", BuiltInFunctionCategory.DateTime, "Formats date as specified."),
        Fn("DATE_SUB", "DATE", BuiltInFunctionCategory.DateTime, "Subtracts time values from date."),
        Fn("DATEDIFF", "INT", BuiltInFunctionCategory.DateTime, "Returns difference between dates in days."),
        Fn("DAY", "INT", BuiltInFunctionCategory.DateTime, "Synonym for DAYOFMONTH."),
        Fn("DAYNAME", "VARCHAR", BuiltInFunctionCategory.DateTime, "Returns name of weekday."),
        Fn("DAYOFMONTH", "INT", BuiltInFunctionCategory.DateTime, "Returns day of month (1-31)."),
        Fn("DAYOFWEEK", "INT", BuiltInFunctionCategory.DateTime, "Returns weekday index (1=Sunday)."),
        Fn("DAYOFYEAR", "INT", BuiltInFunctionCategory.DateTime, "Returns day of year (1-366)."),
        Fn("EXTRACT", "INT", BuiltInFunctionCategory.DateTime, "Extracts part of date."),
        Fn("FROM_DAYS", "DATE", BuiltInFunctionCategory.DateTime, "Converts day number to date."),
        Fn("FROM_UNIXTIME", "DATETIME", BuiltInFunctionCategory.DateTime, "Formats Unix timestamp as date."),
        Fn("GET_FORMAT", "VARCHAR", BuiltInFunctionCategory.DateTime, "Returns date format string."),
        Fn("HOUR", "INT", BuiltInFunctionCategory.DateTime, "Returns hour (0-23)."),
        Fn("LAST_DAY", "DATE", BuiltInFunctionCategory.DateTime, "Returns last day of month."),
        Fn("LOCALTIME", "DATETIME", BuiltInFunctionCategory.DateTime, "Synonym for NOW."),
        Fn("LOCALTIMESTAMP", "DATETIME", BuiltInFunctionCategory.DateTime, "Synonym for NOW."),
        Fn("MAKEDATE", "DATE", BuiltInFunctionCategory.DateTime, "Creates date from year and day of year."),
        Fn("MAKETIME", "TIME", BuiltInFunctionCategory.DateTime, "Creates time from hour, minute, second."),
        Fn("MICROSECOND", "INT", BuiltInFunctionCategory.DateTime, "Returns microseconds (0-999999)."),
        Fn("MINUTE", "INT", BuiltInFunctionCategory.DateTime, "Returns minute (0-59)."),
        Fn("MONTH", "INT", BuiltInFunctionCategory.DateTime, "Returns month (1-12)."),
        Fn("MONTHNAME", "VARCHAR", BuiltInFunctionCategory.DateTime, "Returns name of month."),
        Fn("NOW", "DATETIME", BuiltInFunctionCategory.DateTime, "Returns current date and time."),
        Fn("PERIOD_ADD", "INT", BuiltInFunctionCategory.DateTime, "Adds months to period."),
        Fn("PERIOD_DIFF", "INT", BuiltInFunctionCategory.DateTime, "Returns months between periods."),
        Fn("QUARTER", "INT", BuiltInFunctionCategory.DateTime, "Returns quarter (1-4)."),
        Fn("SEC_TO_TIME", "TIME", BuiltInFunctionCategory.DateTime, "Converts seconds to time."),
        Fn("SECOND", "INT", BuiltInFunctionCategory.DateTime, "Returns second (0-59)."),
        Fn("STR_TO_DATE", "DATE", BuiltInFunctionCategory.DateTime, "Converts string to date."),
        Fn("SUBDATE", "DATE", BuiltInFunctionCategory.DateTime, "Subtracts time values from date."),
        Fn("SUBTIME", "TIME", BuiltInFunctionCategory.DateTime, "Subtracts time."),
        Fn("SYSDATE", "DATETIME", BuiltInFunctionCategory.DateTime, "Returns time at which function executes."),
        Fn("TIME", "TIME", BuiltInFunctionCategory.DateTime, "Extracts time part."),
        Fn("TIME_FORMAT", "VARCHAR", BuiltInFunctionCategory.DateTime, "Formats time."),
        Fn("TIME_TO_SEC", "INT", BuiltInFunctionCategory.DateTime, "Converts time to seconds."),
        Fn("TIMEDIFF", "TIME", BuiltInFunctionCategory.DateTime, "Returns difference between times."),
        Fn("TIMESTAMP", "DATETIME", BuiltInFunctionCategory.DateTime, "Returns datetime argument or adds time to date."),
        Fn("TIMESTAMPADD", "DATETIME", BuiltInFunctionCategory.DateTime, "Adds interval to datetime."),
        Fn("TIMESTAMPDIFF", "BIGINT", BuiltInFunctionCategory.DateTime, "Returns difference between datetimes."),
        Fn("TO_DAYS", "INT", BuiltInFunctionCategory.DateTime, "Converts date to day number."),
        Fn("TO_SECONDS", "BIGINT", BuiltInFunctionCategory.DateTime, "Converts date/datetime to seconds since year 0."),
        Fn("UNIX_TIMESTAMP", "BIGINT", BuiltInFunctionCategory.DateTime, "Returns Unix timestamp."),
        Fn("UTC_DATE", "DATE", BuiltInFunctionCategory.DateTime, "Returns current UTC date."),
        Fn("UTC_TIME", "TIME", BuiltInFunctionCategory.DateTime, "Returns current UTC time."),
        Fn("UTC_TIMESTAMP", "DATETIME", BuiltInFunctionCategory.DateTime, "Returns current UTC datetime."),
        Fn("WEEK", "INT", BuiltInFunctionCategory.DateTime, "Returns week number."),
        Fn("WEEKDAY", "INT", BuiltInFunctionCategory.DateTime, "Returns weekday index (0=Monday)."),
        Fn("WEEKOFYEAR", "INT", BuiltInFunctionCategory.DateTime, "Returns calendar week (1-53)."),
        Fn("YEAR", "INT", BuiltInFunctionCategory.DateTime, "Returns year."),
        Fn("YEARWEEK", "INT", BuiltInFunctionCategory.DateTime, "Returns year and week."),

        // === Aggregate Functions ===
        Fn("AVG", "DOUBLE", BuiltInFunctionCategory.Aggregate, "Returns average value."),
        Fn("BIT_AND", "BIGINT UNSIGNED", BuiltInFunctionCategory.Aggregate, "Returns bitwise AND."),
        Fn("BIT_OR", "BIGINT UNSIGNED", BuiltInFunctionCategory.Aggregate, "Returns bitwise OR."),
        Fn("BIT_XOR", "BIGINT UNSIGNED", BuiltInFunctionCategory.Aggregate, "Returns bitwise XOR."),
        Fn("COUNT", "BIGINT", BuiltInFunctionCategory.Aggregate, "Returns count of rows."),
        Fn("GROUP_CONCAT", "VARCHAR", BuiltInFunctionCategory.Aggregate, "Returns concatenated string."),
        Fn("JSON_ARRAYAGG", "JSON", BuiltInFunctionCategory.Aggregate, "Returns result set as JSON array."),
        Fn("JSON_OBJECTAGG", "JSON", BuiltInFunctionCategory.Aggregate, "Returns result set as JSON object."),
        Fn("MAX", "varies", BuiltInFunctionCategory.Aggregate, "Returns maximum value."),
        Fn("MIN", "varies", BuiltInFunctionCategory.Aggregate, "Returns minimum value."),
        Fn("STD", "DOUBLE", BuiltInFunctionCategory.Aggregate, "Returns population standard deviation."),
        Fn("STDDEV", "DOUBLE", BuiltInFunctionCategory.Aggregate, "Returns population standard deviation."),
        Fn("STDDEV_POP", "DOUBLE", BuiltInFunctionCategory.Aggregate, "Returns population standard deviation."),
        Fn("STDDEV_SAMP", "DOUBLE", BuiltInFunctionCategory.Aggregate, "Returns sample standard deviation."),
        Fn("SUM", "DOUBLE", BuiltInFunctionCategory.Aggregate, "Returns sum."),
        Fn("VAR_POP", "DOUBLE", BuiltInFunctionCategory.Aggregate, "Returns population variance."),
        Fn("VAR_SAMP", "DOUBLE", BuiltInFunctionCategory.Aggregate, "Returns sample variance."),
        Fn("VARIANCE", "DOUBLE", BuiltInFunctionCategory.Aggregate, "Returns population variance."),

        // === Window/Ranking Functions ===
        Fn("CUME_DIST", "DOUBLE", BuiltInFunctionCategory.Ranking, "Returns cumulative distribution."),
        Fn("DENSE_RANK", "BIGINT", BuiltInFunctionCategory.Ranking, "Returns rank without gaps."),
        Fn("FIRST_VALUE", "varies", BuiltInFunctionCategory.Ranking, "Returns first value in window frame."),
        Fn("LAG", "varies", BuiltInFunctionCategory.Ranking, "Returns value from previous row."),
        Fn("LAST_VALUE", "varies", BuiltInFunctionCategory.Ranking, "Returns last value in window frame."),
        Fn("LEAD", "varies", BuiltInFunctionCategory.Ranking, "Returns value from following row."),
        Fn("NTH_VALUE", "varies", BuiltInFunctionCategory.Ranking, "Returns Nth value in window frame."),
        Fn("NTILE", "BIGINT", BuiltInFunctionCategory.Ranking, "Divides partition into N buckets."),
        Fn("PERCENT_RANK", "DOUBLE", BuiltInFunctionCategory.Ranking, "Returns percentage rank."),
        Fn("RANK", "BIGINT", BuiltInFunctionCategory.Ranking, "Returns rank with gaps."),
        Fn("ROW_NUMBER", "BIGINT", BuiltInFunctionCategory.Ranking, "Returns row number."),

        // === Null/Conditional Functions ===
        Fn("COALESCE", "varies", BuiltInFunctionCategory.Null, "Returns first non-NULL argument."),
        Fn("IF", "varies", BuiltInFunctionCategory.Logical, "Returns value based on condition."),
        Fn("IFNULL", "varies", BuiltInFunctionCategory.Null, "Returns second argument if first is NULL."),
        Fn("NULLIF", "varies", BuiltInFunctionCategory.Null, "Returns NULL if arguments are equal."),
        Fn("ISNULL", "INT", BuiltInFunctionCategory.Null, "Tests whether argument is NULL."),

        // === Conversion Functions ===
        Fn("CAST", "varies", BuiltInFunctionCategory.Conversion, "Casts value as specified type."),
        Fn("CONVERT", "varies", BuiltInFunctionCategory.Conversion, "Converts value between character sets."),
        Fn("BINARY", "VARBINARY", BuiltInFunctionCategory.Conversion, "Casts to binary string."),

        // === JSON Functions ===
        Fn("JSON_ARRAY", "JSON", BuiltInFunctionCategory.Json, "Creates JSON array."),
        Fn("JSON_ARRAY_APPEND", "JSON", BuiltInFunctionCategory.Json, "Appends to JSON array."),
        Fn("JSON_ARRAY_INSERT", "JSON", BuiltInFunctionCategory.Json, "Inserts into JSON array."),
        Fn("JSON_CONTAINS", "INT", BuiltInFunctionCategory.Json, "Tests if JSON contains specific value."),
        Fn("JSON_CONTAINS_PATH", "INT", BuiltInFunctionCategory.Json, "Tests if JSON contains path."),
        Fn("JSON_DEPTH", "INT", BuiltInFunctionCategory.Json, "Returns maximum depth of JSON."),
        Fn("JSON_EXTRACT", "JSON", BuiltInFunctionCategory.Json, "Extracts data from JSON."),
        Fn("JSON_INSERT", "JSON", BuiltInFunctionCategory.Json, "Inserts data into JSON."),
        Fn("JSON_KEYS", "JSON", BuiltInFunctionCategory.Json, "Returns keys from JSON object."),
        Fn("JSON_LENGTH", "INT", BuiltInFunctionCategory.Json, "Returns number of elements in JSON."),
        Fn("JSON_MERGE", "JSON", BuiltInFunctionCategory.Json, "Merges JSON documents (deprecated)."),
        Fn("JSON_MERGE_PATCH", "JSON", BuiltInFunctionCategory.Json, "Merges JSON documents, replacing duplicates."),
        Fn("JSON_MERGE_PRESERVE", "JSON", BuiltInFunctionCategory.Json, "Merges JSON documents, preserving all values."),
        Fn("JSON_OBJECT", "JSON", BuiltInFunctionCategory.Json, "Creates JSON object."),
        Fn("JSON_OVERLAPS", "INT", BuiltInFunctionCategory.Json, "Tests if two JSONs have common elements."),
        Fn("JSON_PRETTY", "VARCHAR", BuiltInFunctionCategory.Json, "Formats JSON for readability."),
        Fn("JSON_QUOTE", "VARCHAR", BuiltInFunctionCategory.Json, "Quotes JSON string."),
        Fn("JSON_REMOVE", "JSON", BuiltInFunctionCategory.Json, "Removes data from JSON."),
        Fn("JSON_REPLACE", "JSON", BuiltInFunctionCategory.Json, "Replaces values in JSON."),
        Fn("JSON_SCHEMA_VALID", "INT", BuiltInFunctionCategory.Json, "Validates JSON against schema."),
        Fn("JSON_SCHEMA_VALIDATION_REPORT", "VARCHAR", BuiltInFunctionCategory.Json, "Returns validation report."),
        Fn("JSON_SEARCH", "VARCHAR", BuiltInFunctionCategory.Json, "Searches for value in JSON."),
        Fn("JSON_SET", "JSON", BuiltInFunctionCategory.Json, "Sets data in JSON."),
        Fn("JSON_STORAGE_FREE", "INT", BuiltInFunctionCategory.Json, "Returns free space in JSON column."),
        Fn("JSON_STORAGE_SIZE", "INT", BuiltInFunctionCategory.Json, "Returns storage size of JSON."),
        Fn("JSON_TABLE", "TABLE", BuiltInFunctionCategory.Json, "Returns JSON data as relational table."),
        Fn("JSON_TYPE", "VARCHAR", BuiltInFunctionCategory.Json, "Returns type of JSON value."),
        Fn("JSON_UNQUOTE", "VARCHAR", BuiltInFunctionCategory.Json, "Unquotes JSON value."),
        Fn("JSON_VALID", "INT", BuiltInFunctionCategory.Json, "Tests if argument is valid JSON."),
        Fn("JSON_VALUE", "VARCHAR", BuiltInFunctionCategory.Json, "Extracts scalar value from JSON."),

        // === System Functions ===
        Fn("BENCHMARK", "INT", BuiltInFunctionCategory.System, "Repeatedly executes expression."),
        Fn("CHARSET", "VARCHAR", BuiltInFunctionCategory.System, "Returns character set of argument."),
        Fn("COERCIBILITY", "INT", BuiltInFunctionCategory.System, "Returns collation coercibility value."),
        Fn("COLLATION", "VARCHAR", BuiltInFunctionCategory.System, "Returns collation of argument."),
        Fn("CONNECTION_ID", "BIGINT", BuiltInFunctionCategory.System, "Returns connection ID."),
        Fn("CURRENT_ROLE", "VARCHAR", BuiltInFunctionCategory.System, "Returns current active roles."),
        Fn("CURRENT_USER", "VARCHAR", BuiltInFunctionCategory.System, "Returns authenticated user name."),
        Fn("DATABASE", "VARCHAR", BuiltInFunctionCategory.System, "Returns default database name."),
        Fn("FOUND_ROWS", "BIGINT", BuiltInFunctionCategory.System, "Returns rows found by previous query with SQL_CALC_FOUND_ROWS."),
        Fn("LAST_INSERT_ID", "BIGINT UNSIGNED", BuiltInFunctionCategory.System, "Returns last AUTO_INCREMENT value."),
        Fn("ROW_COUNT", "BIGINT", BuiltInFunctionCategory.System, "Returns rows affected by previous statement."),
        Fn("SCHEMA", "VARCHAR", BuiltInFunctionCategory.System, "Synonym for DATABASE."),
        Fn("SESSION_USER", "VARCHAR", BuiltInFunctionCategory.System, "Synonym for USER."),
        Fn("SYSTEM_USER", "VARCHAR", BuiltInFunctionCategory.System, "Synonym for USER."),
        Fn("USER", "VARCHAR", BuiltInFunctionCategory.System, "Returns current user name."),
        Fn("VERSION", "VARCHAR", BuiltInFunctionCategory.System, "Returns MySQL server version."),

        // === Other Functions ===
        Fn("AES_DECRYPT", "VARBINARY", BuiltInFunctionCategory.Other, "Decrypts using AES."),
        Fn("AES_ENCRYPT", "VARBINARY", BuiltInFunctionCategory.Other, "Encrypts using AES."),
        Fn("MD5", "VARCHAR", BuiltInFunctionCategory.Other, "Returns MD5 checksum."),
        Fn("RANDOM_BYTES", "VARBINARY", BuiltInFunctionCategory.Other, "Returns random bytes."),
        Fn("SHA1", "VARCHAR", BuiltInFunctionCategory.Other, "Returns SHA-1 hash."),
        Fn("SHA2", "VARCHAR", BuiltInFunctionCategory.Other, "Returns SHA-2 hash."),
        Fn("ANY_VALUE", "varies", BuiltInFunctionCategory.Other, "Suppresses ONLY_FULL_GROUP_BY rejection."),
        Fn("BIN_TO_UUID", "VARCHAR", BuiltInFunctionCategory.Other, "Converts binary UUID to string."),
        Fn("DEFAULT", "varies", BuiltInFunctionCategory.Other, "Returns default value of column."),
        Fn("GREATEST", "varies", BuiltInFunctionCategory.Other, "Returns largest argument."),
        Fn("INET_ATON", "BIGINT UNSIGNED", BuiltInFunctionCategory.Other, "Converts IP address to integer."),
        Fn("INET_NTOA", "VARCHAR", BuiltInFunctionCategory.Other, "Converts integer to IP address."),
        Fn("INET6_ATON", "VARBINARY", BuiltInFunctionCategory.Other, "Converts IPv6 address to binary."),
        Fn("INET6_NTOA", "VARCHAR", BuiltInFunctionCategory.Other, "Converts binary to IPv6 address."),
        Fn("IS_IPV4", "INT", BuiltInFunctionCategory.Other, "Tests if argument is IPv4 address."),
        Fn("IS_IPV4_COMPAT", "INT", BuiltInFunctionCategory.Other, "Tests if argument is IPv4-compatible address."),
        Fn("IS_IPV4_MAPPED", "INT", BuiltInFunctionCategory.Other, "Tests if argument is IPv4-mapped address."),
        Fn("IS_IPV6", "INT", BuiltInFunctionCategory.Other, "Tests if argument is IPv6 address."),
        Fn("IS_UUID", "INT", BuiltInFunctionCategory.Other, "Tests if argument is valid UUID."),
        Fn("LEAST", "varies", BuiltInFunctionCategory.Other, "Returns smallest argument."),
        Fn("NAME_CONST", "varies", BuiltInFunctionCategory.Other, "Causes column to have given name."),
        Fn("SLEEP", "INT", BuiltInFunctionCategory.Other, "Sleeps for specified seconds."),
        Fn("UUID", "VARCHAR", BuiltInFunctionCategory.Other, "Returns Universal Unique Identifier."),
        Fn("UUID_SHORT", "BIGINT UNSIGNED", BuiltInFunctionCategory.Other, "Returns integer UUID."),
        Fn("UUID_TO_BIN", "VARBINARY", BuiltInFunctionCategory.Other, "Converts string UUID to binary."),
        Fn("VALUES", "varies", BuiltInFunctionCategory.Other, "Returns value to be inserted (in INSERT ... ON DUPLICATE KEY)."),
    ];

    /// <summary>
    /// Copies its four arguments straight into a new descriptor through an object initializer. It
    /// does no trimming, case change, validation or null check, so each row's text reaches callers
    /// exactly as written, and names stay uppercase as typed. For example, Fn("ABS", "DOUBLE",
    /// BuiltInFunctionCategory.Math, "Returns absolute value.") yields an entry with Name ABS,
    /// ReturnType DOUBLE and Category Math, which GetByCategory(Math) then includes. The method is
    /// static, so CreateFunctions can call it during type initialization without any instance.
    /// </summary>
    private static BuiltInFunctionInfo Fn(string name, string returnType, BuiltInFunctionCategory category, string description) => new()
    {
        Name = name,
        ReturnType = returnType,
        Category = category,
        Description = description,
    };

    /// <summary>
    /// Built once, during type initialization, by calling CreateFunctions. Readonly prevents the
    /// field from being reassigned, and its declared IReadOnlyList type means GetAll callers get no
    /// Add or Remove members. Static initializers run in declaration order, so this field receives
    /// its value only after Instance has been constructed. GetAll and GetByCategory are instance
    /// methods, reachable only through Instance. Reading Instance completes the whole type
    /// initialization first, so by the time either method runs the field is always set.
    /// </summary>
    private static readonly IReadOnlyList<BuiltInFunctionInfo> _allFunctions = CreateFunctions();
}
