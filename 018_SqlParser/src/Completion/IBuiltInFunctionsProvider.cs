namespace SqlParser.Completion;

/// <summary>
/// Provider interface for dialect-specific built-in functions.
/// </summary>
public interface IBuiltInFunctionsProvider
{
    /// <summary>
    /// Name of the SQL dialect this provider supports.
    /// </summary>
    string DialectName { get; }

    /// <summary>
    /// Get all built-in functions for this dialect.
    /// </summary>
    IReadOnlyList<BuiltInFunctionInfo> GetAll();

    /// <summary>
    /// Get built-in functions filtered by category.
    /// </summary>
    IReadOnlyList<BuiltInFunctionInfo> GetByCategory(BuiltInFunctionCategory category);
}
