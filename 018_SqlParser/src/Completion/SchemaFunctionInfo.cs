namespace SqlParser.Completion;

/// <summary>
/// Represents function information from the database schema.
/// </summary>
public sealed class SchemaFunctionInfo
{
    /// <summary>Gets the function name.</summary>
    public required string Name { get; init; }
    
    /// <summary>Gets the schema name containing the function.</summary>
    public string? Schema { get; init; }
    
    /// <summary>Gets the database name containing the function.</summary>
    public string? Database { get; init; }
    
    /// <summary>Gets the function type (scalar, table-valued, or aggregate).</summary>
    public SchemaFunctionType FunctionType { get; init; }
    
    /// <summary>Gets the return type of the function.</summary>
    public string? ReturnType { get; init; }
    
    /// <summary>Gets the function description or documentation.</summary>
    public string? Description { get; init; }
    
    /// <summary>
    /// Gets the fully qualified name (Database.Schema.Function).
    /// </summary>
    public string FullyQualifiedName => string.Join(".", 
        new[] { Database, Schema, Name }.Where(s => !string.IsNullOrEmpty(s)));
}
