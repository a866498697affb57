/*
 * Holds a fixed, in-memory catalogue of 113 SQLite built-in function descriptions and serves it
 * through one shared provider instance. The static table is built once, on first use of the type.
 * It fills a pre-sized list slot by slot through a span, and the Fn helper makes each slot. GetAll
 * hands out that one list, while GetByCategory filters it on every call. Entries are grouped as
 * scalar, date/time, aggregate, window, math and JSON functions, and the same name can occur more
 * than once under different categories.
 */
using System.Collections.Generic;
using System.Linq;
using SqlParser.Completion;

namespace SqlParser.Providers.SQLite
{
    /// <summary>
    /// Provides built-in function information for SQLite.
    /// </summary>
    internal sealed class SQLiteBuiltInFunctionsProvider : IBuiltInFunctionsProvider
    {
        /// <summary>
        /// Gets the singleton instance.
        /// </summary>
        public static SQLiteBuiltInFunctionsProvider Instance { get; } = new();

        /// <summary>
        /// Private, so Instance is the only object; it sets no state, because all data lives in the
        /// static _allFunctions field. Static initializers run in textual order, so Instance is
        /// built before _allFunctions is assigned, which is harmless only while this constructor
        /// does not read the table.
        /// </summary>
        private SQLiteBuiltInFunctionsProvider() { }

        /// <inheritdoc />
        public string DialectName => "SQLite";

        /// <inheritdoc />
        public IReadOnlyList<BuiltInFunctionInfo> GetAll() => _allFunctions;

        /// <inheritdoc />
        public IReadOnlyList<BuiltInFunctionInfo> GetByCategory(BuiltInFunctionCategory category)
        {
            // Scans the whole table and copies matches into a new list on each call, keeping table
            // order; a category with no entries gives an empty list, never null. For example
            // Aggregate yields avg, count, group_concat, max, min, sum and total, seven entries,
            // while json_group_array and json_group_object stay under Json and are not included.
            return _allFunctions.Where(f => f.Category == category).ToList();
        }

        /// <summary>
        /// Built once when the type is first initialized and shared by every call; GetAll returns
        /// this same instance rather than a copy.
        /// </summary>
        private static readonly IReadOnlyList<BuiltInFunctionInfo> _allFunctions = CreateFunctions();

