using System.Xml.Linq;

namespace LINQPad.Extensibility.DataContext
{
	/// <summary>
	/// A connection as the drivers see it: the database details, the driver's own settings
	/// (DriverData) and, for static drivers, the user's data-context type. The host's Repository
	/// implements it.
	/// </summary>
	public interface IConnectionInfo
	{
		IDatabaseInfo DatabaseInfo { get; }
		ICustomTypeInfo CustomTypeInfo { get; }
		IDynamicSchemaOptions DynamicSchemaOptions { get; }
		/// <summary>Settings that belong to the driver, kept with the connection.</summary>
		XElement DriverData { get; set; }
		string AppConfigPath { get; set; }
		string DisplayName { get; set; }
		bool IsProduction { get; set; }
		bool Persist { get; set; }
		/// <summary>A server connection lists its databases as soon as the program starts.</summary>
		bool PopulateChildrenOnStartup { get; set; }
		/// <summary>A deep copy that can be changed without touching this connection.</summary>
		IConnectionInfo CreateCopy ();
	}

	public interface IDatabaseInfo
	{
		string Provider { get; set; }
		string Server { get; set; }
		string Database { get; set; }
		string UserName { get; set; }
		string Password { get; set; }
		bool SqlSecurity { get; set; }
		bool AttachFile { get; set; }
		string AttachFileName { get; set; }
		string CustomCxString { get; set; }
		bool EncryptCustomCxString { get; set; }
		bool EncryptTraffic { get; set; }
		string TenantID { get; set; }
		bool UniversalAuthentication { get; set; }
		bool ActiveDirectoryAuthentication { get; set; }
		bool AuthenticateWithExternalBrowser { get; set; }
		/// <summary>SQL Server user instance; SQL CE's maximum database size in MB (0 for the default); "Azure" for Azure SQL.</summary>
		bool UserInstance { get; set; }
		int MaxDatabaseSize { get; set; }
		string DbVersion { get; set; }
		bool IsAzure { get; }
		bool IsSqlCE { get; }
		bool IsSqlServerOrAzure { get; }

		/// <summary>The connection string (CustomCxString when set, else one built for SQL Server).</summary>
		string GetCxString ();

		/// <summary>As GetCxString, asking password() for the password; null when it returns null (cancelled).</summary>
		string GetCxString (Func<string> password);
	}

	/// <summary>How a dynamic driver names and filters what it reads from the database.</summary>
	public interface IDynamicSchemaOptions
	{
		bool NoPluralization { get; set; }
		bool NoCapitalization { get; set; }
		bool ConvertUnderscoresToPascal { get; set; }
		int NamingServiceVersion { get; set; }
		bool ExcludeRoutines { get; set; }
		bool IncludeSystemObjects { get; set; }
		bool AlphabetizeColumns { get; set; }
		string SchemasToIncludeRegex { get; set; }
		string SchemasToExcludeRegex { get; set; }
		string TablesToIncludeRegex { get; set; }
		string TablesToExcludeRegex { get; set; }
		/// <summary>Schemas and objects to include or leave out, as lists that may hold the SQL wildcards % and _.</summary>
		string SchemasToInclude { get; set; }
		string SchemasToExclude { get; set; }
		string ObjectsToInclude { get; set; }
		string ObjectsToExclude { get; set; }
		bool AlwaysPrefixWithSchemaName { get; set; }
		/// <summary>Date and time columns map to DateOnly and TimeOnly.</summary>
		bool AllowDateOnlyTimeOnly { get; set; }
	}

	/// <summary>The user's own data-context type (static drivers).</summary>
	public interface ICustomTypeInfo
	{
		string CustomAssemblyPath { get; set; }
		string CustomTypeName { get; set; }
		string CustomMetadataPath { get; set; }
		bool TargetsAspNet { get; set; }
		string GetAbsoluteCustomAssemblyPath ();
		bool IsEquivalent (ICustomTypeInfo other);
		/// <summary>Full names of the public types in the custom assembly that derive from baseTypeName.</summary>
		Task<string[]> GetCustomTypesInAssemblyAsync (string baseTypeName, CancellationToken cancelToken = default);
	}
}
