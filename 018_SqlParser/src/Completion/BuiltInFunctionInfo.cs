/*
 * Describes a built-in SQL function by name, return type, category and optional description.
 */
namespace SqlParser.Completion;

public sealed class BuiltInFunctionInfo
{
    public required string Name { get; init; }
    public required string ReturnType { get; init; }
    public BuiltInFunctionCategory Category { get; init; }
    public string? Description { get; init; }
}