        /// <summary>
        /// The index order in the span is the order callers see from both GetAll and GetByCategory.
        /// </summary>
        private static List<BuiltInFunctionInfo> CreateFunctions()
        {
            // Must equal the number of span assignments below, indices 0 through 112. Adding a
            // function means raising this value: writing span[113] with it unchanged throws
            // IndexOutOfRangeException, and raising it without filling the new slot leaves a null
            // entry in the list.
            const int capacity = 113;

            var list = new List<BuiltInFunctionInfo>(capacity);
            // SetCount makes Count 113 at once with every slot null, so AsSpan exposes all 113
            // slots for direct writes instead of 113 Add calls.
            System.Runtime.InteropServices.CollectionsMarshal.SetCount(list, capacity);
            // The span aliases the list's backing array and stays valid only while the list is not
            // resized. That holds here because nothing adds to or removes from the list before it
            // is returned.
            var span = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(list);

            // Scalar functions
            span[0] = Fn("abs", "numeric", BuiltInFunctionCategory.Math, "Returns the absolute value of the argument.");
            // Connection-state functions such as changes, last_insert_rowid and total_changes are
            // filed under System, not Math.
            span[1] = Fn("changes", "integer", BuiltInFunctionCategory.System, "Returns the number of rows modified by the last INSERT, UPDATE or DELETE.");
            span[2] = Fn("char", "text", BuiltInFunctionCategory.String, "Returns a string composed of characters having the unicode code point values of integers.");
            // The return type varies marks a result whose type follows the arguments; ReturnType
            // is free text, and Fn stores it without checking.
            span[3] = Fn("coalesce", "varies", BuiltInFunctionCategory.Null, "Returns a copy of the first non-NULL argument.");
            span[4] = Fn("glob", "integer", BuiltInFunctionCategory.String, "Tests whether a string matches a glob pattern.");
            span[5] = Fn("hex", "text", BuiltInFunctionCategory.Conversion, "Returns a hexadecimal rendering of the content of its argument.");
            span[6] = Fn("ifnull", "varies", BuiltInFunctionCategory.Null, "Returns a copy of the first non-NULL argument, or NULL if both are NULL.");
            // iif is the only Logical entry in the table, so GetByCategory(Logical) returns just
            // this one.
            span[7] = Fn("iif", "varies", BuiltInFunctionCategory.Logical, "Returns the second or third argument based on the truth value of the first.");
            span[8] = Fn("instr", "integer", BuiltInFunctionCategory.String, "Returns the position of the first occurrence of a substring.");
            span[9] = Fn("last_insert_rowid", "integer", BuiltInFunctionCategory.System, "Returns the ROWID of the last row insert.");
            span[10] = Fn("length", "integer", BuiltInFunctionCategory.String, "Returns the number of characters in a string.");
            span[11] = Fn("like", "integer", BuiltInFunctionCategory.String, "Tests whether a string matches a LIKE pattern.");
            // likelihood, likely and unlikely have no category of their own and fall under Other,
            // as do randomblob and zeroblob.
            span[12] = Fn("likelihood", "varies", BuiltInFunctionCategory.Other, "Provides a hint to the query planner about the probability.");
            span[13] = Fn("likely", "varies", BuiltInFunctionCategory.Other, "Indicates that the argument is probably true.");
            span[14] = Fn("lower", "text", BuiltInFunctionCategory.String, "Returns a copy of the string with all characters converted to lowercase.");
            span[15] = Fn("ltrim", "text", BuiltInFunctionCategory.String, "Removes characters from the left side of a string.");
            // max and min appear here as Math and again at indices 52 and 53 as Aggregate. GetAll
            // therefore returns two entries named max and two named min, which differ only in
            // Category.
            span[16] = Fn("max", "varies", BuiltInFunctionCategory.Math, "Returns the maximum value.");
            span[17] = Fn("min", "varies", BuiltInFunctionCategory.Math, "Returns the minimum value.");
            span[18] = Fn("nullif", "varies", BuiltInFunctionCategory.Null, "Returns NULL if the arguments are equal, otherwise returns the first argument.");
            span[19] = Fn("printf", "text", BuiltInFunctionCategory.String, "Returns a formatted string.");
            span[20] = Fn("quote", "text", BuiltInFunctionCategory.String, "Returns the text of an SQL literal which is the value of its argument.");
            span[21] = Fn("random", "integer", BuiltInFunctionCategory.Math, "Returns a pseudo-random integer.");
            span[22] = Fn("randomblob", "blob", BuiltInFunctionCategory.Other, "Returns a blob containing pseudo-random bytes.");
            span[23] = Fn("replace", "text", BuiltInFunctionCategory.String, "Returns a string with occurrences of a substring replaced.");
            span[24] = Fn("round", "real", BuiltInFunctionCategory.Math, "Rounds a floating-point value to a specified number of digits.");
            span[25] = Fn("rtrim", "text", BuiltInFunctionCategory.String, "Removes characters from the right side of a string.");
            span[26] = Fn("sign", "integer", BuiltInFunctionCategory.Math, "Returns -1, 0, or +1 depending on the sign of the argument.");
            span[27] = Fn("soundex", "text", BuiltInFunctionCategory.String, "Returns the soundex encoding of the string.");
            span[28] = Fn("sqlite_compileoption_get", "text", BuiltInFunctionCategory.System, "Returns the N-th compile-time option.");
            span[29] = Fn("sqlite_compileoption_used", "integer", BuiltInFunctionCategory.System, "Tests whether a compile-time option was used.");
            span[30] = Fn("sqlite_offset", "integer", BuiltInFunctionCategory.System, "Returns the byte offset of the record.");
            span[31] = Fn("sqlite_source_id", "text", BuiltInFunctionCategory.System, "Returns the source ID of the SQLite library.");
            span[32] = Fn("sqlite_version", "text", BuiltInFunctionCategory.System, "Returns the version string for the SQLite library.");
            span[33] = Fn("substr", "text", BuiltInFunctionCategory.String, "Returns a substring.");
            // substr and substring are separate entries with the same return type and category, so
            // both names are offered.
            span[34] = Fn("substring", "text", BuiltInFunctionCategory.String, "Returns a substring (alias for substr).");
            span[35] = Fn("total_changes", "integer", BuiltInFunctionCategory.System, "Returns the total number of rows modified since the database connection was opened.");
            span[36] = Fn("trim", "text", BuiltInFunctionCategory.String, "Removes characters from both sides of a string.");
            span[37] = Fn("typeof", "text", BuiltInFunctionCategory.System, "Returns the type of the expression.");
            span[38] = Fn("unicode", "integer", BuiltInFunctionCategory.String, "Returns the unicode code point for the first character.");
            span[39] = Fn("unlikely", "varies", BuiltInFunctionCategory.Other, "Indicates that the argument is probably false.");
            span[40] = Fn("upper", "text", BuiltInFunctionCategory.String, "Returns a copy of the string with all characters converted to uppercase.");
            span[41] = Fn("zeroblob", "blob", BuiltInFunctionCategory.Other, "Returns a blob consisting of N zero bytes.");

            // Date/time functions
            span[42] = Fn("date", "text", BuiltInFunctionCategory.DateTime, "Returns the date in YYYY-MM-DD format.");
            // Date/time entries fill indices 42 to 48, seven in all, each under DateTime.
            span[43] = Fn("time", "text", BuiltInFunctionCategory.DateTime, "Returns the time in HH:MM:SS format.");
            span[44] = Fn("datetime", "text", BuiltInFunctionCategory.DateTime, "Returns the date and time in YYYY-MM-DD HH:MM:SS format.");
            span[45] = Fn("julianday", "real", BuiltInFunctionCategory.DateTime, "Returns the Julian day number.");
            span[46] = Fn("unixepoch", "integer", BuiltInFunctionCategory.DateTime, "Returns the Unix timestamp.");
            span[47] = Fn("strftime", "text", BuiltInFunctionCategory.DateTime, "Returns a formatted date/time string.");
            span[48] = Fn("timediff", "text", BuiltInFunctionCategory.DateTime, "Returns the difference between two dates.");

            // Aggregate functions
            span[49] = Fn("avg", "real", BuiltInFunctionCategory.Aggregate, "Returns the average value of all non-NULL values.");
            // Aggregate entries start at index 49; count returns integer while avg and total
            // return real.
            span[50] = Fn("count", "integer", BuiltInFunctionCategory.Aggregate, "Returns the count of rows.");
            span[51] = Fn("group_concat", "text", BuiltInFunctionCategory.Aggregate, "Returns a string which is the concatenation of all non-NULL values.");
            // Repeats the name at index 16 with a different category, so a lookup by name alone
            // can match either entry.
            span[52] = Fn("max", "varies", BuiltInFunctionCategory.Aggregate, "Returns the maximum value.");
            span[53] = Fn("min", "varies", BuiltInFunctionCategory.Aggregate, "Returns the minimum value.");
            span[54] = Fn("sum", "numeric", BuiltInFunctionCategory.Aggregate, "Returns the sum of all non-NULL values.");
            span[55] = Fn("total", "real", BuiltInFunctionCategory.Aggregate, "Returns the sum of all non-NULL values as a floating point.");

            // Window functions (Ranking category)
            span[56] = Fn("row_number", "integer", BuiltInFunctionCategory.Ranking, "Returns the number of the row within the current partition.");
            // Window functions occupy indices 56 to 66 and all use the Ranking category, including
            // value functions such as lag, lead and nth_value.
            span[57] = Fn("rank", "integer", BuiltInFunctionCategory.Ranking, "Returns the rank of the current row with gaps.");
            span[58] = Fn("dense_rank", "integer", BuiltInFunctionCategory.Ranking, "Returns the rank of the current row without gaps.");
            span[59] = Fn("ntile", "integer", BuiltInFunctionCategory.Ranking, "Distributes the rows into a specified number of groups.");
            span[60] = Fn("lag", "varies", BuiltInFunctionCategory.Ranking, "Returns the value of a row that is a specified number of rows before the current row.");
            span[61] = Fn("lead", "varies", BuiltInFunctionCategory.Ranking, "Returns the value of a row that is a specified number of rows after the current row.");
            span[62] = Fn("first_value", "varies", BuiltInFunctionCategory.Ranking, "Returns the first value in the window frame.");
            span[63] = Fn("last_value", "varies", BuiltInFunctionCategory.Ranking, "Returns the last value in the window frame.");
            span[64] = Fn("nth_value", "varies", BuiltInFunctionCategory.Ranking, "Returns the N-th value in the window frame.");
            span[65] = Fn("cume_dist", "real", BuiltInFunctionCategory.Ranking, "Returns the cumulative distribution.");
            span[66] = Fn("percent_rank", "real", BuiltInFunctionCategory.Ranking, "Returns the relative rank of the current row.");

            // Math functions
            span[67] = Fn("acos", "real", BuiltInFunctionCategory.Math, "Returns the arc cosine.");
            // Math entries from index 67 to 95 add 29 functions to the six Math scalars above
            // (abs, max, min, random, round, sign). GetByCategory(Math) therefore returns 35
            // entries, with abs first and trunc last.
            span[68] = Fn("acosh", "real", BuiltInFunctionCategory.Math, "Returns the inverse hyperbolic cosine.");
            span[69] = Fn("asin", "real", BuiltInFunctionCategory.Math, "Returns the arc sine.");
            span[70] = Fn("asinh", "real", BuiltInFunctionCategory.Math, "Returns the inverse hyperbolic sine.");
            span[71] = Fn("atan", "real", BuiltInFunctionCategory.Math, "Returns the arc tangent.");
            span[72] = Fn("atan2", "real", BuiltInFunctionCategory.Math, "Returns the arc tangent of Y/X.");
            span[73] = Fn("atanh", "real", BuiltInFunctionCategory.Math, "Returns the inverse hyperbolic tangent.");
            // ceil and ceiling, like pow and power below, are two separate entries with matching
            // descriptions.
            span[74] = Fn("ceil", "integer", BuiltInFunctionCategory.Math, "Returns the smallest integer not less than the argument.");
            span[75] = Fn("ceiling", "integer", BuiltInFunctionCategory.Math, "Returns the smallest integer not less than the argument.");
            span[76] = Fn("cos", "real", BuiltInFunctionCategory.Math, "Returns the cosine.");
            span[77] = Fn("cosh", "real", BuiltInFunctionCategory.Math, "Returns the hyperbolic cosine.");
            span[78] = Fn("degrees", "real", BuiltInFunctionCategory.Math, "Converts radians to degrees.");
            span[79] = Fn("exp", "real", BuiltInFunctionCategory.Math, "Returns e raised to the power of the argument.");
            span[80] = Fn("floor", "integer", BuiltInFunctionCategory.Math, "Returns the largest integer not greater than the argument.");
            span[81] = Fn("ln", "real", BuiltInFunctionCategory.Math, "Returns the natural logarithm.");
            span[82] = Fn("log", "real", BuiltInFunctionCategory.Math, "Returns the logarithm.");
            span[83] = Fn("log10", "real", BuiltInFunctionCategory.Math, "Returns the base-10 logarithm.");
            span[84] = Fn("log2", "real", BuiltInFunctionCategory.Math, "Returns the base-2 logarithm.");
            // mod is marked numeric rather than real, as abs and sum are.
            span[85] = Fn("mod", "numeric", BuiltInFunctionCategory.Math, "Returns the remainder after division.");
            span[86] = Fn("pi", "real", BuiltInFunctionCategory.Math, "Returns the value of pi.");
            span[87] = Fn("pow", "real", BuiltInFunctionCategory.Math, "Returns X raised to the power Y.");
            span[88] = Fn("power", "real", BuiltInFunctionCategory.Math, "Returns X raised to the power Y.");
            span[89] = Fn("radians", "real", BuiltInFunctionCategory.Math, "Converts degrees to radians.");
            span[90] = Fn("sin", "real", BuiltInFunctionCategory.Math, "Returns the sine.");
            span[91] = Fn("sinh", "real", BuiltInFunctionCategory.Math, "Returns the hyperbolic sine.");
            span[92] = Fn("sqrt", "real", BuiltInFunctionCategory.Math, "Returns the square root.");
            span[93] = Fn("tan", "real", BuiltInFunctionCategory.Math, "Returns the tangent.");
            span[94] = Fn("tanh", "real", BuiltInFunctionCategory.Math, "Returns the hyperbolic tangent.");
            span[95] = Fn("trunc", "integer", BuiltInFunctionCategory.Math, "Truncates towards zero.");

            // JSON functions
            span[96] = Fn("json", "text", BuiltInFunctionCategory.Json, "Returns the JSON representation.");
            // JSON entries fill indices 96 to 112, seventeen functions, all under Json.
            span[97] = Fn("json_array", "text", BuiltInFunctionCategory.Json, "Returns a JSON array.");
            span[98] = Fn("json_array_length", "integer", BuiltInFunctionCategory.Json, "Returns the number of elements in a JSON array.");
            span[99] = Fn("json_extract", "varies", BuiltInFunctionCategory.Json, "Extracts a value from JSON.");
            span[100] = Fn("json_insert", "text", BuiltInFunctionCategory.Json, "Inserts values into JSON.");
            span[101] = Fn("json_object", "text", BuiltInFunctionCategory.Json, "Returns a JSON object.");
            span[102] = Fn("json_patch", "text", BuiltInFunctionCategory.Json, "Applies a JSON patch.");
            span[103] = Fn("json_remove", "text", BuiltInFunctionCategory.Json, "Removes values from JSON.");
            span[104] = Fn("json_replace", "text", BuiltInFunctionCategory.Json, "Replaces values in JSON.");
            span[105] = Fn("json_set", "text", BuiltInFunctionCategory.Json, "Sets values in JSON.");
            span[106] = Fn("json_type", "text", BuiltInFunctionCategory.Json, "Returns the type of a JSON value.");
            span[107] = Fn("json_valid", "integer", BuiltInFunctionCategory.Json, "Returns 1 if the argument is valid JSON.");
            span[108] = Fn("json_quote", "text", BuiltInFunctionCategory.Json, "Quotes a value as JSON.");
            // Although these two aggregate rows, they are filed under Json, so
            // GetByCategory(Aggregate) never returns them.
            span[109] = Fn("json_group_array", "text", BuiltInFunctionCategory.Json, "Aggregate function returning a JSON array.");
            span[110] = Fn("json_group_object", "text", BuiltInFunctionCategory.Json, "Aggregate function returning a JSON object.");
            // The return type table is used only for json_each and json_tree, the two table-valued
            // entries.
            span[111] = Fn("json_each", "table", BuiltInFunctionCategory.Json, "Table-valued function to iterate over JSON array.");
            // Index 112 is the last slot, capacity minus one; any new entry must go after it,
            // together with a larger capacity.
            span[112] = Fn("json_tree", "table", BuiltInFunctionCategory.Json, "Table-valued function to recursively iterate over JSON.");

            // Returned as List so the field initializer can store it as IReadOnlyList without
            // copying.
            return list;
        }

        /// <summary>
        /// Keeps each table row to one call. It sets the four properties and does no validation, so
        /// empty or duplicate names are stored as given.
        /// </summary>
        private static BuiltInFunctionInfo Fn(string name, string returnType, BuiltInFunctionCategory category, string description)
        {
            return new BuiltInFunctionInfo
            {
                Name = name,
                ReturnType = returnType,
                Category = category,
                Description = description
            };
        }
    }
}
