/*
 * Logs database commands from Entity Framework Core as script text and describes which provider
 * packages and versions can be offered. The logger provider hands out loggers that write each
 * command to one shared static writer, and only while the engine has SQL translation turned on.
 * EFProvider reads a version list once: a built-in text, or a newer file on disk if its timestamp
 * is later. Each line of that list becomes a provider through `go`, and only providers this
 * machine can run are kept. Lookups (`Find`, `GroupedByID`) and code generation
 * (`UseDatabaseStatement`, `GetNuGetPackages`) all work over that one cached array.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using LINQPad.Data;
using LINQPad.Extensibility.DataContext;
using LINQPad.Drivers.MySql;
using LINQPad.Drivers.Oracle;
using LINQPad.Drivers.Postgres;
using LINQPad.Drivers.SqlClient;
using LINQPad.Drivers.Sqlite;
using LINQPad.Drivers.EFCore.SqlClient;
using LINQPad.Drivers.EFCore.MySql;
using LINQPad.Drivers.EFCore.Oracle;
using LINQPad.Drivers.EFCore.Postgres;
using LINQPad.Drivers.EFCore.Sqlite;
using DbSchema = LINQPad.Extensibility.DataContext.DbSchema;

namespace LINQPad.Drivers.EFCore;

/// <summary>
/// Registered as a single shared instance, since the constructor is private. Every logger it
/// creates writes to the same static EFLINQPadlogger.TextWriter, so the category name plays no
/// part.
/// </summary>
class EFLINQPadProvider : ILoggerProvider
{
	public static readonly EFLINQPadProvider Instance = new EFLINQPadProvider();
	
	private EFLINQPadProvider() { }
	
	public ILogger CreateLogger(string categoryName) => new EFLINQPadlogger();

	public void Dispose()
	{
	}
}

class EFLINQPadlogger : ILogger
{
	/// <summary>
	/// Shared by all loggers and read on every log call, so output goes nowhere until this is set.
	/// Logging stops again when it is set back to null.
	/// </summary>
	public static TextWriter TextWriter;
	
	public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
		Func<TState, Exception, string> formatter)
	{
		// The global switch is checked first, so nothing is written while SQL translations are
		// off, whatever the log level.
		if(!ExecutionEngine.SqlTranslationsEnabled) return;
		if(logLevel >= LogLevel.Information && TextWriter != null)
		{
			// Any state that is not a key/value sequence becomes null here and is dropped in
			// Write. Only structured command events are printed.
			Write(state as IEnumerable<KeyValuePair<string, object>>);
		}
	}

	private void Write(IEnumerable<KeyValuePair<string, object>> data)
	{
		if(data == null) return;
		var TextWriter = EFLINQPadlogger.TextWriter;
		if(TextWriter == null) return;
		
		var parameters = data.FirstOrDefault(x => x.Key == "parameters").Value as string;
		// `as CommandType?` unboxes a boxed enum value, and gives null when the key is missing or
		// holds some other type. A null type is then printed as plain text.
		var commandType = data.FirstOrDefault(x => x.Key == "commandType").Value as CommandType?;
		var commandText = data.FirstOrDefault(x => x.Key == "commandText").Value as string;

		if(commandText == null)
			return;

		// Loggers may be called from several threads at once. Locking on the shared writer keeps
		// each parameters block, command and GO together.
		lock(TextWriter)
		{
			if(!string.IsNullOrEmpty(parameters))
			{
				TextWriter.WriteLine("-- Region Parameters");
				TextWriter.WriteLine("-- " + parameters);
				TextWriter.WriteLine("-- EndRegion");
			}

			// Text commands print as they are, TableDirect becomes a select of the named table,
			// and every other type (such as a stored procedure) is printed as "exec name".
			if(commandType == null || commandType == CommandType.Text)
				TextWriter.WriteLine(commandText);
			else if(commandType == CommandType.TableDirect)
				TextWriter.WriteLine("select * from " + commandText);
			else
			{
				var sb = new StringBuilder("exec ");
				sb.Append(commandText);
				TextWriter.WriteLine(sb.ToString());
			}

			// Each command ends with a GO line plus an extra blank line, which separates batches
			// in the output.
			TextWriter.WriteLine("GO\r\n");
		}
	}


	public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;
	/// <summary>
	/// Scopes are not supported; null is returned and nothing is tracked.
	/// </summary>
	public IDisposable BeginScope<TState>(TState state) => null;
}

class EFProvider
{
	public readonly KnownDatabase Database;
	public readonly string FriendlyName;
	public readonly string ProviderID;
	public readonly string ProviderVersionString;
	public readonly string EFVersionString;
	public readonly string SecurityPatches;
	public readonly Version ProviderVersion;
	public readonly Version EFVersion;
	public readonly string CxAssembly;
	public readonly string CxTypeName;
	public readonly string OptionsBuilderAssembly;
	public readonly Func<EFProvider, DbSchema.Database, UseDatabaseStatement> OptionsBuilderCodeInjection;
	/// <summary>
	/// Optional. When it is null, GetSchemaReader returns null and both Supports* flags come out
	/// false.
	/// </summary>
	readonly Func<EFProvider, IConnectionInfo, IDbSchemaReader> _getSchemaReader;

	/// <summary>
	/// Only the major number decides. For example, EF 9.0 needs framework 8 and EF 10.2 needs 10,
	/// while anything below 6 returns null, meaning no requirement.
	/// </summary>
	public static Version GetMinimumFrameworkVersionRequirement(Version efVersion)
	{
		if(efVersion.Major >= 11) return new Version(11, 0, 0);
		else if(efVersion.Major >= 10) return new Version(10, 0, 0);
		else if(efVersion.Major >= 8) return new Version(8, 0, 0);
		else if(efVersion.Major >= 6) return new Version(6, 0, 0);
		return null;
	}

	public bool CanRunOnThisMachine
	{
		get
		{
			var minVer = GetMinimumFrameworkVersionRequirement(EFVersion);
			if(minVer == null) return true;

			var installedVersion = DataContextDriver.GetHighestInstalledFrameworkVersion();
			// Only major versions are compared. An EF 9 provider (minimum 8) passes on a machine
			// whose highest framework is 8.0.x.
			return installedVersion.Major >= minVer.Major;
		}
	}
	
	public IDbSchemaReader GetSchemaReader(IConnectionInfo cxInfo) => _getSchemaReader?.Invoke(this, cxInfo);
	
	/// <summary>
	/// Builds a schema reader with no connection just to inspect its type map, then caches the
	/// answer so this runs only once per provider.
	/// </summary>
	public bool SupportsSpatialTypes => _supportsSpatialTypes ??= GetSchemaReader(null)?.TypeMap is EFTypeMap etm && etm.SupportsSpatialTypes;
	bool? _supportsSpatialTypes;
	
	public bool SupportsHierarchyID => _supportsHierarchyID ??= GetSchemaReader(null)?.TypeMap is EFTypeMap etm && etm.SupportsHierarchyID(this);
	bool? _supportsHierarchyID;
	
	public bool SupportsTransactionIsolationLevels => Database != KnownDatabase.SQLite;

	public (string Name, string Version)[] GetNuGetPackages(bool withSpatialTypes, bool withHierarchyID, bool withSecurityPatches)
	{
		// Always includes the provider package plus the Design and Proxies packages, all pinned to
		// the listed versions. The spatial and HierarchyId add-ons take the provider's version.
		IEnumerable<(string Name, string Version)> packages = [
			(ProviderID, ProviderVersionString),
			("Microsoft.EntityFrameworkCore.Design", EFVersionString),
			("Microsoft.EntityFrameworkCore.Proxies", EFVersionString),
		];
		if(withSpatialTypes && SupportsSpatialTypes)
			packages = packages.Append((ProviderID + ".NetTopologySuite", ProviderVersionString));
		if(withHierarchyID && SupportsHierarchyID)
			packages = packages.Append((ProviderID + ".HierarchyId", ProviderVersionString));
		// SecurityPatches holds "name,version" pairs separated by semicolons. For example,
		// "A,1.2;B,3.4" adds (A, 1.2) and (B, 3.4), and every pair needs a comma.
		if(withSecurityPatches && !string.IsNullOrEmpty(SecurityPatches))
			packages = packages.Concat(SecurityPatches
				.Split(';').Select(patch => new { patch, parts = patch.Split(',') })
				.Select(c => (c.parts[0], c.parts[1])));
		// Returns the sequence as it is when it is already an array, otherwise copies it into one.
		return packages is (string Name, string Version)[] casted ? casted : packages.ToArray();
	}
	
	public EFProvider(KnownDatabase database, string friendlyName, string providerID, string providerVersion, string efVersion, string securityPatches,
		string cxAssembly, string cxTypeName, string optionsBuilderAssembly,
		Func<EFProvider, DbSchema.Database, UseDatabaseStatement> optionsBuilderCodeInjection = null,
		Func<EFProvider, IConnectionInfo, IDbSchemaReader> getSchemaReader = null)
	{
		Database = database;
		FriendlyName = friendlyName;
		ProviderID = providerID;
		ProviderVersionString = providerVersion;
		EFVersionString = efVersion;
		SecurityPatches = securityPatches?.Trim();
		CxAssembly = cxAssembly;
		CxTypeName = cxTypeName;
		OptionsBuilderAssembly = optionsBuilderAssembly;
		OptionsBuilderCodeInjection = optionsBuilderCodeInjection;
		_getSchemaReader = getSchemaReader;
		// Only the leading run of digits and dots is parsed, so "8.0.0-rc.1" becomes Version
		// 8.0.0. A string that does not start with a number throws here.
		EFVersion = new Version(new string(EFVersionString.TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()));
		ProviderVersion = new Version(new string(ProviderVersionString.TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()));
	}
	
	// Finds a provider from its NuGet package id, preferring an exact match on both id and
	// version, before falling back to the latest version of the package with that id.
	public static EFProvider Find(string id, string optionalVersion)
	{
		lock(All)
		{
			// Single-entry cache of the last query, which also repeats a null result for the same
			// id and version.
			if(id == _lastID && optionalVersion == _lastVersion)
				return _lastProvider;
		}

		// Without a version this takes the first entry with the id in list order. That entry is
		// the newest only if the list puts newer versions first.
		var r = All.FirstOrDefault(p => p.ProviderID.Equals(id, StringComparison.OrdinalIgnoreCase)
			&& (string.IsNullOrEmpty(optionalVersion) || p.ProviderVersionString.Equals(optionalVersion, StringComparison.OrdinalIgnoreCase)));

		if(r == null && !string.IsNullOrEmpty(optionalVersion))
		{
			// Prefer a pre-release provider when the input has a suffix, otherwise fall back on a major.minor match
			// before settling for whatever the latest version of the package is.
			if(optionalVersion.Contains('-'))
				r = All.FirstOrDefault(p => p.ProviderID.Equals(id, StringComparison.OrdinalIgnoreCase)
					&& p.ProviderVersionString.Contains('-'));
			else if(Version.TryParse(optionalVersion, out var parsedVersion))
				r = All.FirstOrDefault(p => p.ProviderID.Equals(id, StringComparison.OrdinalIgnoreCase)
					&& p.ProviderVersionString.StartsWith(parsedVersion.Major + "." + parsedVersion.Minor + "."));

			// Fall back to the latest version of the package with this id regardless of optionalVersion's format
			r ??= All.FirstOrDefault(p => p.ProviderID.Equals(id, StringComparison.OrdinalIgnoreCase));
		}
		
		lock(All)
		{
			_lastID = id;
			_lastVersion = optionalVersion;
			_lastProvider = r;
		}
		return r;
	}
	
	/// <summary>
	/// Shared by all callers of Find and written under the lock on All, so the id, version and
	/// result always belong to the same query.
	/// </summary>
	static string _lastID, _lastVersion;
	static EFProvider _lastProvider;
	
	/// <summary>
	/// GroupBy keeps the order in which ids first appear, and the list order within each group.
	/// ProviderGroup.LatestVersion then takes the first entry of each group.
	/// </summary>
	public static ProviderGroup[] GroupedByID => _groupedByID ??= All.GroupBy(x => x.ProviderID).Select(x => new ProviderGroup(x)).ToArray();
	static ProviderGroup[] _groupedByID;

	private static readonly object _allLock = new();
	/// <summary>
	/// Built lazily under _allLock, so the version list is read and parsed at most once, even when
	/// several threads ask at the same time.
	/// </summary>
	public static EFProvider[] All => WithLock(() => _all ??= GetAll());
	static EFProvider[] _all;

	static T WithLock<T>(Func<T> func)
	{
		lock(_allLock)
		{
			return func();
		}
	}

	// Load all the verified providers once
	static EFProvider[] GetAll()
	{
		return GetAllCore();
	}

	/// <summary>
	/// Checks each provider's database engine against the dialect name that
	/// ProviderNames.ClassifyEFProviderDialect gives for its package id. It throws on the first
	/// mismatch. An engine outside the five listed expects null.
	/// </summary>
	public static void ValidateGateDialectClassification(IReadOnlyList<EFProvider> providers)
	{
		foreach(var provider in providers)
		{
			var expectedSqlServer = provider.Database switch
			{
				KnownDatabase.SQLServer => "SQL Server",
				KnownDatabase.SQLite => "SQLite",
				KnownDatabase.Oracle => "Oracle",
				KnownDatabase.MySQL => "MySQL",
				KnownDatabase.Postgres => "PostgreSQL",
				_ => null,
			};

			var classified = ProviderNames.ClassifyEFProviderDialect(provider.ProviderID);
			if(classified != expectedSqlServer)
				throw new InvalidOperationException(
					$"EF provider id '{provider.ProviderID}' resolves to engine {provider.Database}, but Repository.GetDialect classifies " +
					$"it as '{classified ?? "(null)"}' (expected '{expectedSqlServer ?? "(null)"}'). The integrated-auth gate relies on " +
					$"this agreement to gate SQL Server SSPI connections against an off-box NetNTLM leak; reconcile the provider " +
					$"id with ProviderNames.ClassifyEFProviderDialect before shipping.");
		}
	}

	static EFProvider[] GetAllCore()
	{
		var sw = System.Diagnostics.Stopwatch.StartNew();

		// The built-in list is always parsed first. Its timestamp is the baseline that a file on
		// disk must beat, and it is also the fallback.
		var noNew = GetAll(EFCoreProviderVersionText.Text);

		// See if we can use a newer one:
		var f = Path.Combine(Path.GetDirectoryName(typeof(EFProvider).Assembly.Location), $"EFProviderVersions.{Internal.Diagnostics.LINQPadMajorVersion}.txt");
		if(File.Exists(f))
		{
			try
			{
				var text = File.ReadAllText(f);
				// The first line must hold a date. A bad date or a missing newline throws, and the
				// built-in list is kept.
				var timestampFile = DateTime.Parse(text.Substring(0, text.IndexOf('\n')).Trim());
				if(timestampFile > noNew.LastModified)
				{
					var yesNew = GetAll(text);
					sw.Stop();
					// A file that parses but yields fewer than five usable providers is ignored in
					// favour of the built-in list.
					if(yesNew.Providers.Length >= 5)
						return yesNew.Providers; // Should have the same length, unless the newer file is corrupt
				}
			}
			catch
			{
				// You best not crash
			}
		}

		sw.Stop();
		return noNew.Providers;
	}

	static (DateTime LastModified, EFProvider[] Providers) GetAll(string text)
	{
		// Empty lines are removed. The first remaining line is the timestamp, and every later line
		// needs at least three words separated by whitespace.
		var fileLines = text.Split("\n", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

		var timestamp = DateTime.Parse(fileLines[0]);
		
		IEnumerable<EFProvider> provs =
			from fileLine in fileLines.Skip(1)
			let line = fileLine.Trim()
			let words = line.Split() // packageID providerVersion efCoreVersion securityPatches
			let p = go(words[0], words[1], words[2], words.Length > 3 ? words[3] : null)
			where p != null && p.CanRunOnThisMachine
			select p;
		return (timestamp, provs.ToArray());
	}

	/// <summary>
	/// Maps a package id to its engine, connection assembly and type, options-builder call and
	/// schema reader. The version only flows into the provider.
	/// </summary>
	internal static EFProvider go(string packageID, string providerVersion, string efCoreVersion, string securityPatches) => (packageID, providerVersion) switch
	{
		("Oracle.EntityFrameworkCore", _) => new EFProvider(KnownDatabase.Oracle, "Oracle", packageID, providerVersion, efCoreVersion, securityPatches,
			 "Oracle.ManagedDataAccess.dll", "Oracle.ManagedDataAccess.Client.OracleConnection", "Oracle.EntityFrameworkCore.dll",
			 optionsBuilderCodeInjection: (_, db) => new UseDatabaseStatement("UseOracle", []),
			 getSchemaReader: (p, cx) => new OracleSchemaReader(EFOracleTypeMap.Instance)
			),
		("Pomelo.EntityFrameworkCore.MySql", _) => ((Func<EFProvider>)(() =>
		{
			// For an EF version such as "3.1.10" the major is 3, so this is legacy: the MySql.Data
			// connection type is used and no server version argument is generated. From EF 5 on,
			// AutoDetect is passed.
			var legacy = int.TryParse(efCoreVersion.Split('.').First(), out var efMajor) && efMajor < 5;
			return new EFProvider(KnownDatabase.MySQL, "MySQL (Pomelo)", packageID, providerVersion, efCoreVersion, securityPatches,
				"MySqlConnector.dll", legacy ? "MySql.Data.MySqlClient.MySqlConnection" : "MySqlConnector.MySqlConnection", "Pomelo.EntityFrameworkCore.MySql.dll",
				optionsBuilderCodeInjection: (_, db) => new UseDatabaseStatement("UseMySql", [], legacy ? null : $"Microsoft.EntityFrameworkCore.ServerVersion.AutoDetect(_cxString)"),
				getSchemaReader: (p, cx) => new MySqlSchemaReader(EFMySqlTypeMap.Instance)
			);
		}))(),
		("Npgsql.EntityFrameworkCore.PostgreSQL", _) => new EFProvider(KnownDatabase.Postgres, "PostgreSQL (Npgsql)", packageID, providerVersion, efCoreVersion, securityPatches,
			 "Npgsql.dll", "Npgsql.NpgsqlConnection", "Npgsql.EntityFrameworkCore.PostgreSQL.dll",
			 optionsBuilderCodeInjection: (provider, db) => new UseDatabaseStatement("UseNpgsql", GetEnumMaps(provider, db).ToArray()),
			 getSchemaReader: (p, cx) => new PostgresSchemaReader(EFPostgresTypeMap.Instance, p.EFVersion.Major)
		),
		("Microsoft.EntityFrameworkCore.SqlServer", _) => new EFProvider(KnownDatabase.SQLServer, "SQL Server (Microsoft)", packageID, providerVersion, efCoreVersion, securityPatches,
			 "Microsoft.Data.SqlClient.dll", "Microsoft.Data.SqlClient.SqlConnection", "Microsoft.EntityFrameworkCore.SqlServer.dll",
			 optionsBuilderCodeInjection: (p, db) =>
			 {
				 var methodName = "UseSqlServer";
				 string[] options = [];
				 // From EF 8, a SQL Server database with a numeric compatibility level adds
				 // UseCompatibilityLevel. For example, level "150" yields
				 // UseCompatibilityLevel(150).
				 if(p.EFVersion.Major >= 8 && db is SqlDatabase { CompatibilityLevel: { } cl } && CleanCompatibilityLevel(cl) is { } level)
					 options = [$"UseCompatibilityLevel({level})"];
				 return new UseDatabaseStatement(methodName, options);
			 },
			 getSchemaReader: (p, cx) => new SqlServerOrAzureSchemaReader(EFSqlTypeMap.GetInstance(p, cx), p.EFVersion.Major >= 7)
		),
		("Microsoft.EntityFrameworkCore.Sqlite", _) => new EFProvider(KnownDatabase.SQLite, "SQLite (Microsoft)", packageID, providerVersion, efCoreVersion, securityPatches,
			 "Microsoft.Data.Sqlite.dll", "Microsoft.Data.Sqlite.SqliteConnection", "Microsoft.EntityFrameworkCore.Sqlite.dll",
			 optionsBuilderCodeInjection: (_, db) => new UseDatabaseStatement("UseSqlite", []),
			 getSchemaReader: (p, cx) => new SqliteSchemaReader(EFSqliteTypeMap.Instance)
		),
		_ => null
	};

	/// <summary>
	/// Returns null for blank or non-numeric text. int.TryParse accepts whitespace around the
	/// digits, so " 150 " becomes "150".
	/// </summary>
	static string CleanCompatibilityLevel(string s)
	{
		if(string.IsNullOrWhiteSpace(s))
			return null;

		return int.TryParse(s, out var x) ? x.ToString() : null;
	}

	static IEnumerable<string> GetEnumMaps(EFProvider provider, DbSchema.Database db)
	{
		// Enum mappings are generated only for EF 9 and later. Each database enum then becomes a
		// MapEnum call, with its schema name added when there is one.
		if(provider.EFVersion.Major < 9) yield break;
		foreach(var enumType in db.EnumTypes)
			yield return $"MapEnum<{enumType.DotNetName}>({enumType.SqlName.ToCSharpString()}{(!string.IsNullOrEmpty(enumType.SchemaName) ? ", " + enumType.SchemaName.ToCSharpString() : "")})";
	}

	public record UseDatabaseStatement(string UseMethodName, string[] OptionActions, string SecondParam = null)
	{
		/// <summary>
		/// For example, UseNpgsql with one MapEnum option, builder "ob" and parameter "cx" gives
		/// "ob.UseNpgsql(cx, o =&gt; o.MapEnum&lt;...&gt;(...));". The lambda is left out when
		/// there are no options.
		/// </summary>
		public string ToCSharp(string optionsBuilderVarName, string cxParam, IEnumerable<string> additionalOptions)
		{
			var sb = new StringBuilder(optionsBuilderVarName + "." + UseMethodName + "(" + cxParam);
			if(!string.IsNullOrEmpty(SecondParam))
				sb.Append(", " + SecondParam);
			// Provider options come first and the caller's extra options follow, in the order
			// given. A null list counts as empty.
			var options = OptionActions.Concat(additionalOptions ?? []);
			if(options.Any())
			{
				sb.Append(", o => o");
				foreach(var action in options)
					sb.Append("." + action);
			}
			sb.Append(");");
			return sb.ToString();
		}
	}

	public override string ToString() => FriendlyName;
	
	/// <summary>
	/// One package id with all its listed versions, kept in list order. Every property reads from
	/// the first entry.
	/// </summary>
	public class ProviderGroup
	{
		public readonly EFProvider[] Versions;

		/// <summary>
		/// Throws when the group is empty; groups built by GroupedByID always hold at least one
		/// entry.
		/// </summary>
		public EFProvider LatestVersion => Versions.First();
		public string ID => LatestVersion.ProviderID;
		public KnownDatabase Database => LatestVersion.Database;
		public bool SupportsSpatialTypes => LatestVersion.SupportsSpatialTypes;
		public bool SupportsHierarchyID => LatestVersion.SupportsHierarchyID;
		public string FriendlyName => LatestVersion.FriendlyName;

		public ProviderGroup(IEnumerable<EFProvider> versions)
		{
			Versions = versions.ToArray();
		}

		public override string ToString() => FriendlyName;
	}
}
