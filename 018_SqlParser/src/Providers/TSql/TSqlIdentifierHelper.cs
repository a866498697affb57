/*
 * Normalizes and splits T-SQL identifiers. The splitting is delegated to
 * TSqlParseTreeUtilities.ParseFullTableName, and ParseIdentifierParts reorders its parts from last
 * to first.
 */
namespace SqlParser.Providers.TSql;

/// <summary>
/// Shared identifier parsing utilities for T-SQL context extractors.
/// Provides consistent identifier normalization and multi-part identifier parsing.
/// </summary>
internal static class TSqlIdentifierHelper
{
    /// <summary>
    /// Strips T-SQL brackets and quotes from an identifier.
    /// Handles: [identifier], "identifier", 'identifier', and combinations.
    /// </summary>
    public static string StripBrackets(string identifier)
    {
        if (string.IsNullOrEmpty(identifier))
            return identifier;

        // Trim removes any run of the listed characters from each end independently, so "[name]"
        // and "'name'" both give name, and "[a]]" gives a. Spaces left outside after that removal
        // are trimmed too.
        return identifier.Trim('[', ']', '"', '\'').Trim();
    }

    /// <summary>
    /// Parses a multi-part identifier (database.schema.name, schema.name, or name).
    /// Returns array with parts in order.
    /// </summary>
    /// <remarks>
    /// Handles bracketed identifiers within each part: [schema].[table] → ["schema", "table"]
    /// </remarks>
    public static string[] ParseMultiPartIdentifier(string fullName)
    {
        return TSqlParseTreeUtilities.ParseFullTableName(fullName);
    }

    /// <summary>
    /// Splits a multi-part identifier into (objectName, schema, database) tuple.
    /// 1-part: (name, null, null)
    /// 2-part: (name, schema, null)
    /// 3-part: (name, schema, database)
    /// </summary>
    public static (string ObjectName, string? Schema, string? Database) ParseIdentifierParts(string fullName)
    {
        var parts = ParseMultiPartIdentifier(fullName);

        // "db.dbo.t" gives (t, dbo, db). Zero or more than three parts yield an empty object name
        // instead of an exception.
        return parts.Length switch
        {
            3 => (parts[2], parts[1], parts[0]), // database.schema.object
            2 => (parts[1], parts[0], null),     // schema.object
            1 => (parts[0], null, null),         // object
            _ => (string.Empty, null, null)
        };
    }
}
