/*
 * Holds a fixed catalogue of PostgreSQL built-in functions and hands it to completion code through
 * the IBuiltInFunctionsProvider contract. A private static list is filled once, by CreateFunctions
 * calling Fn for every entry, and the single shared instance exposes that list. GetAll returns the
 * list as it is, while GetByCategory filters it again on each call and returns a new list, empty
 * when nothing matches. Nothing changes after type initialization, so every caller sees the same
 * entries in the same order. An entry's category comes only from the argument passed to Fn, not
 * from the section comments inside the list.
 */
using System.Collections.Generic;
using System.Linq;
using SqlParser.Completion;

namespace SqlParser.Providers.PostgreSQL;

/// <summary>
/// Provides PostgreSQL built-in functions for completion.
/// </summary>
internal sealed class PostgreSQLBuiltInFunctionsProvider : IBuiltInFunctionsProvider
{
    /// <summary>
    /// Sole instance of the provider; the private constructor keeps other code from making more.
    /// Static initializers run in textual order, so this one runs before _allFunctions is assigned.
    /// That does no harm only because the constructor touches nothing; constructor code that read
    /// _allFunctions would see null. Callers reach the catalogue through this property and the
    /// interface members, and because the data is static, every reference shares one list.
    /// </summary>
    public static PostgreSQLBuiltInFunctionsProvider Instance { get; } = new PostgreSQLBuiltInFunctionsProvider();

    /// <summary>
    /// Empty and private: creating the provider builds no data, since the catalogue belongs to the
    /// type rather than to an instance. Keeping it private makes Instance the only way to obtain a
    /// provider.
    /// </summary>
    private PostgreSQLBuiltInFunctionsProvider()
    {
    }

    /// <inheritdoc />
    public string DialectName => "PostgreSQL";

    /// <inheritdoc />
    public IReadOnlyList<BuiltInFunctionInfo> GetAll() => _allFunctions;

    /// <inheritdoc />
    public IReadOnlyList<BuiltInFunctionInfo> GetByCategory(BuiltInFunctionCategory category) =>
        _allFunctions.Where(f => f.Category == category).ToList();

    /// <summary>
    /// Built once during type initialization, which the runtime runs a single time even when
    /// several threads touch the type, and never reassigned because it is readonly. GetAll hands
    /// out this very object without copying it, and GetByCategory enumerates it on every call with
    /// Where and ToList, keeping the original order. Names are not unique: lower and upper each
    /// appear twice, once as String and once as Other. Code that keys on Name alone can therefore
    /// meet two entries for one name, while filtering by category yields only one of each.
    /// </summary>
    private static readonly IReadOnlyList<BuiltInFunctionInfo> _allFunctions = CreateFunctions();

