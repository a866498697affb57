using SqlParser.Providers.MySQL;
using SqlParser.Providers.Oracle;
using SqlParser.Providers.PostgreSQL;
using SqlParser.Providers.SQLite;
using SqlParser.Providers.TSql;

namespace SqlParser;

/// <summary>
/// Factory for creating SQL parser instances.
/// </summary>
public static class SqlParserFactory
{
    /// <summary>
    /// Creates a parser instance for the specified database provider.
    /// </summary>
    /// <param name="provider">The database provider.</param>
    /// <returns>A SQL parser instance.</returns>
    /// <exception cref="NotSupportedException">The provider is not supported.</exception>
    public static ISqlParser Create(DatabaseProvider provider) => provider switch
    {
        DatabaseProvider.TSql => new TSqlLanguageParser(),
        DatabaseProvider.SQLite => new SQLiteLanguageParser(),
        DatabaseProvider.PostgreSQL => new PostgreSQLLanguageParser(),
        DatabaseProvider.MySQL => new MySQLLanguageParser(),
        DatabaseProvider.Oracle => new OracleLanguageParser(),
        _ => throw new NotSupportedException($"Database provider '{provider}' is not supported.")
    };

    /// <summary>
    /// Creates a T-SQL parser instance.
    /// </summary>
    /// <returns>A T-SQL parser instance.</returns>
    public static ISqlParser CreateTSqlParser() => Create(DatabaseProvider.TSql);

    /// <summary>
    /// Creates a SQLite parser instance.
    /// </summary>
    /// <returns>A SQLite parser instance.</returns>
    public static ISqlParser CreateSQLiteParser() => Create(DatabaseProvider.SQLite);

    /// <summary>
    /// Creates a PostgreSQL parser instance.
    /// </summary>
    /// <returns>A PostgreSQL parser instance.</returns>
    public static ISqlParser CreatePostgreSQLParser() => Create(DatabaseProvider.PostgreSQL);

    /// <summary>
    /// Creates a MySQL parser instance.
    /// </summary>
    /// <returns>A MySQL parser instance.</returns>
    public static ISqlParser CreateMySQLParser() => Create(DatabaseProvider.MySQL);

    /// <summary>
    /// Creates an Oracle parser instance.
    /// </summary>
    /// <returns>An Oracle parser instance.</returns>
    public static ISqlParser CreateOracleParser() => Create(DatabaseProvider.Oracle);
}
