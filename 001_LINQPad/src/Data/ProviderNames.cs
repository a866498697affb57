namespace LINQPad.Data;

/// <summary>
/// Names of ADO.NET and EF Core providers, and which SQL dialect each speaks.
/// </summary>
public static class ProviderNames
{
	/// <summary>
	/// The SQL dialect of an EF Core provider package ("SQL Server", "SQLite", "Oracle", "MySQL",
	/// "PostgreSQL"), or null for one that isn't known.
	/// </summary>
	public static string ClassifyEFProviderDialect (string efProviderID) => efProviderID switch
	{
		"Microsoft.EntityFrameworkCore.SqlServer" => "SQL Server",
		"Microsoft.EntityFrameworkCore.Sqlite" => "SQLite",
		"Oracle.EntityFrameworkCore" => "Oracle",
		"Pomelo.EntityFrameworkCore.MySql" => "MySQL",
		"Npgsql.EntityFrameworkCore.PostgreSQL" => "PostgreSQL",
		_ => null
	};

	/// <summary>True for the SQL Server Compact 4.0 provider.</summary>
	public static bool IsSqlCE40 (string provider) => string.Equals (provider, "System.Data.SqlServerCe.4.0", StringComparison.OrdinalIgnoreCase);
}
