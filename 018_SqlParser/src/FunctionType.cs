/*
 * Sorts functions by where they may appear, so completion offers each one only in fitting clauses.
 */
namespace SqlParser;

/// <summary>
/// Classification of function types for context-aware completion.
/// </summary>
public enum FunctionType
{
    TableValued,      // TVF - used in FROM clause
    Scalar,           // Scalar - used in SELECT/WHERE/etc
    Aggregate,        // Aggregate - used with GROUP BY
    Undetermined      // Cannot determine type
}
