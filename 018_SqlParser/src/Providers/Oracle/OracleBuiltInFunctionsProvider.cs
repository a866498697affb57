/*
 * Holds a fixed catalogue of 203 Oracle built-in functions, each with a name, return type,
 * category and description, and serves it to callers through one shared instance. The catalogue is
 * built once, when the type is first initialized, by CreateFunctions. That method sizes a list up
 * front and fills its slots by index through a span. GetAll hands back that same list on every
 * call. GetByCategory scans it and copies the matching entries into a new list, in catalogue
 * order.
 */
using SqlParser.Completion;

namespace SqlParser.Providers.Oracle;

/// <summary>
/// Provides Oracle built-in function information.
/// </summary>
internal sealed class OracleBuiltInFunctionsProvider : IBuiltInFunctionsProvider
{
    /// <summary>
    /// Gets the singleton instance.
    /// </summary>
    public static OracleBuiltInFunctionsProvider Instance { get; } = new();

    /// <summary>
    /// Static initializers run in textual order, so Instance is created before this field is set.
    /// That is harmless only because the constructor reads nothing; a constructor that touched
    /// _allFunctions would see null. An exception thrown while building the list surfaces as a
    /// TypeInitializationException on first use of the type, and the type then stays unusable.
    /// </summary>
    private static readonly IReadOnlyList<BuiltInFunctionInfo> _allFunctions = CreateFunctions();

    /// <summary>
    /// Private, so the only instance is the one held by Instance. The provider keeps no
    /// per-instance state, and every member works from the shared static catalogue.
    /// </summary>
    private OracleBuiltInFunctionsProvider() { }

    /// <summary>
    /// Constant label for the dialect this catalogue belongs to; it does not vary per instance or
    /// per call.
    /// </summary>
    public string DialectName => "Oracle";

    /// <summary>
    /// Returns the very list built by CreateFunctions, not a copy. Repeated calls are cheap and
    /// yield the same object, with all 203 entries in the order they were assigned, including both
    /// ROUND entries and both TRUNC entries.
    /// </summary>
    public IReadOnlyList<BuiltInFunctionInfo> GetAll() => _allFunctions;

    /// <summary>
    /// Walks all 203 entries on every call and builds a fresh list of those whose Category equals
    /// the argument, keeping catalogue order. For example, Json yields the ten entries from
    /// JSON_ARRAY to JSON_VALUE, and Ranking yields the eight from FIRST_VALUE to ROW_NUMBER. A
    /// category value with no entries gives an empty list rather than null. Each call allocates a
    /// new list.
    /// </summary>
    public IReadOnlyList<BuiltInFunctionInfo> GetByCategory(BuiltInFunctionCategory category)
        => _allFunctions.Where(f => f.Category == category).ToList();

