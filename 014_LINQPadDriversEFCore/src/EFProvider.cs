/*
 * Describes each supported EF Core database provider package and keeps a catalogue of them. The
 * catalogue comes from text whose first line is a timestamp and whose other lines each name a
 * package ID with its versions. The text is the embedded list, or a newer file beside the
 * assembly. ep maps each known package ID to its connection type, options-builder code template
 * and schema reader factory. Providers that can't run on the installed framework are dropped. All
 * loads the catalogue once under a lock, Find resolves an ID and version with fallbacks and caches
 * the last answer, and GroupedByID groups entries by package ID.
 */
using LINQPad.Extensibility.DataContext;
using LINQPad.Extensibility.DataContext.DbSchema;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace LINQPad.Drivers.EFCore
{
	internal class EFProvider // Entity Framework database provider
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
		public readonly Func<EFProvider, Database, string> OptionsBuilderCodeInjection;
		/// <summary>
		/// May be null, in which case GetSchemaReader returns null.
		/// </summary>
		readonly Func<EFProvider, IConnectionInfo, IDbSchemaReader> _getSchemaReader;
		
		public IDbSchemaReader GetSchemaReader(IConnectionInfo cxInfo) => _getSchemaReader?.Invoke(this, cxInfo);

		bool? _supportsSpatialTypes;
		/// <summary>
		/// Computed on first use from a schema reader built with null connection info; false when
		/// there is no reader or its type map isn't an EFTypeMap.
		/// </summary>
		public bool SupportsSpatialTypes => _supportsSpatialTypes ?? (_supportsSpatialTypes = (GetSchemaReader(null)?.TypeMap as EFTypeMap)?.SupportsSpatialTypes ?? false).Value;

		bool? _supportsHierarchyID;
		
		/// <summary>
		/// Cached the same way as SupportsSpatialTypes, except that the type map is given this
		/// provider to decide.
		/// </summary>
		public bool SupportsHierarchyID => (_supportsHierarchyID ?? (_supportsHierarchyID =
			(GetSchemaReader(null)?.TypeMap as EFTypeMap)?.SupportsHierarchyID(this) ?? false)).Value;

		public bool SupportsTransactionIsolationLevels => Database != KnownDatabase.SQLite;
			
		/// <summary>
		/// A provider for EF 8 or later needs framework major version 8 or higher installed;
		/// earlier EF versions pass regardless.
		/// </summary>
		public bool CanRunOnThisMachine => DataContextDriver.GetHighestInstalledFrameworkVersion().Major >= 8 || EFVersion.Major < 8;

		/// <summary>
		/// Always lists the provider package plus EF Core Design and Proxies at the EF version;
		/// spatial and HierarchyId extras use the provider version, e.g.
		/// Microsoft.EntityFrameworkCore.SqlServer 8.0.2 with spatial types adds
		/// Microsoft.EntityFrameworkCore.SqlServer.NetTopologySuite 8.0.2.
		/// </summary>
		public (string ID, string Version)[] GetNuGetPackages(bool withSpatialTypes, bool withHierarchyID, bool withSecurityPatches)
		{
			var list = new (string ID, string Version)[]
			{
				(ProviderID, ProviderVersionString),
				("Microsoft.EntityFrameworkCore.Design", EFVersionString),
				("Microsoft.EntityFrameworkCore.Proxies", EFVersionString)
			}.AsEnumerable();
			
			if (withSpatialTypes && SupportsSpatialTypes)
				list = list.Append((ProviderID + ".NetTopologySuite", ProviderVersionString));
			if (withHierarchyID && SupportsHierarchyID)
				list = list.Append((ProviderID + ".HierarchyId", ProviderVersionString));
			// SecurityPatches holds semicolon-separated id,version pairs, e.g. "A,1.2.3;B,4.5"
			// adds (A, 1.2.3) and (B, 4.5).
			if (withSecurityPatches && !string.IsNullOrEmpty(SecurityPatches))
				list = list.Concat(SecurityPatches.Split(';').Select(patch => new { s = patch, parts = patch.Split(',') }).Select(c => (c.parts[0], c.parts[1])));
			
			// AsEnumerable returns the same array, so when nothing was appended the original array
			// comes back without a copy.
			return list as (string ID, string Version)[] ?? list.ToArray();
		}

		public EFProvider(KnownDatabase database, string friendlyName, string providerID, string providerVersion,
			string efVersion, string securityPatches, string cxAssembly, string cxTypeName,
			string optionsBuilderAssembly, Func<EFProvider, Database, string> optionsBuilderCodeInjection = null, Func<EFProvider, IConnectionInfo, IDbSchemaReader> getSchemaReader = null)
		{
			Database = database;
			FriendlyName = friendlyName;
			ProviderID = providerID;
			ProviderVersionString = providerVersion;
			EFVersionString = efVersion;
			// Trimmed so that a whitespace-only value counts as empty in GetNuGetPackages.
			SecurityPatches = securityPatches?.Trim();
			CxAssembly = cxAssembly;
			CxTypeName = cxTypeName;
			OptionsBuilderAssembly = optionsBuilderAssembly;
			OptionsBuilderCodeInjection = optionsBuilderCodeInjection;
			_getSchemaReader = getSchemaReader;

			// Only leading digits and dots are parsed, so a prerelease such as 8.0.0-rc.1 becomes
			// 8.0.0; the string must start with a parsable version.
			EFVersion = new Version(new string(EFVersionString.TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()));
			ProviderVersion = new Version(new string(ProviderVersionString.TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()));
		}

		/// <summary>
		/// Matches the ID case-insensitively and the exact version if one is given, otherwise the
		/// first entry for the ID. If that fails, a prerelease request takes the first prerelease
		/// of that ID, and a plain version takes the first entry with the same major.minor, e.g.
		/// 7.0.5 matches a listed 7.0.3 through the prefix "7.0.". The last resort is any entry for
		/// the ID, and an unknown ID returns null.
		/// </summary>
		public static EFProvider Find(string id, string optionalVersion)
		{
			// This lock guards only the one-entry cache of the last query, which also returns a
			// cached null; the search itself runs outside the lock.
			lock (All)
			{
				if (id == _lastID && optionalVersion == _lastVersion)
					return _lastProvider;
			}

			var match = All.FirstOrDefault(p => p.ProviderID.Equals(id, StringComparison.OrdinalIgnoreCase) && (string.IsNullOrEmpty(optionalVersion) || p.ProviderVersionString.Equals(optionalVersion, StringComparison.OrdinalIgnoreCase)));
			
			if (match == null && !string.IsNullOrEmpty(optionalVersion))
			{
				if (optionalVersion.Contains('-'))
					match = All.FirstOrDefault(p => p.ProviderID.Equals(id, StringComparison.OrdinalIgnoreCase) && p.ProviderVersionString.Contains('-'));
				else if (Version.TryParse(optionalVersion, out var parsedVersion))
					match = All.FirstOrDefault(p => p.ProviderID.Equals(id, StringComparison.OrdinalIgnoreCase) && p.ProviderVersionString.StartsWith(parsedVersion.Major.ToString() + "." + parsedVersion.Minor.ToString() + "."));
				
				if (match == null)
					match = All.FirstOrDefault(p => p.ProviderID.Equals(id, StringComparison.OrdinalIgnoreCase));
			}

			lock (All)
			{
				_lastID = id;
				_lastVersion = optionalVersion;
				return _lastProvider = match;
			}
		}

		static string _lastID, _lastVersion;
		static EFProvider _lastProvider;

		/// <summary>
		/// All catalogue entries that share one package ID. Its properties read from the first
		/// entry, so catalogue order decides which version counts as latest.
		/// </summary>
		public class ProviderGroup {
			public readonly EFProvider[] Versions;
			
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

		static ProviderGroup[] _groupedByID;

		/// <summary>
		/// GroupBy keeps the order in which IDs first appear and the order of entries within each
		/// ID.
		/// </summary>
		public static ProviderGroup[] GroupedByID =>
			_groupedByID ?? (_groupedByID = All.GroupBy(x => x.ProviderID).Select(x => new ProviderGroup(x)).ToArray());

		readonly static object _allLock = new object();

		static T WithLock<T>(Func<T> func)
		{
			lock (_allLock)
			{
				return func.Invoke();
			}
		}

		static EFProvider[] _all;
		
		/// <summary>
		/// Holding the lock during loading means concurrent first callers wait for one parse
		/// instead of each running their own.
		/// </summary>
		public static EFProvider[] All => WithLock(() => _all ?? (_all = GetAll()));

		/// <summary>
		/// Prefers EFProviderVersions.&lt;major&gt;.txt beside the driver assembly when its
		/// timestamp is newer than the embedded text and it yields at least five usable providers.
		/// Any failure while reading or parsing that file falls back to the embedded list.
		/// </summary>
		static EFProvider[] GetAll()
		{
			var sw = Stopwatch.StartNew();
			var existing = GetAll(EFCoreProviderVersionText.Text);
			var path = Path.Combine(Path.GetDirectoryName(typeof(EFProvider).Assembly.Location), string.Format("EFProviderVersions.{0}.txt", LINQPad.Internal.Diagnostics.LINQPadMajorVersion));

			if (File.Exists(path))
			{
				try
				{
					var text = File.ReadAllText(path);
					// The timestamp is the text before the first newline; a file without a newline
					// makes Substring throw, and the catch below absorbs it.
					var dt = DateTime.Parse(text.Substring(0, text.IndexOf('\n')).Trim());

					if (dt > existing.CreationTime)
					{
						var newOne = GetAll(text);
						sw.Stop();

						if (newOne.Items.Length >= 5) // minimum count
							return newOne.Items;
					}
				}
				catch
				{
					// ignore
				}
			}

			sw.Stop();

			return existing.Items;
		}

		static (DateTime CreationTime, EFProvider[] Items) GetAll(string text)
		{
			// Splits only on CRLF. Each line after the timestamp holds a package ID, a provider
			// version, an EF version and optional security patches, separated by whitespace.
			var lines = text.Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
			var dt = DateTime.Parse(lines[0]);

			var providers = lines.Skip(1).Select(line => new { line, words = line.Split() })
				.Select(c => ep(c.words[0], c.words[1], c.words[2], c.words.Length > 3 ? c.words[3] : null))
				.Where(p => p != null && p.CanRunOnThisMachine);

			return (dt, providers.ToArray());
		}

		public override string ToString() => FriendlyName;

		/// <summary>
		/// Maps a package ID to its connection assembly and type, its options-builder assembly, a
		/// code template with a {0} placeholder, and a schema reader factory; unknown IDs return
		/// null. The PostgreSQL entry has no factory, so it reports no spatial or HierarchyID
		/// support.
		/// </summary>
		internal static EFProvider ep(string packageID, string providerVersion, string efCoreVersion, string securityPatches)
		{
			if (packageID == "Pomelo.EntityFrameworkCore.MySql")
			{
				// Pomelo releases with an EF Core major below 5 use the older MySql.Data
				// connection type and UseMySql without server-version detection; e.g. "3.1.0"
				// gives major 3, so they count as legacy.
				var legacy = int.TryParse(efCoreVersion.Split('.').First(), out var major) && major < 5;

				return new EFProvider(KnownDatabase.MySQL, "MySQL (Pomelo)",
					packageID, providerVersion, efCoreVersion, securityPatches, "MySqlConnector.dll", legacy ? "MySql.Data.MySqlClient.MySqlConnection" : "MySqlConnector.MySqlConnection", "Pomelo.EntityFrameworkCore.MySql.dll",
					optionsBuilderCodeInjection: (p, db) => legacy ? "optionsBuilder.UseMySql({0});" : "optionsBuilder.UseMySql({0}, Microsoft.EntityFrameworkCore.ServerVersion.AutoDetect(_cxString));",
					getSchemaReader: (p, _) => new Drivers.MySql.MySqlSchemaReader(MySql.EFMySqlTypeMap.Instance));
			}
			else if (packageID == "Oracle.EntityFrameworkCore")
				return new EFProvider(KnownDatabase.Oracle, "Oracle", packageID,
					providerVersion, efCoreVersion, securityPatches, "Oracle.ManagedDataAccess.dll",
					"Oracle.ManagedDataAccess.Client.OracleConnection", "Oracle.EntityFrameworkCore.dll",
					optionsBuilderCodeInjection: (p, db) => "optionsBuilder.UseOracle({0}" + (((Drivers.Oracle.OracleDatabase)db).MajorOracleVersion < 12 ? ", orclOpts => orclOpts.UseOracleSQLCompatibility(\"11\")" : "") + ");",
					getSchemaReader: (p, _) => new Drivers.Oracle.OracleSchemaReader(Oracle.EFOracleTypeMap.Instance));
			else if (packageID == "Npgsql.EntityFrameworkCore.PostgreSQL")
				return new EFProvider(KnownDatabase.Postgres, "PostgreSQL (Npgsql)", packageID,
					providerVersion, efCoreVersion, securityPatches, "Npgsql.dll", "Npgsql.NpgsqlConnection",
					"Npgsql.EntityFrameworkCore.PostgreSQL.dll", (p, db) => "optionsBuilder.UseNpgsql({0});");
			else if (packageID == "Microsoft.EntityFrameworkCore.SqlServer")
				return new EFProvider(KnownDatabase.SQLServer, "SQL Server (Microsoft)", packageID,
					providerVersion, efCoreVersion, securityPatches, "Microsoft.Data.SqlClient.dll",
					"Microsoft.Data.SqlClient.SqlConnection", "Microsoft.EntityFrameworkCore.SqlServer.dll",
					(p, db) => {
						var sql = "optionsBuilder.UseSqlServer({0}";

						// From EF 8, a SQL Server database with a non-blank compatibility level
						// adds it, e.g. 150 yields optionsBuilder.UseSqlServer({0}, o =>
						// o.UseCompatibilityLevel(150));
						if (p.EFVersion.Major >= 8 && db is Drivers.SqlClient.SqlDatabase sqlDb && !string.IsNullOrWhiteSpace(sqlDb.CompatibilityLevel))
							sql += ", o => o.UseCompatibilityLevel(" + sqlDb.CompatibilityLevel + ")";

						return sql + ");";
					}, (p, cx) => new Drivers.SqlClient.SqlServerOrAzureSchemaReader(SqlClient.EFSqlTypeMap.GetInstance(p, cx), p.EFVersion.Major >= 7));
			else if (packageID == "Microsoft.EntityFrameworkCore.Sqlite")
				return new EFProvider(KnownDatabase.SQLite, "SQLite (Microsoft)",
					packageID, providerVersion, efCoreVersion, securityPatches, "Microsoft.Data.Sqlite.dll",
					"Microsoft.Data.Sqlite.SqliteConnection", "Microsoft.EntityFrameworkCore.Sqlite.dll",
					optionsBuilderCodeInjection: (p, db) => "optionsBuilder.UseSqlite({0});",
					getSchemaReader: (p, _) => new Drivers.Sqlite.SqliteSchemaReader(Sqlite.EFSqliteTypeMap.Instance));

			return null;
		}
	}
}