    /// <summary>
    /// Builds the whole catalogue as a collection expression, which for a List return type yields a
    /// new List holding the Fn results in written order. The section comments only group lines for
    /// reading; each entry's category is whatever it passes to Fn. The window section uses Ranking,
    /// gen_random_uuid sits under the system heading yet is Other, and the range and geometric
    /// sections are Other too. So GetByCategory(Other) returns the array, range and geometric
    /// entries plus gen_random_uuid. The smallest categories are Null, which yields coalesce and
    /// nullif, Logical, which yields only case, and Conversion, which yields cast and to_number.
    /// </summary>
    private static List<BuiltInFunctionInfo> CreateFunctions() =>
    [
        // === String Functions ===
        Fn("length", "integer", BuiltInFunctionCategory.String, "Returns the number of characters in a string."),
        Fn("char_length", "integer", BuiltInFunctionCategory.String, "Returns the number of characters in a string."),
        Fn("character_length", "integer", BuiltInFunctionCategory.String, "Returns the number of characters in a string."),
        Fn("octet_length", "integer", BuiltInFunctionCategory.String, "Returns the number of bytes in a string."),
        Fn("bit_length", "integer", BuiltInFunctionCategory.String, "Returns the number of bits in a string."),
        Fn("lower", "text", BuiltInFunctionCategory.String, "Converts a string to lowercase."),
        Fn("upper", "text", BuiltInFunctionCategory.String, "Converts a string to uppercase."),
        Fn("initcap", "text", BuiltInFunctionCategory.String, "Converts first letter of each word to uppercase."),
        Fn("concat", "text", BuiltInFunctionCategory.String, "Concatenates all arguments."),
        Fn("concat_ws", "text", BuiltInFunctionCategory.String, "Concatenates with separator."),
        Fn("substring", "text", BuiltInFunctionCategory.String, "Extracts a substring."),
        Fn("substr", "text", BuiltInFunctionCategory.String, "Extracts a substring (alias for substring)."),
        Fn("left", "text", BuiltInFunctionCategory.String, "Returns first n characters."),
        Fn("right", "text", BuiltInFunctionCategory.String, "Returns last n characters."),
        Fn("trim", "text", BuiltInFunctionCategory.String, "Removes leading and trailing characters."),
        Fn("ltrim", "text", BuiltInFunctionCategory.String, "Removes leading characters."),
        Fn("rtrim", "text", BuiltInFunctionCategory.String, "Removes trailing characters."),
        Fn("btrim", "text", BuiltInFunctionCategory.String, "Removes characters from both ends."),
        Fn("lpad", "text", BuiltInFunctionCategory.String, "Pads string on the left."),
        Fn("rpad", "text", BuiltInFunctionCategory.String, "Pads string on the right."),
        Fn("replace", "text", BuiltInFunctionCategory.String, "Replaces all occurrences of a substring."),
        Fn("translate", "text", BuiltInFunctionCategory.String, "Translates characters."),
        Fn("position", "integer", BuiltInFunctionCategory.String, "Returns position of substring."),
        Fn("strpos", "integer", BuiltInFunctionCategory.String, "Returns position of substring (alias)."),
        Fn("reverse", "text", BuiltInFunctionCategory.String, "Reverses a string."),
        Fn("repeat", "text", BuiltInFunctionCategory.String, "Repeats a string n times."),
        Fn("split_part", "text", BuiltInFunctionCategory.String, "Splits string and returns nth part."),
        Fn("regexp_replace", "text", BuiltInFunctionCategory.String, "Replaces using regular expression."),
        Fn("regexp_match", "text[]", BuiltInFunctionCategory.String, "Matches using regular expression."),
        Fn("regexp_matches", "setof text[]", BuiltInFunctionCategory.String, "Returns all matches of regular expression."),
        Fn("regexp_split_to_array", "text[]", BuiltInFunctionCategory.String, "Splits using regular expression into array."),
        Fn("regexp_split_to_table", "setof text", BuiltInFunctionCategory.String, "Splits using regular expression into rows."),
        Fn("format", "text", BuiltInFunctionCategory.String, "Formats a string similar to printf."),
        Fn("quote_ident", "text", BuiltInFunctionCategory.String, "Returns identifier suitably quoted."),
        Fn("quote_literal", "text", BuiltInFunctionCategory.String, "Returns value suitably quoted as literal."),
        Fn("quote_nullable", "text", BuiltInFunctionCategory.String, "Returns value quoted or NULL."),
        Fn("ascii", "integer", BuiltInFunctionCategory.String, "Returns ASCII code of first character."),
        Fn("chr", "text", BuiltInFunctionCategory.String, "Returns character from ASCII code."),
        Fn("md5", "text", BuiltInFunctionCategory.String, "Returns MD5 hash as hexadecimal."),
        Fn("encode", "text", BuiltInFunctionCategory.String, "Encodes binary data."),
        Fn("decode", "bytea", BuiltInFunctionCategory.String, "Decodes text to binary."),

        // === Math Functions ===
        Fn("abs", "numeric", BuiltInFunctionCategory.Math, "Returns absolute value."),
        Fn("ceil", "numeric", BuiltInFunctionCategory.Math, "Rounds up to nearest integer."),
        Fn("ceiling", "numeric", BuiltInFunctionCategory.Math, "Rounds up to nearest integer."),
        Fn("floor", "numeric", BuiltInFunctionCategory.Math, "Rounds down to nearest integer."),
        Fn("round", "numeric", BuiltInFunctionCategory.Math, "Rounds to nearest integer or specified decimal places."),
        Fn("trunc", "numeric", BuiltInFunctionCategory.Math, "Truncates towards zero."),
        Fn("mod", "numeric", BuiltInFunctionCategory.Math, "Returns remainder."),
        Fn("power", "double precision", BuiltInFunctionCategory.Math, "Returns x raised to power y."),
        Fn("sqrt", "double precision", BuiltInFunctionCategory.Math, "Returns square root."),
        Fn("cbrt", "double precision", BuiltInFunctionCategory.Math, "Returns cube root."),
        Fn("exp", "double precision", BuiltInFunctionCategory.Math, "Returns e raised to power."),
        Fn("ln", "double precision", BuiltInFunctionCategory.Math, "Returns natural logarithm."),
        Fn("log", "double precision", BuiltInFunctionCategory.Math, "Returns logarithm."),
        Fn("log10", "double precision", BuiltInFunctionCategory.Math, "Returns base-10 logarithm."),
        Fn("sign", "numeric", BuiltInFunctionCategory.Math, "Returns sign (-1, 0, or 1)."),
        Fn("random", "double precision", BuiltInFunctionCategory.Math, "Returns random value between 0 and 1."),
        Fn("setseed", "void", BuiltInFunctionCategory.Math, "Sets seed for random()."),
        Fn("pi", "double precision", BuiltInFunctionCategory.Math, "Returns pi constant."),
        Fn("degrees", "double precision", BuiltInFunctionCategory.Math, "Converts radians to degrees."),
        Fn("radians", "double precision", BuiltInFunctionCategory.Math, "Converts degrees to radians."),
        Fn("sin", "double precision", BuiltInFunctionCategory.Math, "Returns sine."),
        Fn("cos", "double precision", BuiltInFunctionCategory.Math, "Returns cosine."),
        Fn("tan", "double precision", BuiltInFunctionCategory.Math, "Returns tangent."),
        Fn("asin", "double precision", BuiltInFunctionCategory.Math, "Returns arc sine."),
        Fn("acos", "double precision", BuiltInFunctionCategory.Math, "Returns arc cosine."),
        Fn("atan", "double precision", BuiltInFunctionCategory.Math, "Returns arc tangent."),
        Fn("atan2", "double precision", BuiltInFunctionCategory.Math, "Returns arc tangent of y/x."),
        Fn("sinh", "double precision", BuiltInFunctionCategory.Math, "Returns hyperbolic sine."),
        Fn("cosh", "double precision", BuiltInFunctionCategory.Math, "Returns hyperbolic cosine."),
        Fn("tanh", "double precision", BuiltInFunctionCategory.Math, "Returns hyperbolic tangent."),
        Fn("asinh", "double precision", BuiltInFunctionCategory.Math, "Returns inverse hyperbolic sine."),
        Fn("acosh", "double precision", BuiltInFunctionCategory.Math, "Returns inverse hyperbolic cosine."),
        Fn("atanh", "double precision", BuiltInFunctionCategory.Math, "Returns inverse hyperbolic tangent."),
        Fn("factorial", "numeric", BuiltInFunctionCategory.Math, "Returns factorial."),
        Fn("gcd", "integer", BuiltInFunctionCategory.Math, "Returns greatest common divisor."),
        Fn("lcm", "integer", BuiltInFunctionCategory.Math, "Returns least common multiple."),
        Fn("div", "integer", BuiltInFunctionCategory.Math, "Returns integer quotient."),
        Fn("greatest", "varies", BuiltInFunctionCategory.Math, "Returns largest value."),
        Fn("least", "varies", BuiltInFunctionCategory.Math, "Returns smallest value."),

        // === Date/Time Functions ===
        Fn("now", "timestamp with time zone", BuiltInFunctionCategory.DateTime, "Returns current date and time."),
        Fn("current_timestamp", "timestamp with time zone", BuiltInFunctionCategory.DateTime, "Returns current date and time."),
        Fn("current_date", "date", BuiltInFunctionCategory.DateTime, "Returns current date."),
        Fn("current_time", "time with time zone", BuiltInFunctionCategory.DateTime, "Returns current time."),
        Fn("localtime", "time", BuiltInFunctionCategory.DateTime, "Returns current local time."),
        Fn("localtimestamp", "timestamp", BuiltInFunctionCategory.DateTime, "Returns current local timestamp."),
        Fn("clock_timestamp", "timestamp with time zone", BuiltInFunctionCategory.DateTime, "Returns current timestamp (changes during query)."),
        Fn("statement_timestamp", "timestamp with time zone", BuiltInFunctionCategory.DateTime, "Returns start time of current statement."),
        Fn("transaction_timestamp", "timestamp with time zone", BuiltInFunctionCategory.DateTime, "Returns start time of current transaction."),
        Fn("timeofday", "text", BuiltInFunctionCategory.DateTime, "Returns current date and time as text."),
        Fn("age", "interval", BuiltInFunctionCategory.DateTime, "Calculates age between timestamps."),
        Fn("date_part", "double precision", BuiltInFunctionCategory.DateTime, "Extracts part of date/time."),
        Fn("extract", "double precision", BuiltInFunctionCategory.DateTime, "Extracts part of date/time (SQL standard)."),
        Fn("date_trunc", "timestamp", BuiltInFunctionCategory.DateTime, "Truncates to specified precision."),
        Fn("make_date", "date", BuiltInFunctionCategory.DateTime, "Creates date from year, month, day."),
        Fn("make_time", "time", BuiltInFunctionCategory.DateTime, "Creates time from hour, minute, second."),
        Fn("make_timestamp", "timestamp", BuiltInFunctionCategory.DateTime, "Creates timestamp from components."),
        Fn("make_timestamptz", "timestamp with time zone", BuiltInFunctionCategory.DateTime, "Creates timestamp with time zone."),
        Fn("make_interval", "interval", BuiltInFunctionCategory.DateTime, "Creates interval from components."),
        Fn("to_timestamp", "timestamp with time zone", BuiltInFunctionCategory.DateTime, "Converts to timestamp."),
        Fn("to_date", "date", BuiltInFunctionCategory.DateTime, "Converts to date."),
        Fn("to_char", "text", BuiltInFunctionCategory.DateTime, "Converts to string with format."),
        Fn("isfinite", "boolean", BuiltInFunctionCategory.DateTime, "Tests for finite date/time/interval."),
        Fn("justify_days", "interval", BuiltInFunctionCategory.DateTime, "Adjusts interval for 30-day months."),
        Fn("justify_hours", "interval", BuiltInFunctionCategory.DateTime, "Adjusts interval for 24-hour days."),
        Fn("justify_interval", "interval", BuiltInFunctionCategory.DateTime, "Adjusts interval using justify_days and justify_hours."),

        // === Aggregate Functions ===
        Fn("count", "bigint", BuiltInFunctionCategory.Aggregate, "Returns count of input rows."),
        Fn("sum", "numeric", BuiltInFunctionCategory.Aggregate, "Returns sum of values."),
        Fn("avg", "numeric", BuiltInFunctionCategory.Aggregate, "Returns average of values."),
        Fn("min", "varies", BuiltInFunctionCategory.Aggregate, "Returns minimum value."),
        Fn("max", "varies", BuiltInFunctionCategory.Aggregate, "Returns maximum value."),
        Fn("array_agg", "array", BuiltInFunctionCategory.Aggregate, "Aggregates values into array."),
        Fn("string_agg", "text", BuiltInFunctionCategory.Aggregate, "Concatenates values with delimiter."),
        Fn("bool_and", "boolean", BuiltInFunctionCategory.Aggregate, "Returns true if all values are true."),
        Fn("bool_or", "boolean", BuiltInFunctionCategory.Aggregate, "Returns true if any value is true."),
        Fn("every", "boolean", BuiltInFunctionCategory.Aggregate, "Returns true if all values are true (alias for bool_and)."),
        Fn("bit_and", "integer", BuiltInFunctionCategory.Aggregate, "Bitwise AND of all values."),
        Fn("bit_or", "integer", BuiltInFunctionCategory.Aggregate, "Bitwise OR of all values."),
        Fn("bit_xor", "integer", BuiltInFunctionCategory.Aggregate, "Bitwise XOR of all values."),
        Fn("json_agg", "json", BuiltInFunctionCategory.Aggregate, "Aggregates values into JSON array."),
        Fn("jsonb_agg", "jsonb", BuiltInFunctionCategory.Aggregate, "Aggregates values into JSONB array."),
        Fn("json_object_agg", "json", BuiltInFunctionCategory.Aggregate, "Aggregates key/value pairs into JSON object."),
        Fn("jsonb_object_agg", "jsonb", BuiltInFunctionCategory.Aggregate, "Aggregates key/value pairs into JSONB object."),
        Fn("variance", "double precision", BuiltInFunctionCategory.Aggregate, "Returns sample variance."),
        Fn("var_pop", "double precision", BuiltInFunctionCategory.Aggregate, "Returns population variance."),
        Fn("var_samp", "double precision", BuiltInFunctionCategory.Aggregate, "Returns sample variance."),
        Fn("stddev", "double precision", BuiltInFunctionCategory.Aggregate, "Returns sample standard deviation."),
        Fn("stddev_pop", "double precision", BuiltInFunctionCategory.Aggregate, "Returns population standard deviation."),
        Fn("stddev_samp", "double precision", BuiltInFunctionCategory.Aggregate, "Returns sample standard deviation."),
        Fn("corr", "double precision", BuiltInFunctionCategory.Aggregate, "Returns correlation coefficient."),
        Fn("covar_pop", "double precision", BuiltInFunctionCategory.Aggregate, "Returns population covariance."),
        Fn("covar_samp", "double precision", BuiltInFunctionCategory.Aggregate, "Returns sample covariance."),
        Fn("regr_avgx", "double precision", BuiltInFunctionCategory.Aggregate, "Returns average of independent variable."),
        Fn("regr_avgy", "double precision", BuiltInFunctionCategory.Aggregate, "Returns average of dependent variable."),
        Fn("regr_count", "bigint", BuiltInFunctionCategory.Aggregate, "Returns count of non-null pairs."),
        Fn("regr_intercept", "double precision", BuiltInFunctionCategory.Aggregate, "Returns y-intercept."),
        Fn("regr_r2", "double precision", BuiltInFunctionCategory.Aggregate, "Returns coefficient of determination."),
        Fn("regr_slope", "double precision", BuiltInFunctionCategory.Aggregate, "Returns slope."),
        Fn("regr_sxx", "double precision", BuiltInFunctionCategory.Aggregate, "Returns sum of squares of independent variable."),
        Fn("regr_sxy", "double precision", BuiltInFunctionCategory.Aggregate, "Returns sum of products."),
        Fn("regr_syy", "double precision", BuiltInFunctionCategory.Aggregate, "Returns sum of squares of dependent variable."),

        // === Window Functions ===
        Fn("row_number", "bigint", BuiltInFunctionCategory.Ranking, "Returns row number within partition."),
        Fn("rank", "bigint", BuiltInFunctionCategory.Ranking, "Returns rank with gaps."),
        Fn("dense_rank", "bigint", BuiltInFunctionCategory.Ranking, "Returns rank without gaps."),
        Fn("percent_rank", "double precision", BuiltInFunctionCategory.Ranking, "Returns relative rank."),
        Fn("cume_dist", "double precision", BuiltInFunctionCategory.Ranking, "Returns cumulative distribution."),
        Fn("ntile", "integer", BuiltInFunctionCategory.Ranking, "Distributes rows into n buckets."),
        Fn("lag", "varies", BuiltInFunctionCategory.Ranking, "Returns value from previous row."),
        Fn("lead", "varies", BuiltInFunctionCategory.Ranking, "Returns value from next row."),
        Fn("first_value", "varies", BuiltInFunctionCategory.Ranking, "Returns first value in window frame."),
        Fn("last_value", "varies", BuiltInFunctionCategory.Ranking, "Returns last value in window frame."),
        Fn("nth_value", "varies", BuiltInFunctionCategory.Ranking, "Returns n-th value in window frame."),

        // === Null-Related Functions ===
        Fn("coalesce", "varies", BuiltInFunctionCategory.Null, "Returns first non-null argument."),
        Fn("nullif", "varies", BuiltInFunctionCategory.Null, "Returns null if arguments are equal."),

        // === Logical Functions ===
        Fn("case", "varies", BuiltInFunctionCategory.Logical, "Conditional expression."),

        // === Conversion Functions ===
        Fn("cast", "varies", BuiltInFunctionCategory.Conversion, "Converts to specified type."),
        Fn("to_number", "numeric", BuiltInFunctionCategory.Conversion, "Converts string to number."),

        // === JSON Functions ===
        Fn("to_json", "json", BuiltInFunctionCategory.Json, "Converts to JSON."),
        Fn("to_jsonb", "jsonb", BuiltInFunctionCategory.Json, "Converts to JSONB."),
        Fn("array_to_json", "json", BuiltInFunctionCategory.Json, "Converts array to JSON."),
        Fn("row_to_json", "json", BuiltInFunctionCategory.Json, "Converts row to JSON."),
        Fn("json_build_array", "json", BuiltInFunctionCategory.Json, "Builds JSON array from arguments."),
        Fn("jsonb_build_array", "jsonb", BuiltInFunctionCategory.Json, "Builds JSONB array from arguments."),
        Fn("json_build_object", "json", BuiltInFunctionCategory.Json, "Builds JSON object from arguments."),
        Fn("jsonb_build_object", "jsonb", BuiltInFunctionCategory.Json, "Builds JSONB object from arguments."),
        Fn("json_object", "json", BuiltInFunctionCategory.Json, "Creates JSON object."),
        Fn("jsonb_object", "jsonb", BuiltInFunctionCategory.Json, "Creates JSONB object."),
        Fn("json_array_length", "integer", BuiltInFunctionCategory.Json, "Returns length of JSON array."),
        Fn("jsonb_array_length", "integer", BuiltInFunctionCategory.Json, "Returns length of JSONB array."),
        Fn("json_each", "setof record", BuiltInFunctionCategory.Json, "Expands JSON object to key/value pairs."),
        Fn("jsonb_each", "setof record", BuiltInFunctionCategory.Json, "Expands JSONB object to key/value pairs."),
        Fn("json_each_text", "setof record", BuiltInFunctionCategory.Json, "Expands JSON object to text key/value pairs."),
        Fn("jsonb_each_text", "setof record", BuiltInFunctionCategory.Json, "Expands JSONB object to text key/value pairs."),
        Fn("json_extract_path", "json", BuiltInFunctionCategory.Json, "Extracts JSON value at path."),
        Fn("jsonb_extract_path", "jsonb", BuiltInFunctionCategory.Json, "Extracts JSONB value at path."),
        Fn("json_extract_path_text", "text", BuiltInFunctionCategory.Json, "Extracts JSON value at path as text."),
        Fn("jsonb_extract_path_text", "text", BuiltInFunctionCategory.Json, "Extracts JSONB value at path as text."),
        Fn("json_object_keys", "setof text", BuiltInFunctionCategory.Json, "Returns keys of JSON object."),
        Fn("jsonb_object_keys", "setof text", BuiltInFunctionCategory.Json, "Returns keys of JSONB object."),
        Fn("json_array_elements", "setof json", BuiltInFunctionCategory.Json, "Expands JSON array to rows."),
        Fn("jsonb_array_elements", "setof jsonb", BuiltInFunctionCategory.Json, "Expands JSONB array to rows."),
        Fn("json_array_elements_text", "setof text", BuiltInFunctionCategory.Json, "Expands JSON array to text rows."),
        Fn("jsonb_array_elements_text", "setof text", BuiltInFunctionCategory.Json, "Expands JSONB array to text rows."),
        Fn("json_typeof", "text", BuiltInFunctionCategory.Json, "Returns JSON value type."),
        Fn("jsonb_typeof", "text", BuiltInFunctionCategory.Json, "Returns JSONB value type."),
        Fn("jsonb_pretty", "text", BuiltInFunctionCategory.Json, "Returns indented JSON text."),
        Fn("jsonb_set", "jsonb", BuiltInFunctionCategory.Json, "Sets value in JSONB at path."),
        Fn("jsonb_insert", "jsonb", BuiltInFunctionCategory.Json, "Inserts value in JSONB at path."),
        Fn("jsonb_path_query", "setof jsonb", BuiltInFunctionCategory.Json, "Queries JSONB with JSON path."),
        Fn("jsonb_path_query_first", "jsonb", BuiltInFunctionCategory.Json, "Returns first match of JSON path."),
        Fn("jsonb_path_exists", "boolean", BuiltInFunctionCategory.Json, "Tests if JSON path returns any items."),

        // === Other Functions ===
        Fn("array_append", "anyarray", BuiltInFunctionCategory.Other, "Appends element to array."),
        Fn("array_cat", "anyarray", BuiltInFunctionCategory.Other, "Concatenates arrays."),
        Fn("array_dims", "text", BuiltInFunctionCategory.Other, "Returns array dimensions."),
        Fn("array_fill", "anyarray", BuiltInFunctionCategory.Other, "Creates array filled with value."),
        Fn("array_length", "integer", BuiltInFunctionCategory.Other, "Returns array length."),
        Fn("array_lower", "integer", BuiltInFunctionCategory.Other, "Returns lower bound of array."),
        Fn("array_upper", "integer", BuiltInFunctionCategory.Other, "Returns upper bound of array."),
        Fn("array_ndims", "integer", BuiltInFunctionCategory.Other, "Returns number of array dimensions."),
        Fn("array_position", "integer", BuiltInFunctionCategory.Other, "Returns position of element."),
        Fn("array_positions", "integer[]", BuiltInFunctionCategory.Other, "Returns all positions of element."),
        Fn("array_prepend", "anyarray", BuiltInFunctionCategory.Other, "Prepends element to array."),
        Fn("array_remove", "anyarray", BuiltInFunctionCategory.Other, "Removes elements from array."),
        Fn("array_replace", "anyarray", BuiltInFunctionCategory.Other, "Replaces elements in array."),
        Fn("array_to_string", "text", BuiltInFunctionCategory.Other, "Converts array to string."),
        Fn("string_to_array", "text[]", BuiltInFunctionCategory.Other, "Converts string to array."),
        Fn("unnest", "setof anyelement", BuiltInFunctionCategory.Other, "Expands array to rows."),
        Fn("cardinality", "integer", BuiltInFunctionCategory.Other, "Returns total number of elements."),

        // === System Functions ===
        Fn("current_database", "name", BuiltInFunctionCategory.System, "Returns current database name."),
        Fn("current_schema", "name", BuiltInFunctionCategory.System, "Returns current schema name."),
        Fn("current_schemas", "name[]", BuiltInFunctionCategory.System, "Returns search path schemas."),
        Fn("current_user", "name", BuiltInFunctionCategory.System, "Returns current user name."),
        Fn("session_user", "name", BuiltInFunctionCategory.System, "Returns session user name."),
        Fn("user", "name", BuiltInFunctionCategory.System, "Returns current user name."),
        Fn("pg_backend_pid", "integer", BuiltInFunctionCategory.System, "Returns backend process ID."),
        Fn("pg_blocking_pids", "integer[]", BuiltInFunctionCategory.System, "Returns blocking process IDs."),
        Fn("pg_conf_load_time", "timestamp with time zone", BuiltInFunctionCategory.System, "Returns config load time."),
        Fn("pg_current_wal_lsn", "pg_lsn", BuiltInFunctionCategory.System, "Returns current WAL position."),
        Fn("pg_postmaster_start_time", "timestamp with time zone", BuiltInFunctionCategory.System, "Returns server start time."),
        Fn("version", "text", BuiltInFunctionCategory.System, "Returns PostgreSQL version."),
        Fn("inet_client_addr", "inet", BuiltInFunctionCategory.System, "Returns client IP address."),
        Fn("inet_client_port", "integer", BuiltInFunctionCategory.System, "Returns client port."),
        Fn("inet_server_addr", "inet", BuiltInFunctionCategory.System, "Returns server IP address."),
        Fn("inet_server_port", "integer", BuiltInFunctionCategory.System, "Returns server port."),
        Fn("pg_tablespace_location", "text", BuiltInFunctionCategory.System, "Returns tablespace location."),
        Fn("pg_typeof", "regtype", BuiltInFunctionCategory.System, "Returns data type of value."),
        Fn("obj_description", "text", BuiltInFunctionCategory.System, "Returns object comment."),
        Fn("col_description", "text", BuiltInFunctionCategory.System, "Returns column comment."),
        Fn("nextval", "bigint", BuiltInFunctionCategory.System, "Advances sequence and returns new value."),
        Fn("currval", "bigint", BuiltInFunctionCategory.System, "Returns current value of sequence."),
        Fn("setval", "bigint", BuiltInFunctionCategory.System, "Sets sequence value."),
        Fn("lastval", "bigint", BuiltInFunctionCategory.System, "Returns most recently obtained sequence value."),
        Fn("gen_random_uuid", "uuid", BuiltInFunctionCategory.Other, "Generates random UUID."),

        // === Range Functions ===
        Fn("lower", "anyelement", BuiltInFunctionCategory.Other, "Returns lower bound of range."),
        Fn("upper", "anyelement", BuiltInFunctionCategory.Other, "Returns upper bound of range."),
        Fn("isempty", "boolean", BuiltInFunctionCategory.Other, "Tests if range is empty."),
        Fn("lower_inc", "boolean", BuiltInFunctionCategory.Other, "Tests if lower bound is inclusive."),
        Fn("upper_inc", "boolean", BuiltInFunctionCategory.Other, "Tests if upper bound is inclusive."),
        Fn("lower_inf", "boolean", BuiltInFunctionCategory.Other, "Tests if lower bound is infinite."),
        Fn("upper_inf", "boolean", BuiltInFunctionCategory.Other, "Tests if upper bound is infinite."),
        Fn("range_merge", "anyrange", BuiltInFunctionCategory.Other, "Merges ranges."),

        // === Geometric Functions ===
        Fn("area", "double precision", BuiltInFunctionCategory.Other, "Computes area."),
        Fn("center", "point", BuiltInFunctionCategory.Other, "Computes center of object."),
        Fn("diameter", "double precision", BuiltInFunctionCategory.Other, "Computes diameter of circle."),
        Fn("height", "double precision", BuiltInFunctionCategory.Other, "Computes height of box."),
        Fn("width", "double precision", BuiltInFunctionCategory.Other, "Computes width of box."),
        Fn("isclosed", "boolean", BuiltInFunctionCategory.Other, "Tests if path is closed."),
        Fn("isopen", "boolean", BuiltInFunctionCategory.Other, "Tests if path is open."),
        Fn("npoints", "integer", BuiltInFunctionCategory.Other, "Returns number of points."),
        Fn("pclose", "path", BuiltInFunctionCategory.Other, "Converts path to closed."),
        Fn("popen", "path", BuiltInFunctionCategory.Other, "Converts path to open."),
        Fn("radius", "double precision", BuiltInFunctionCategory.Other, "Returns radius of circle."),
    ];

    /// <summary>
    /// Shorthand that keeps each catalogue line to one call, with its four values in a fixed order:
    /// name, return type, category, description. It does no checking, so a repeated name passes
    /// straight into the list. Return types are free text for display, not parsed types; values
    /// such as varies, setof text[] or timestamp with time zone are stored exactly as written, and
    /// callers should treat them as labels.
    /// </summary>
    private static BuiltInFunctionInfo Fn(string name, string returnType, BuiltInFunctionCategory category, string description)
    {
        // A fresh object per call, filled through the object initializer, so no two catalogue
        // entries share an instance even where their text repeats, as with the descriptions of
        // length, char_length and character_length. Nothing here caches or reuses entries; each
        // one is created once, when CreateFunctions runs during type initialization, and lives as
        // long as the static list.
        return new BuiltInFunctionInfo
        {
            Name = name,
            ReturnType = returnType,
            Category = category,
            Description = description
        };
    }
}
