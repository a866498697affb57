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
