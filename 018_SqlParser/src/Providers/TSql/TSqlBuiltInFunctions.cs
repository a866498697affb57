using System.Collections.Generic;

namespace SqlParser.Providers.TSql;

/// <summary>
/// Static class providing access to T-SQL (SQL Server) built-in functions.
/// </summary>
internal static class TSqlBuiltInFunctions
{
    /// <summary>
    /// All T-SQL built-in functions.
    /// </summary>
    public static IReadOnlyList<SqlParser.Completion.BuiltInFunctionInfo> All => TSqlBuiltInFunctionsProvider.Instance.GetAll();
}
