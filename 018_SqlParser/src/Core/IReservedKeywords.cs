namespace SqlParser.Core;

/// <summary>
/// Interface for database-specific reserved word lookup.
/// </summary>
public interface IReservedKeywords
{
    /// <summary>Check if word is reserved in this dialect (case-insensitive).</summary>
    bool IsReserved(string word);
}
