/*
 * Marks whether a schema function is scalar or aggregate.
 */
namespace SqlParser.Completion;

/// <summary>
/// The type of schema function.
/// </summary>
public enum SchemaFunctionType
{
    Scalar,
    Aggregate,
}