    /// <summary>
    /// Builds the catalogue by writing each entry straight into a pre-sized list at a fixed index;
    /// index order is the order GetAll and GetByCategory return. To add an entry, raise capacity by
    /// one and assign the new index. To remove one, shift the later indices down and lower
    /// capacity, so that no slot is left unassigned or written twice.
    /// </summary>
    private static List<BuiltInFunctionInfo> CreateFunctions()
    {
        // Must equal the number of assigned slots, here 0 through 202. If it is smaller, the
        // highest span writes throw IndexOutOfRangeException during type initialization. If it is
        // larger, the spare slots stay null and are returned by GetAll, and the lambda in
        // GetByCategory throws NullReferenceException when it reads their Category.
        const int capacity = 203;
        // Passing the capacity here allocates the backing array once, so SetCount below does not
        // need to grow it.
        var list = new List<BuiltInFunctionInfo>(capacity);
        // Raises Count to 203 without adding items, leaving every slot at its default of null
        // until it is assigned below; the span indexer then accepts indices up to 202.
        System.Runtime.InteropServices.CollectionsMarshal.SetCount(list, capacity);
        // The span views the list's current backing array, so writes through it land in the list.
        // It stays valid only while the list is not resized, which holds here because nothing adds
        // to or removes from the list before it is returned.
        var span = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(list);

        // String functions occupy indices 0 to 23, twenty-four entries, and this block is in
        // alphabetical order.
        span[0] = Fn("ASCII", "NUMBER", BuiltInFunctionCategory.String, "Returns ASCII code of first character.");
        span[1] = Fn("CHR", "VARCHAR2", BuiltInFunctionCategory.String, "Returns character for ASCII code.");
        span[2] = Fn("CONCAT", "VARCHAR2", BuiltInFunctionCategory.String, "Concatenates two strings.");
        span[3] = Fn("INITCAP", "VARCHAR2", BuiltInFunctionCategory.String, "Capitalizes first letter of each word.");
        span[4] = Fn("INSTR", "NUMBER", BuiltInFunctionCategory.String, "Returns position of substring.");
        span[5] = Fn("LENGTH", "NUMBER", BuiltInFunctionCategory.String, "Returns length of string.");
        span[6] = Fn("LENGTHB", "NUMBER", BuiltInFunctionCategory.String, "Returns length in bytes.");
        span[7] = Fn("LOWER", "VARCHAR2", BuiltInFunctionCategory.String, "Converts to lowercase.");
        span[8] = Fn("LPAD", "VARCHAR2", BuiltInFunctionCategory.String, "Pads string on left.");
        span[9] = Fn("LTRIM", "VARCHAR2", BuiltInFunctionCategory.String, "Removes leading characters.");
        span[10] = Fn("REGEXP_COUNT", "NUMBER", BuiltInFunctionCategory.String, "Returns count of pattern matches.");
        span[11] = Fn("REGEXP_INSTR", "NUMBER", BuiltInFunctionCategory.String, "Returns position of pattern match.");
        span[12] = Fn("REGEXP_REPLACE", "VARCHAR2", BuiltInFunctionCategory.String, "Replaces pattern matches.");
        span[13] = Fn("REGEXP_SUBSTR", "VARCHAR2", BuiltInFunctionCategory.String, "Returns substring matching pattern.");
        span[14] = Fn("REPLACE", "VARCHAR2", BuiltInFunctionCategory.String, "Replaces occurrences of substring.");
        span[15] = Fn("REVERSE", "VARCHAR2", BuiltInFunctionCategory.String, "Reverses a string.");
        span[16] = Fn("RPAD", "VARCHAR2", BuiltInFunctionCategory.String, "Pads string on right.");
        span[17] = Fn("RTRIM", "VARCHAR2", BuiltInFunctionCategory.String, "Removes trailing characters.");
        span[18] = Fn("SOUNDEX", "VARCHAR2", BuiltInFunctionCategory.String, "Returns soundex code.");
        span[19] = Fn("SUBSTR", "VARCHAR2", BuiltInFunctionCategory.String, "Returns substring.");
        span[20] = Fn("SUBSTRB", "VARCHAR2", BuiltInFunctionCategory.String, "Returns substring by bytes.");
        span[21] = Fn("TRANSLATE", "VARCHAR2", BuiltInFunctionCategory.String, "Translates characters.");
        span[22] = Fn("TRIM", "VARCHAR2", BuiltInFunctionCategory.String, "Removes leading/trailing characters.");
        span[23] = Fn("UPPER", "VARCHAR2", BuiltInFunctionCategory.String, "Converts to uppercase.");

        // Math functions fill indices 24 to 49, twenty-six entries, all with return type NUMBER.
        // ROUND and TRUNC here are the numeric entries; entries with the same names appear again
        // in the DateTime block.
        span[24] = Fn("ABS", "NUMBER", BuiltInFunctionCategory.Math, "Returns absolute value.");
        span[25] = Fn("ACOS", "NUMBER", BuiltInFunctionCategory.Math, "Returns arc cosine.");
        span[26] = Fn("ASIN", "NUMBER", BuiltInFunctionCategory.Math, "Returns arc sine.");
        span[27] = Fn("ATAN", "NUMBER", BuiltInFunctionCategory.Math, "Returns arc tangent.");
        span[28] = Fn("ATAN2", "NUMBER", BuiltInFunctionCategory.Math, "Returns arc tangent of two values.");
        span[29] = Fn("BITAND", "NUMBER", BuiltInFunctionCategory.Math, "Returns bitwise AND.");
        span[30] = Fn("CEIL", "NUMBER", BuiltInFunctionCategory.Math, "Rounds up to nearest integer.");
        span[31] = Fn("COS", "NUMBER", BuiltInFunctionCategory.Math, "Returns cosine.");
        span[32] = Fn("COSH", "NUMBER", BuiltInFunctionCategory.Math, "Returns hyperbolic cosine.");
        span[33] = Fn("EXP", "NUMBER", BuiltInFunctionCategory.Math, "Returns e raised to power.");
        span[34] = Fn("FLOOR", "NUMBER", BuiltInFunctionCategory.Math, "Rounds down to nearest integer.");
        span[35] = Fn("LN", "NUMBER", BuiltInFunctionCategory.Math, "Returns natural logarithm.");
        span[36] = Fn("LOG", "NUMBER", BuiltInFunctionCategory.Math, "Returns logarithm.");
        span[37] = Fn("MOD", "NUMBER", BuiltInFunctionCategory.Math, "Returns remainder.");
        span[38] = Fn("NANVL", "NUMBER", BuiltInFunctionCategory.Math, "Returns alternate if NaN.");
        span[39] = Fn("POWER", "NUMBER", BuiltInFunctionCategory.Math, "Returns x raised to power y.");
        span[40] = Fn("REMAINDER", "NUMBER", BuiltInFunctionCategory.Math, "Returns remainder (different from MOD).");
        span[41] = Fn("ROUND", "NUMBER", BuiltInFunctionCategory.Math, "Rounds to specified decimal places.");
        span[42] = Fn("SIGN", "NUMBER", BuiltInFunctionCategory.Math, "Returns sign (-1, 0, or 1).");
        span[43] = Fn("SIN", "NUMBER", BuiltInFunctionCategory.Math, "Returns sine.");
        span[44] = Fn("SINH", "NUMBER", BuiltInFunctionCategory.Math, "Returns hyperbolic sine.");
        span[45] = Fn("SQRT", "NUMBER", BuiltInFunctionCategory.Math, "Returns square root.");
        span[46] = Fn("TAN", "NUMBER", BuiltInFunctionCategory.Math, "Returns tangent.");
        span[47] = Fn("TANH", "NUMBER", BuiltInFunctionCategory.Math, "Returns hyperbolic tangent.");
        span[48] = Fn("TRUNC", "NUMBER", BuiltInFunctionCategory.Math, "Truncates to specified decimal places.");
        span[49] = Fn("WIDTH_BUCKET", "NUMBER", BuiltInFunctionCategory.Math, "Returns bucket number for value.");

        // DateTime functions fill indices 50 to 78, twenty-nine entries. Return types here include
        // multi-word strings such as TIMESTAMP WITH TIME ZONE and INTERVAL DAY TO SECOND, stored
        // exactly as written.
        span[50] = Fn("ADD_MONTHS", "DATE", BuiltInFunctionCategory.DateTime, "Adds months to date.");
        span[51] = Fn("CURRENT_DATE", "DATE", BuiltInFunctionCategory.DateTime, "Returns current date in session timezone.");
        span[52] = Fn("CURRENT_TIMESTAMP", "TIMESTAMP WITH TIME ZONE", BuiltInFunctionCategory.DateTime, "Returns current timestamp.");
        span[53] = Fn("DBTIMEZONE", "VARCHAR2", BuiltInFunctionCategory.DateTime, "Returns database timezone.");
        span[54] = Fn("EXTRACT", "NUMBER", BuiltInFunctionCategory.DateTime, "Extracts component from datetime.");
        span[55] = Fn("FROM_TZ", "TIMESTAMP WITH TIME ZONE", BuiltInFunctionCategory.DateTime, "Converts to timestamp with timezone.");
        span[56] = Fn("LAST_DAY", "DATE", BuiltInFunctionCategory.DateTime, "Returns last day of month.");
        span[57] = Fn("LOCALTIMESTAMP", "TIMESTAMP", BuiltInFunctionCategory.DateTime, "Returns current timestamp in session timezone.");
        span[58] = Fn("MONTHS_BETWEEN", "NUMBER", BuiltInFunctionCategory.DateTime, "Returns months between dates.");
        span[59] = Fn("NEW_TIME", "DATE", BuiltInFunctionCategory.DateTime, "Converts between timezones.");
        span[60] = Fn("NEXT_DAY", "DATE", BuiltInFunctionCategory.DateTime, "Returns next occurrence of weekday.");
        span[61] = Fn("NUMTODSINTERVAL", "INTERVAL DAY TO SECOND", BuiltInFunctionCategory.DateTime, "Converts number to interval.");
        span[62] = Fn("NUMTOYMINTERVAL", "INTERVAL YEAR TO MONTH", BuiltInFunctionCategory.DateTime, "Converts number to year-month interval.");
        span[63] = Fn("ORA_DST_AFFECTED", "NUMBER", BuiltInFunctionCategory.DateTime, "Checks if datetime is affected by DST.");
        span[64] = Fn("ORA_DST_CONVERT", "TIMESTAMP WITH TIME ZONE", BuiltInFunctionCategory.DateTime, "Converts for DST changes.");
        span[65] = Fn("ORA_DST_ERROR", "NUMBER", BuiltInFunctionCategory.DateTime, "Returns DST error code.");
        // Second ROUND entry: it has the same name as index 41 but a DATE return type and the
        // DateTime category. GetAll therefore contains two ROUND entries, and a lookup by name
        // alone finds both, while GetByCategory separates them. TRUNC at index 77 pairs with index
        // 48 the same way.
        span[66] = Fn("ROUND", "DATE", BuiltInFunctionCategory.DateTime, "Rounds date to specified unit.");
        span[67] = Fn("SESSIONTIMEZONE", "VARCHAR2", BuiltInFunctionCategory.DateTime, "Returns session timezone.");
        span[68] = Fn("SYS_EXTRACT_UTC", "TIMESTAMP", BuiltInFunctionCategory.DateTime, "Extracts UTC from timestamp.");
        span[69] = Fn("SYSDATE", "DATE", BuiltInFunctionCategory.DateTime, "Returns current date and time.");
        span[70] = Fn("SYSTIMESTAMP", "TIMESTAMP WITH TIME ZONE", BuiltInFunctionCategory.DateTime, "Returns system timestamp.");
        span[71] = Fn("TO_CHAR", "VARCHAR2", BuiltInFunctionCategory.DateTime, "Converts date/number to string.");
        span[72] = Fn("TO_DATE", "DATE", BuiltInFunctionCategory.DateTime, "Converts string to date.");
        span[73] = Fn("TO_DSINTERVAL", "INTERVAL DAY TO SECOND", BuiltInFunctionCategory.DateTime, "Converts string to interval.");
        span[74] = Fn("TO_TIMESTAMP", "TIMESTAMP", BuiltInFunctionCategory.DateTime, "Converts string to timestamp.");
        span[75] = Fn("TO_TIMESTAMP_TZ", "TIMESTAMP WITH TIME ZONE", BuiltInFunctionCategory.DateTime, "Converts to timestamp with timezone.");
        span[76] = Fn("TO_YMINTERVAL", "INTERVAL YEAR TO MONTH", BuiltInFunctionCategory.DateTime, "Converts string to year-month interval.");
        span[77] = Fn("TRUNC", "DATE", BuiltInFunctionCategory.DateTime, "Truncates date to specified unit.");
        span[78] = Fn("TZ_OFFSET", "VARCHAR2", BuiltInFunctionCategory.DateTime, "Returns timezone offset.");

        // Aggregate functions fill indices 79 to 127, forty-nine entries, the largest block. The
        // literal varies is used where no single return type is given, and the lower-case nested
        // table is another literal return-type string stored as written.
        span[79] = Fn("AVG", "NUMBER", BuiltInFunctionCategory.Aggregate, "Returns average value.");
        span[80] = Fn("COLLECT", "nested table", BuiltInFunctionCategory.Aggregate, "Aggregates into nested table.");
        span[81] = Fn("CORR", "NUMBER", BuiltInFunctionCategory.Aggregate, "Returns correlation coefficient.");
        span[82] = Fn("COUNT", "NUMBER", BuiltInFunctionCategory.Aggregate, "Returns count of rows.");
        span[83] = Fn("COVAR_POP", "NUMBER", BuiltInFunctionCategory.Aggregate, "Returns population covariance.");
        span[84] = Fn("COVAR_SAMP", "NUMBER", BuiltInFunctionCategory.Aggregate, "Returns sample covariance.");
        span[85] = Fn("CUME_DIST", "NUMBER", BuiltInFunctionCategory.Aggregate, "Returns cumulative distribution.");
        span[86] = Fn("DENSE_RANK", "NUMBER", BuiltInFunctionCategory.Aggregate, "Returns dense rank.");
        span[87] = Fn("FIRST", "varies", BuiltInFunctionCategory.Aggregate, "Returns first value in group.");
        span[88] = Fn("GROUP_ID", "NUMBER", BuiltInFunctionCategory.Aggregate, "Distinguishes duplicate groups.");
        span[89] = Fn("GROUPING", "NUMBER", BuiltInFunctionCategory.Aggregate, "Indicates superaggregate row.");
        span[90] = Fn("GROUPING_ID", "NUMBER", BuiltInFunctionCategory.Aggregate, "Returns grouping bitmap.");
        span[91] = Fn("LAST", "varies", BuiltInFunctionCategory.Aggregate, "Returns last value in group.");
        span[92] = Fn("LISTAGG", "VARCHAR2", BuiltInFunctionCategory.Aggregate, "Concatenates values with delimiter.");
        span[93] = Fn("MAX", "varies", BuiltInFunctionCategory.Aggregate, "Returns maximum value.");
        span[94] = Fn("MEDIAN", "NUMBER", BuiltInFunctionCategory.Aggregate, "Returns median value.");
        span[95] = Fn("MIN", "varies", BuiltInFunctionCategory.Aggregate, "Returns minimum value.");
        span[96] = Fn("PERCENT_RANK", "NUMBER", BuiltInFunctionCategory.Aggregate, "Returns percentile rank.");
        span[97] = Fn("PERCENTILE_CONT", "NUMBER", BuiltInFunctionCategory.Aggregate, "Returns continuous percentile.");
        span[98] = Fn("PERCENTILE_DISC", "varies", BuiltInFunctionCategory.Aggregate, "Returns discrete percentile.");
        span[99] = Fn("RANK", "NUMBER", BuiltInFunctionCategory.Aggregate, "Returns rank.");
        span[100] = Fn("REGR_AVGX", "NUMBER", BuiltInFunctionCategory.Aggregate, "Returns average of X.");
        span[101] = Fn("REGR_AVGY", "NUMBER", BuiltInFunctionCategory.Aggregate, "Returns average of Y.");
        span[102] = Fn("REGR_COUNT", "NUMBER", BuiltInFunctionCategory.Aggregate, "Returns count for regression.");
        span[103] = Fn("REGR_INTERCEPT", "NUMBER", BuiltInFunctionCategory.Aggregate, "Returns y-intercept.");
        span[104] = Fn("REGR_R2", "NUMBER", BuiltInFunctionCategory.Aggregate, "Returns coefficient of determination.");
        span[105] = Fn("REGR_SLOPE", "NUMBER", BuiltInFunctionCategory.Aggregate, "Returns slope.");
        span[106] = Fn("REGR_SXX", "NUMBER", BuiltInFunctionCategory.Aggregate, "Returns sum of squares of X.");
        span[107] = Fn("REGR_SXY", "NUMBER", BuiltInFunctionCategory.Aggregate, "Returns sum of products.");
        span[108] = Fn("REGR_SYY", "NUMBER", BuiltInFunctionCategory.Aggregate, "Returns sum of squares of Y.");
        span[109] = Fn("STATS_BINOMIAL_TEST", "NUMBER", BuiltInFunctionCategory.Aggregate, "Performs binomial test.");
        span[110] = Fn("STATS_CROSSTAB", "NUMBER", BuiltInFunctionCategory.Aggregate, "Performs crosstab analysis.");
        span[111] = Fn("STATS_F_TEST", "NUMBER", BuiltInFunctionCategory.Aggregate, "Performs F-test.");
        span[112] = Fn("STATS_KS_TEST", "NUMBER", BuiltInFunctionCategory.Aggregate, "Performs Kolmogorov-Smirnov test.");
        span[113] = Fn("STATS_MODE", "varies", BuiltInFunctionCategory.Aggregate, "Returns mode.");
        span[114] = Fn("STATS_MW_TEST", "NUMBER", BuiltInFunctionCategory.Aggregate, "Performs Mann-Whitney test.");
        span[115] = Fn("STATS_ONE_WAY_ANOVA", "NUMBER", BuiltInFunctionCategory.Aggregate, "Performs one-way ANOVA.");
        span[116] = Fn("STATS_T_TEST_INDEP", "NUMBER", BuiltInFunctionCategory.Aggregate, "Performs independent t-test.");
        span[117] = Fn("STATS_T_TEST_INDEPU", "NUMBER", BuiltInFunctionCategory.Aggregate, "Performs unpooled t-test.");
        span[118] = Fn("STATS_T_TEST_ONE", "NUMBER", BuiltInFunctionCategory.Aggregate, "Performs one-sample t-test.");
        span[119] = Fn("STATS_T_TEST_PAIRED", "NUMBER", BuiltInFunctionCategory.Aggregate, "Performs paired t-test.");
        span[120] = Fn("STATS_WSR_TEST", "NUMBER", BuiltInFunctionCategory.Aggregate, "Performs Wilcoxon test.");
        span[121] = Fn("STDDEV", "NUMBER", BuiltInFunctionCategory.Aggregate, "Returns standard deviation.");
        span[122] = Fn("STDDEV_POP", "NUMBER", BuiltInFunctionCategory.Aggregate, "Returns population std dev.");
        span[123] = Fn("STDDEV_SAMP", "NUMBER", BuiltInFunctionCategory.Aggregate, "Returns sample std dev.");
        span[124] = Fn("SUM", "NUMBER", BuiltInFunctionCategory.Aggregate, "Returns sum.");
        span[125] = Fn("VAR_POP", "NUMBER", BuiltInFunctionCategory.Aggregate, "Returns population variance.");
        span[126] = Fn("VAR_SAMP", "NUMBER", BuiltInFunctionCategory.Aggregate, "Returns sample variance.");
        span[127] = Fn("VARIANCE", "NUMBER", BuiltInFunctionCategory.Aggregate, "Returns variance.");

        // Ranking covers indices 128 to 135, eight entries. RANK, DENSE_RANK, CUME_DIST and
        // PERCENT_RANK are filed under Aggregate above, so this category does not return them.
        span[128] = Fn("FIRST_VALUE", "varies", BuiltInFunctionCategory.Ranking, "Returns first value in window.");
        span[129] = Fn("LAG", "varies", BuiltInFunctionCategory.Ranking, "Returns value from previous row.");
        span[130] = Fn("LAST_VALUE", "varies", BuiltInFunctionCategory.Ranking, "Returns last value in window.");
        span[131] = Fn("LEAD", "varies", BuiltInFunctionCategory.Ranking, "Returns value from next row.");
        span[132] = Fn("NTH_VALUE", "varies", BuiltInFunctionCategory.Ranking, "Returns nth value in window.");
        span[133] = Fn("NTILE", "NUMBER", BuiltInFunctionCategory.Ranking, "Divides rows into buckets.");
        span[134] = Fn("RATIO_TO_REPORT", "NUMBER", BuiltInFunctionCategory.Ranking, "Returns ratio of value to sum.");
        span[135] = Fn("ROW_NUMBER", "NUMBER", BuiltInFunctionCategory.Ranking, "Returns row number.");

        // Null-handling entries take indices 136 to 140. LNNVL is the only one with a fixed return
        // type; the rest use varies.
        span[136] = Fn("COALESCE", "varies", BuiltInFunctionCategory.Null, "Returns first non-null argument.");
        span[137] = Fn("LNNVL", "BOOLEAN", BuiltInFunctionCategory.Null, "Returns TRUE if condition is FALSE or NULL.");
        span[138] = Fn("NULLIF", "varies", BuiltInFunctionCategory.Null, "Returns NULL if arguments are equal.");
        span[139] = Fn("NVL", "varies", BuiltInFunctionCategory.Null, "Returns alternate if NULL.");
        span[140] = Fn("NVL2", "varies", BuiltInFunctionCategory.Null, "Returns value based on NULL/non-NULL.");

        // Conversion entries take indices 141 to 149, nine in all. TO_CHAR, TO_DATE and the other
        // TO_ date and interval converters sit in the DateTime block instead.
        span[141] = Fn("CAST", "varies", BuiltInFunctionCategory.Conversion, "Converts to specified type.");
        span[142] = Fn("CONVERT", "VARCHAR2", BuiltInFunctionCategory.Conversion, "Converts between character sets.");
        span[143] = Fn("TO_BINARY_DOUBLE", "BINARY_DOUBLE", BuiltInFunctionCategory.Conversion, "Converts to binary double.");
        span[144] = Fn("TO_BINARY_FLOAT", "BINARY_FLOAT", BuiltInFunctionCategory.Conversion, "Converts to binary float.");
        span[145] = Fn("TO_BLOB", "BLOB", BuiltInFunctionCategory.Conversion, "Converts to BLOB.");
        span[146] = Fn("TO_CLOB", "CLOB", BuiltInFunctionCategory.Conversion, "Converts to CLOB.");
        span[147] = Fn("TO_NCHAR", "NVARCHAR2", BuiltInFunctionCategory.Conversion, "Converts to national character.");
        span[148] = Fn("TO_NCLOB", "NCLOB", BuiltInFunctionCategory.Conversion, "Converts to national CLOB.");
        span[149] = Fn("TO_NUMBER", "NUMBER", BuiltInFunctionCategory.Conversion, "Converts string to number.");

        // Logical has just three entries, indices 150 to 152, all with return type varies.
        span[150] = Fn("DECODE", "varies", BuiltInFunctionCategory.Logical, "IF-THEN-ELSE in SQL.");
        span[151] = Fn("GREATEST", "varies", BuiltInFunctionCategory.Logical, "Returns greatest value.");
        span[152] = Fn("LEAST", "varies", BuiltInFunctionCategory.Logical, "Returns smallest value.");

        // Other begins here at index 153, but its entries are not contiguous. It covers 153 to
        // 180, including the XML entries, and again 191 to 196, thirty-four entries in all.
        // GetByCategory still returns them in index order. This block is not alphabetical.
        span[153] = Fn("CONNECT_BY_ROOT", "varies", BuiltInFunctionCategory.Other, "Returns root row value.");
        span[154] = Fn("SYS_CONNECT_BY_PATH", "VARCHAR2", BuiltInFunctionCategory.Other, "Returns path from root.");
        span[155] = Fn("BFILENAME", "BFILE", BuiltInFunctionCategory.Other, "Returns BFILE locator.");
        span[156] = Fn("EMPTY_BLOB", "BLOB", BuiltInFunctionCategory.Other, "Returns empty BLOB locator.");
        span[157] = Fn("EMPTY_CLOB", "CLOB", BuiltInFunctionCategory.Other, "Returns empty CLOB locator.");
        span[158] = Fn("CARDINALITY", "NUMBER", BuiltInFunctionCategory.Other, "Returns number of elements.");
        span[159] = Fn("POWERMULTISET", "nested table", BuiltInFunctionCategory.Other, "Returns all subsets.");
        span[160] = Fn("POWERMULTISET_BY_CARDINALITY", "nested table", BuiltInFunctionCategory.Other, "Returns subsets of size n.");
        span[161] = Fn("SET", "nested table", BuiltInFunctionCategory.Other, "Returns distinct elements.");

        // XML functions
        span[162] = Fn("XMLAGG", "XMLType", BuiltInFunctionCategory.Other, "Aggregates XML fragments.");
        // Every XML entry from 162 to 180 uses the Other category, so these entries are returned
        // only together with the other miscellaneous functions. Nothing in the data marks them as
        // XML except the name prefix.
        span[163] = Fn("XMLCAST", "varies", BuiltInFunctionCategory.Other, "Casts XML to SQL type.");
        span[164] = Fn("XMLCDATA", "XMLType", BuiltInFunctionCategory.Other, "Creates CDATA section.");
        span[165] = Fn("XMLCOLATTVAL", "XMLType", BuiltInFunctionCategory.Other, "Creates XML from columns.");
        span[166] = Fn("XMLCOMMENT", "XMLType", BuiltInFunctionCategory.Other, "Creates XML comment.");
        span[167] = Fn("XMLCONCAT", "XMLType", BuiltInFunctionCategory.Other, "Concatenates XML.");
        span[168] = Fn("XMLDIFF", "XMLType", BuiltInFunctionCategory.Other, "Returns difference between XML docs.");
        span[169] = Fn("XMLELEMENT", "XMLType", BuiltInFunctionCategory.Other, "Creates XML element.");
        span[170] = Fn("XMLEXISTS", "BOOLEAN", BuiltInFunctionCategory.Other, "Tests if XQuery returns results.");
        span[171] = Fn("XMLFOREST", "XMLType", BuiltInFunctionCategory.Other, "Creates XML from expressions.");
        span[172] = Fn("XMLPARSE", "XMLType", BuiltInFunctionCategory.Other, "Parses XML from string.");
        span[173] = Fn("XMLPATCH", "XMLType", BuiltInFunctionCategory.Other, "Applies diff to XML.");
        span[174] = Fn("XMLPI", "XMLType", BuiltInFunctionCategory.Other, "Creates processing instruction.");
        span[175] = Fn("XMLQUERY", "varies", BuiltInFunctionCategory.Other, "Evaluates XQuery.");
        span[176] = Fn("XMLROOT", "XMLType", BuiltInFunctionCategory.Other, "Creates XML root.");
        span[177] = Fn("XMLSEQUENCE", "XMLSequenceType", BuiltInFunctionCategory.Other, "Creates sequence of XML.");
        span[178] = Fn("XMLSERIALIZE", "VARCHAR2", BuiltInFunctionCategory.Other, "Serializes XML to string.");
        span[179] = Fn("XMLTABLE", "TABLE", BuiltInFunctionCategory.Other, "Creates table from XML.");
        span[180] = Fn("XMLTRANSFORM", "XMLType", BuiltInFunctionCategory.Other, "Applies XSLT transform.");

        // JSON functions
        span[181] = Fn("JSON_ARRAY", "VARCHAR2", BuiltInFunctionCategory.Json, "Creates JSON array.");
        // JSON entries run from 181 to 190 and are the only ones in the Json category, ten in all.
        // JSON_TABLE shares the literal TABLE return type with XMLTABLE.
        span[182] = Fn("JSON_ARRAYAGG", "VARCHAR2", BuiltInFunctionCategory.Json, "Aggregates into JSON array.");
        span[183] = Fn("JSON_DATAGUIDE", "CLOB", BuiltInFunctionCategory.Json, "Returns JSON data guide.");
        span[184] = Fn("JSON_EXISTS", "BOOLEAN", BuiltInFunctionCategory.Json, "Tests if JSON path exists.");
        span[185] = Fn("JSON_MERGEPATCH", "VARCHAR2", BuiltInFunctionCategory.Json, "Merges JSON documents.");
        span[186] = Fn("JSON_OBJECT", "VARCHAR2", BuiltInFunctionCategory.Json, "Creates JSON object.");
        span[187] = Fn("JSON_OBJECTAGG", "VARCHAR2", BuiltInFunctionCategory.Json, "Aggregates into JSON object.");
        span[188] = Fn("JSON_QUERY", "VARCHAR2", BuiltInFunctionCategory.Json, "Queries JSON for JSON value.");
        span[189] = Fn("JSON_TABLE", "TABLE", BuiltInFunctionCategory.Json, "Creates table from JSON.");
        span[190] = Fn("JSON_VALUE", "VARCHAR2", BuiltInFunctionCategory.Json, "Extracts scalar from JSON.");

        // Utility/System
        span[191] = Fn("ORA_HASH", "NUMBER", BuiltInFunctionCategory.Other, "Returns hash value.");
        // This group is split by category: indices 191 to 196 are filed as Other, and 197 to 202
        // as System.
        span[192] = Fn("RAWTOHEX", "VARCHAR2", BuiltInFunctionCategory.Other, "Converts RAW to hex.");
        span[193] = Fn("HEXTORAW", "RAW", BuiltInFunctionCategory.Other, "Converts hex to RAW.");
        span[194] = Fn("ROWIDTOCHAR", "VARCHAR2", BuiltInFunctionCategory.Other, "Converts ROWID to string.");
        span[195] = Fn("CHARTOROWID", "ROWID", BuiltInFunctionCategory.Other, "Converts string to ROWID.");
        span[196] = Fn("STANDARD_HASH", "RAW", BuiltInFunctionCategory.Other, "Returns cryptographic hash.");
        // System entries start here and run to the last index, 202, six entries in all.
        span[197] = Fn("SYS_CONTEXT", "VARCHAR2", BuiltInFunctionCategory.System, "Returns context attribute.");
        span[198] = Fn("SYS_GUID", "RAW", BuiltInFunctionCategory.System, "Returns globally unique identifier.");
        span[199] = Fn("SYS_TYPEID", "RAW", BuiltInFunctionCategory.System, "Returns type ID.");
        span[200] = Fn("UID", "NUMBER", BuiltInFunctionCategory.System, "Returns user ID.");
        span[201] = Fn("USER", "VARCHAR2", BuiltInFunctionCategory.System, "Returns current user name.");
        // Final slot; its index must be capacity minus one. The deprecation note exists only in
        // the description text, so no other field carries it.
        span[202] = Fn("USERENV", "VARCHAR2", BuiltInFunctionCategory.System, "Returns session info (deprecated).");

        // The list is returned with Count 203 and every slot assigned. The span goes out of scope
        // here, so nothing else holds a view of the backing array.
        return list;

        // A static local helper, so it captures nothing from CreateFunctions. It copies its four
        // arguments into a new BuiltInFunctionInfo through the object initializer without checking
        // them, so a null or empty value would be stored as given.
        static BuiltInFunctionInfo Fn(string name, string returnType, BuiltInFunctionCategory category, string description)
            => new() { Name = name, ReturnType = returnType, Category = category, Description = description };
    }
}
