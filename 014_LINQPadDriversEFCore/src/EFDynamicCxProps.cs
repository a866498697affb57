/*
 * Wraps a connection's stored settings, reading and writing each option live as an element of its
 * driver XML or as a field of its database and schema options, so nothing is cached and a fresh
 * wrapper can be made for each use. Typed properties sit over GetString, GetBool and SetValue.
 * GetCxString turns the settings into a connection string for the chosen database, and it fetches
 * a stored password, by the key GetServiceIDForPassword builds, only when that string needs it.
 * PopulateFromClipboard works the other way: it parses a pasted connection string or PostgreSQL
 * URL into these settings, guesses the provider and keeps unrecognised keys as extra options.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Xml.Linq;
using LINQPad;
using LINQPad.Drivers.Oracle;
using LINQPad.Drivers.Postgres;
using LINQPad.Drivers.Sqlite;
using LINQPad.Extensibility.DataContext;
using LINQPad.Internal;
using LINQPad.Threading;

namespace LINQPad.Drivers.EFCore
{
	/// <summary>
	/// Directly wraps <see cref="IConnectionInfo.DriverData"/>, and provides parsed access to its properties.
	/// 
	/// This class is meant to be disposable, i.e., create these instances on the spot using <seealso cref="EFDynamicCxPropExtensions.EFDynamicProps(IConnectionInfo)"/>.
	/// </summary>
	internal class EFDynamicCxProps
	{
		/// <summary>
		/// This is the only state; every property reads and writes through it, so changes land
		/// directly in the caller's connection object.
		/// </summary>
		readonly IConnectionInfo _cxInfo;

		public XElement DriverData => _cxInfo.DriverData;
		public IConnectionInfo CxInfo => _cxInfo;

		public IDatabaseInfo DatabaseInfo => _cxInfo.DatabaseInfo;
		public IDynamicSchemaOptions DynamicSchemaOptions => _cxInfo.DynamicSchemaOptions;

		public OracleProps OracleProps { get; private set; }
		public SqliteProps SqliteProps { get; private set; }
		public SqlServerProps SqlProps { get; private set; }
		public PostgresProps PostgresProps { get; private set; }

		public EFDynamicCxProps(IConnectionInfo cxInfo)
		{
			_cxInfo = cxInfo;

			// All four per-database option objects get the same connection object, so they see the
			// same driver data as this wrapper.
			OracleProps = new OracleProps(cxInfo);
			SqliteProps = new SqliteProps(cxInfo);
			SqlProps    = new SqlServerProps(cxInfo);
			PostgresProps = new(cxInfo);
		}

		public string? EFProvider {
			get {
				// A stored provider wins. Otherwise older provider IDs from the database info map
				// to EF Core providers, e.g. System.Data.SQLite becomes
				// Microsoft.EntityFrameworkCore.Sqlite, and any other ID yields the blank stored
				// value.
				var provider = GetString("EFProvider", noTrim: false);
				
				if (!String.IsNullOrEmpty(provider)) return provider;
				
				var providerId = _cxInfo.DatabaseInfo.Provider;

				return 
					"Devart.Data.Oracle".Equals(providerId, StringComparison.OrdinalIgnoreCase) ? "Oracle.EntityFrameworkCore" :
					"Devart.Data.MySql".Equals(providerId, StringComparison.OrdinalIgnoreCase)  ? "Pomelo.EntityFrameworkCore.MySql" :
					"System.Data.SQLite".Equals(providerId, StringComparison.OrdinalIgnoreCase) ? "Microsoft.EntityFrameworkCore.Sqlite" : provider;
			}
			set => SetValue("EFProvider", value);
		}

		public string? EFVersion
		{
			get => GetString("EFVersion");
			set => SetValue("EFVersion", value);
		}

		public bool UseLINQPad8NamingService {
			// Naming service versions 2 and below count as the older naming; setting this to false
			// moves the options to version 3.
			get => _cxInfo.DynamicSchemaOptions.NamingServiceVersion <= 2;
			set => _cxInfo.DynamicSchemaOptions.NamingServiceVersion = value ? 2 : 3;
		}
		
		public bool UseNativeScaffolder {
			get {
				// The option alone is not enough: the native scaffolder is used only when the
				// resolved provider targets PostgreSQL.
				if (UseNativeScaffolderOption) {
					var provider = _cxInfo.EFProvider(false);
					if (provider is not null) {
						return provider.Database.IsPostgres();
					}
				}

				return false;
			}
		}
		public bool UseNativeScaffolderOption {
			get => GetBool("UseNativeScaffolder");
			// False removes the element rather than storing it, which matches GetBool's default of
			// false when the element is absent.
			set => SetValue("UseNativeScaffolder", value ? "True" : null);
		}
		
		public string? SchemasToInclude
		{
			get => GetString("SchemasToInclude");
			set => SetValue("SchemasToInclude", value);
		}		
		public string? TablesToInclude
		{
			get => GetString("TablesToInclude");
			set => SetValue("TablesToInclude", value);
		}

		public bool GenerateProviderSpecificMappings
		{
			get => GetBool("GenerateProviderSpecificMappings");
			set => SetValue("GenerateProviderSpecificMappings", value ? "True" : null);
		}
		public bool IgnoreDefaultColumnValues
		{
			get => GetBool("IgnoreDefaultColumnValues");
			set => SetValue("IgnoreDefaultColumnValues", value ? "True" : null);
		}

		public bool MARS
		{
			// Stored inverted as NoMARS, so the default with no element is MARS on.
			get => !GetBool("NoMARS");
			set => SetValue("NoMARS", value ? null : "True");
		}

		/// <summary>
		/// Tells an explicit setting apart from the provider-based default that the getter below
		/// falls back to.
		/// </summary>
		public bool EncryptSqlTrafficHasValue => ((bool?)_cxInfo.DriverData.Element("EncryptSqlTraffic")).HasValue;
		public bool EncryptSqlTraffic
		{
			get
			{
				if (_cxInfo.DriverData.Element("EncryptSqlTraffic") is XElement e)
					return (bool)e;

				// When unset, this is on for SQL Server providers and off for every other provider
				// or when no provider is resolved.
				var provider = _cxInfo.EFProvider(false);

				return provider != null && provider.Database.IsSqlServer();
			}
			set => SetValue("EncryptSqlTraffic", value.ToString());
		}

		public bool TrustServerCertificateHasValue => ((bool?)_cxInfo.DriverData.Element("TrustServerCertificate")).HasValue;
		public bool TrustServerCertificate
		{
			get
			{
				if (_cxInfo.DriverData.Element("TrustServerCertificate") is XElement e)
					return (bool)e;
				
				var provider = _cxInfo.EFProvider(false);
				
				// When unset, the certificate is trusted only for SQL Server hosts that
				// IsAzureServer does not recognise, e.g. a plain local server name but not a tcp:
				// prefixed one.
				if (provider != null && provider.Database.IsSqlServer() && !IsAzureServer(_cxInfo.DatabaseInfo.Server)) return true;
				
				return false;
			}
			set => SetValue("TrustServerCertificate", value.ToString());
		}

		public bool Singularize
		{
			get => GetBool("Singularize");
			set => SetValue("Singularize", value ? "True" : null);
		}

		public bool Capitalize
		{
			get => !DynamicSchemaOptions.NoCapitalization;
			set => DynamicSchemaOptions.NoCapitalization = !value;
		}

		public bool Pluralize
		{
			get => !DynamicSchemaOptions.NoPluralization;
			set => DynamicSchemaOptions.NoPluralization = !value;
		}

		public bool ConvertUnderscoresToPascal
		{
			get => DynamicSchemaOptions.ConvertUnderscoresToPascal;
			set => DynamicSchemaOptions.ConvertUnderscoresToPascal = value;
		}

		public string? PortString {
			// A null Port gives an empty string, because Nullable ToString returns empty when
			// there is no value.
			get => Port.ToString();
			set
			{
				// Text that is blank or not a whole number from 0 to 65535 clears the port, e.g.
				// "70000" and "abc" both remove it.
				if (ushort.TryParse(value?.Trim(), out var p))
				{
					Port = p;
				}
				else
				{
					Port = null;
				}
			}
		}
		
		public ushort? Port {
			// Read through uint because XElement has no ushort conversion; SetElementValue with
			// null removes the element.
			get => (ushort?)(uint?)_cxInfo.DriverData.Element("Port");

			set => _cxInfo.DriverData.SetElementValue("Port", value);
		}
		
		public bool CreateDbIfMissing
		{
			get => (bool?)_cxInfo.DriverData.Element("CreateDbIfMissing") ?? false;
			set => _cxInfo.DriverData.SetElementValue("CreateDbIfMissing", value);
		}

		public bool EnableSpatialTypes {
			get => (bool?)_cxInfo.DriverData.Element("EnableSpatialTypes") ?? false;
			set => _cxInfo.DriverData.SetElementValue("EnableSpatialTypes", value);
		}
		
		public bool EnableHierarchyID {
			get => (bool?)_cxInfo.DriverData.Element("EnableHierarchyID") ?? false;
			set => _cxInfo.DriverData.SetElementValue("EnableHierarchyID", value);
		}
		
		public bool EnableSecurityPatches {
			// Stored as DisableSecurityPatches, so an absent element means patches are on.
			get => !((bool?)_cxInfo.DriverData.Element("DisableSecurityPatches") ?? false);
			set => _cxInfo.DriverData.SetElementValue("DisableSecurityPatches", !value);
		}
		
		public bool UseExternalBrowserForAuthentication {
			get => _cxInfo.DatabaseInfo.AuthenticateWithExternalBrowser;
			set => _cxInfo.DatabaseInfo.AuthenticateWithExternalBrowser = value;
		}

		public string? ExtraCxOptions
		{
			// Kept untrimmed so that leading separators and spacing the user typed survive into
			// the connection string.
			get => GetString("ExtraCxOptions", noTrim: true);
			set => SetValue("ExtraCxOptions", value);
		}

		private string? GetString(string key, bool noTrim = false)
		{
			// Never returns null: a missing element reads as empty, which callers such as
			// GetCxString rely on when they use the value without a null check.
			var value = (string?)_cxInfo.DriverData.Element(key) ?? "";
			return noTrim ? value : value.Trim();
		}

		private bool GetBool(string key)
		{
			return (bool?)_cxInfo.DriverData.Element(key) ?? false;
		}

		private void SetValue(string key, string? value)
		{
			// A blank value deletes every element with that key instead of storing whitespace, so
			// a removed setting and an unset one read the same.
			if (value == null || value.Trim().Length == 0)
			{
				_cxInfo.DriverData.Elements(key).Remove();
			}
			else
			{
				_cxInfo.DriverData.SetElementValue(key, value);
			}
		}

		public string? GetServiceIDForPassword()
		{
			// Without both a server and a user there is no key to look a password up by.
			if (String.IsNullOrWhiteSpace(DatabaseInfo.Server) || String.IsNullOrWhiteSpace(DatabaseInfo.UserName)) return null;

			var provider = _cxInfo.EFProvider(true);
			
			// e.g. PostgreSQL with server " Db1 ", port 5433 and user Bob gives
			// ".database:postgres.db1:5433 bob" after the final trim and lowercasing.
			var s = ".database:" + provider.Database + ".";

			if (provider.Database == KnownDatabase.Oracle)
			{
				// Oracle keys use the resolved data source and any DBA privilege, so the same user
				// connecting as SYSDBA gets a separate stored password.
				s += GetOracleDataSource() + " " + _cxInfo.DatabaseInfo.UserName;

				var dbaPriv = NormalizeOracleDbaPrivilege();
				if (!String.IsNullOrWhiteSpace(dbaPriv))
					s += " [" + dbaPriv + "]";
			}
			else
			{
				s += _cxInfo.DatabaseInfo.Server.Trim();
				// Only MySQL, PostgreSQL and Firebird add the port; SQL Server and the rest key on
				// server and user alone.
				if (Port is not null && provider.Database is
				                           KnownDatabase.MySQL or
				                           KnownDatabase.Postgres    or KnownDatabase.Firebird)
				{
					s += ":" + Port;
				}

				s += " " + _cxInfo.DatabaseInfo.UserName;
			}

			return s.Trim().ToLowerInvariant();
		}
		
		public Cancellable<string?> GetCxString(bool hidePassword = false, bool forLegacyIQ = false)
		{
			// Lazy so the password store is consulted only when a branch actually reads the
			// password, e.g. never for SQLite.
			var passwordLazy = new Lazy<string?>(() =>
			{
				var password = DatabaseInfo.Password ?? "";
				if (String.IsNullOrWhiteSpace(password))
				{
					// When hiding, a password kept elsewhere shows as a marker instead of being
					// looked up, and a typed one is masked with one asterisk per character.
					if (hidePassword) return "(managed)";

					var serviceID = GetServiceIDForPassword();
					// A null from the lookup (none given) flows on and later makes the method return default. One given is
					// kept on the connection (in memory: its files never hold it), so that it is asked for once.
					return String.IsNullOrEmpty(serviceID) ? "" : DatabaseInfo.Password = Util.GetPassword(serviceID);
				}

				return hidePassword ? "".PadRight(password.Length, '*') : password;
			});
		
			var provider = _cxInfo.EFProvider(true);
		
			string cs;
			if (provider.Database.IsSqlServer())
			{
				// Works on a copy so that the masked password and the computed encryption flag
				// never alter the saved settings.
				var cpy = _cxInfo.CreateCopy();
				if (hidePassword)
					cpy.DatabaseInfo.Password = passwordLazy.Value;
				// Encryption is left to ExtraCxOptions when it mentions Encrypt as a whole word,
				// so the user's own value is not contradicted.
				cpy.DatabaseInfo.EncryptTraffic = EncryptSqlTraffic && !Regex.IsMatch(ExtraCxOptions!, @"\bEncrypt\b", RegexOptions.IgnoreCase);
				cs = cpy.DatabaseInfo.GetCxString(() => passwordLazy.Value);

				// default is the cancelled result; an empty string is returned as is, without MARS
				// or certificate flags.
				if (cs is null) return default;
				if (cs == "") return "";
				
				// Each flag is appended only when the string does not already name it, so values
				// the user supplied are not duplicated.
				if (MARS && !cs.Contains("MultipleActiveResultSets", StringComparison.OrdinalIgnoreCase))
					cs += ";MultipleActiveResultSets=true";
				
				if (TrustServerCertificate && !cs.Contains("TrustServerCertificate", StringComparison.OrdinalIgnoreCase))
					cs += ";TrustServerCertificate=true";

				return cs;
			}
			else
			{
				// Each database uses its own key names; a database not listed yields no pairs,
				// leaving only ExtraCxOptions.
				var props = 
					provider.Database switch 
					{
						KnownDatabase.SQLite => new [] { ("Data Source", DatabaseInfo.AttachFileName) },
						KnownDatabase.MySQL  => new [] { ("Server", DatabaseInfo.Server), ("Port", Port?.ToString() ?? ""), ("Database", DatabaseInfo.Database), ("Uid", DatabaseInfo.UserName), ("Pwd", EscapePassword(passwordLazy.Value)) },
						KnownDatabase.Oracle => new [] { ("Data Source", GetOracleDataSource()), ("User ID", DatabaseInfo.UserName), ("Password", EscapePassword(passwordLazy.Value)), ("DBA Privilege", NormalizeOracleDbaPrivilege()) },
						KnownDatabase.Postgres => new [] { ("Host", DatabaseInfo.Server), ("Port", Port?.ToString() ?? ""), ("Database", DatabaseInfo.Database), ("User ID", DatabaseInfo.UserName), ("Password", EscapePassword(passwordLazy.Value)) },
						_ => Array.Empty<(string, string?)>()
					};
			
			
				// Blank values are dropped, e.g. MySQL with server db, no port, database shop,
				// user me and password a;b gives Server=db;Database=shop;Uid=me;Pwd='a;b'.
				var cxString = String.Join(';', props.Where(prop => !String.IsNullOrWhiteSpace(prop.Item2)).Select(prop => prop.Item1 + "=" + prop.Item2!.Trim()));

				// Checked only if the password was actually fetched, so building a SQLite string
				// never triggers a lookup.
				if (passwordLazy.IsValueCreated && passwordLazy.Value is null)
				{
					return default; 
				}

				if (provider.Database.IsOracle() && forLegacyIQ)
				{
					if (passwordLazy.Value is null) return default; // cancelled
					
					// Replaces the whole string with the older provider's format: direct mode
					// drops Home, OCI mode drops SID and Port, and a DEFAULT connect mode is left
					// out.
					cxString = "Server=" + DatabaseInfo.Server +
					           (OracleProps.LegacyUseDirectMode ? ";Direct=True" : "") +
					           (!String.IsNullOrEmpty(OracleProps.LegacyHome) && !OracleProps.LegacyUseDirectMode ? ";Home=" + OracleProps.LegacyHome : "") +
					           (!String.IsNullOrEmpty(OracleProps.LegacySID) && !OracleProps.LegacyUseOciMode ? ";SID=" + OracleProps.LegacySID : "") +
					           (Port is not null && !OracleProps.LegacyUseOciMode ? ";Port=" + Port.ToString() : "") +
					           (!String.IsNullOrEmpty(OracleProps.ConnectAs) && !(OracleProps.ConnectAs.ToLowerInvariant() == "default") ? ";Connect Mode=" + OracleProps.ConnectAs : "") +
					           (String.IsNullOrEmpty(DatabaseInfo.UserName) ? "" : ";User ID=" + DatabaseInfo.UserName) +
					           (String.IsNullOrEmpty(passwordLazy.Value) ? "" : ";Password=" + EscapePassword(passwordLazy.Value));
				}

				if (ExtraCxOptions!.Trim().Length > 0)
				{
					// A separator is added only between existing text and options that do not
					// already start with one.
					if (!ExtraCxOptions.Trim().StartsWith(";") && cxString.Length > 0)
						cxString += ";";
					
					cxString += ExtraCxOptions;
				}

				if (provider.Database == KnownDatabase.SQLite)
				{
					// Applied last so that a Mode given in ExtraCxOptions is seen, and kept when
					// it is ReadOnly or Memory.
					cxString = PinSqliteNonCreating(cxString);
				}
					
				return cxString;
			}
		}
		/// <summary>
		/// Pins Mode to ReadWrite and keeps only ReadOnly or Memory, so a missing Mode or one such
		/// as ReadWriteCreate is replaced, e.g. Data Source=a.db gains Mode=ReadWrite.
		/// </summary>
		private static string PinSqliteNonCreating(string cxString) {
			if (String.IsNullOrWhiteSpace(cxString))
				return cxString;

			try {
				var b = new DbConnectionStringBuilder { ConnectionString = cxString };
				var mode = b.TryGetValue("Mode", out var rawMode)
					? rawMode?.ToString() ?? ""
					: "";

				if (mode.Equals("ReadOnly", StringComparison.OrdinalIgnoreCase) ||
				    mode.Equals("Memory", StringComparison.OrdinalIgnoreCase)) {
					return b.ConnectionString;
				}

				b["Mode"] = "ReadWrite";
				return b.ConnectionString;
			}	catch {
				// If the builder cannot parse the string, the mode is appended as plain text
				// instead.
				return cxString + ";Mode=ReadWrite";
			}
		}
		private string? NormalizeOracleDbaPrivilege()
		{
			// e.g. sysdba gives SYSDBA, while default or (default) in any case gives an empty
			// privilege, which callers then leave out.
			var priv = OracleProps.ConnectAs.ToUpperInvariant();
			if (priv == "DEFAULT" || priv == "(DEFAULT)") priv = "";
			return priv;
		}

		private string GetOracleDataSource()
		{
			// https://docs.oracle.com/en/pls/db122/odpnt/xecon_connstr.htm
			
			var host = DatabaseInfo.Server;
			var service = OracleProps.ServiceName;
			// A service written into the server as host/service is split out only when a port is
			// set, e.g. db/sales with port 1521 gives db:1521/sales; without a port the server is
			// used as is, giving db/sales.
			if (String.IsNullOrWhiteSpace(service) && Port is not null && host.Contains('/'))
			{
				service = host.Substring(host.IndexOf('/') + 1);
				host = host.Substring(0, host.IndexOf('/'));
			}
			
			return host + (Port is null ? "" : ":" + Port) + (String.IsNullOrWhiteSpace(service) ? "" : "/" + service);
		}

		public static string? GetClipboardText()
		{
			// A failed clipboard read counts as no text, and text over 2000 characters is
			// rejected.
			var clipboard = Util.Try(() => Clipboard.GetText(), (string?) null);
			
			if (String.IsNullOrEmpty(clipboard) || clipboard!.Length > 2000) return null;

			return clipboard;
		}

		internal string? PopulateFromClipboard()
		{
			var cb = GetClipboardText();
			string? provider = null;

			try
			{
				// A PostgreSQL URL is first rewritten as key/value text and fixes the provider; a
				// parsing error leaves the clipboard text as it was.
				if (PostgresConnectionUrlParser.IsPostgresUrl(cb))
				{
					cb = PostgresConnectionUrlParser.ParseDatabaseUrl(cb) ?? cb;
					provider = LINQPad.Drivers.EFCore.EFProvider.All.FirstOrDefault(x => x.Database.IsPostgres())?.ProviderID ?? "";
				}
			}
			catch
			{
			}

			var rawCxProps = new DbConnectionStringBuilder();
			
			try
			{
				// Text that is not a valid key/value string ends the import before any setting has
				// changed.
				rawCxProps.ConnectionString = cb;
			}
			catch (Exception)
			{
				return null;
			}

			var appStringBuilder = new DbConnectionStringBuilder();
			
			
			
			foreach (KeyValuePair<string, object> prop in rawCxProps)
			{
				// Keys are matched in lowercase; empty values are skipped entirely and never reach
				// the extra options.
				var key = prop.Key.ToLowerInvariant();
				var textValue = prop.Value.ToString()!;
				
				if (textValue.Length == 0)
					continue;

				switch (key)
				{
					case "data source" or "server" or "host" or "database_url":
						// A data source that is an absolute file path or URI with no user,
						// security, database or port keys is taken as a SQLite file, e.g. Data
						// Source=C:\data\a.db; anything else is a server name.
						if (key == "data source" && Uri.TryCreate(textValue, UriKind.Absolute, out var uri) && uri.IsFile &&
						    !rawCxProps.ContainsKey("username") && !rawCxProps.ContainsKey("user id") && !rawCxProps.ContainsKey("user") && !rawCxProps.ContainsKey("uid")  && !rawCxProps.ContainsKey("integrated security") && !rawCxProps.ContainsKey("Trusted_Connection")
						    && !rawCxProps.ContainsKey("database") && !rawCxProps.ContainsKey("initial catalog") && !rawCxProps.ContainsKey("AttachDbFilename") && !rawCxProps.ContainsKey("port"))
						{
							DatabaseInfo.AttachFileName = textValue;
							provider = LINQPad.Drivers.EFCore.EFProvider.All.FirstOrDefault(x => x.Database.IsSQLite())?.ProviderID ?? "";
						}
						else
							DatabaseInfo.Server = textValue;
						
						break;
					case "port":
						PortString = textValue;
						break;
					case "username" or "user id" or "user" or "uid":
						DatabaseInfo.UserName = textValue;
						// A user name implies SQL login rather than integrated security.
						DatabaseInfo.SqlSecurity = true;
						break;
					case "password" or "pwd":
						DatabaseInfo.Password = textValue;
						break;
					case "database" or "initial catalog":
						DatabaseInfo.Database = textValue;
						// Initial Catalog is the SQL Server spelling, so it also picks that
						// provider; plain Database does not.
						if (key == "initial catalog")
							provider = LINQPad.Drivers.EFCore.EFProvider.All.FirstOrDefault(x => x.Database.IsSqlServer())?.ProviderID ?? "";
						break;
					// Only these two exact lowercase values are recognised; any other DBA
					// privilege falls to the default branch and lands in the extra options.
					case "dba privilege" when textValue is "sysdba" or "sysoper":
						OracleProps.ConnectAs = textValue;
						provider = LINQPad.Drivers.EFCore.EFProvider.All.FirstOrDefault(x => x.Database.IsOracle())?.ProviderID ?? "";
						break;
					// Trusted_Connection or Integrated Security set to true, yes or sspi picks SQL Server
					// and turns SQL login off.
					case "integrated security" or "trusted_connection" when textValue.ToUpperInvariant() is "TRUE" or "YES" or "SSPI":
						provider = LINQPad.Drivers.EFCore.EFProvider.All.FirstOrDefault(x => x.Database.IsSqlServer())?.ProviderID ?? "";
						DatabaseInfo.SqlSecurity = false;
						break;
					// Keys whose guard fails, e.g. MultipleActiveResultSets=true or
					// Encrypt=strict, drop to the default branch and are kept as extra options.
					case "multipleactiveresultsets" when textValue.ToUpperInvariant() == "FALSE":
						MARS = false;
						break;
					case "encrypt" when textValue.ToUpperInvariant() == "TRUE":
						EncryptSqlTraffic = true;
						break;
					case "encrypt" when textValue.ToUpperInvariant() == "FALSE":
						EncryptSqlTraffic = false;
						break;
					case "app" or "application name":
						// The application name is dropped rather than carried into the extra
						// options.
						continue;
					
					default:
						// Unrecognised keys keep their original spelling for ExtraCxOptions.
						appStringBuilder.Add(prop.Key, prop.Value);
						break;
				}
			}
			
			// The server text and keys are used to guess only when nothing above chose a provider.
			if (String.IsNullOrEmpty(provider))
			{
				var lower = DatabaseInfo.Server.ToLowerInvariant();

				if (lower.Contains("(localdb)") || rawCxProps.ContainsKey("MultipleActiveResultSets") || rawCxProps.ContainsKey("AttachDbFileName"))
				{
					provider = LINQPad.Drivers.EFCore.EFProvider.All.FirstOrDefault(x => x.Database.IsSqlServer())?.ProviderID ?? "";
				}
				else if (lower.Contains("/orcl") || lower.StartsWith("orcl"))
				{
					provider = LINQPad.Drivers.EFCore.EFProvider.All.FirstOrDefault(x => x.Database.IsOracle())?.ProviderID ?? "";
				}
			}
			
			// A database with no matching provider gives an empty ID, which SetValue turns into
			// removing the stored provider.
			if (provider is not null && rawCxProps.Count > 0)
				EFProvider = provider;

			// are there app-specific cx options?
			if (appStringBuilder.Count == rawCxProps.Count ||
				rawCxProps.Count == 0)
			{
				// When every key went to the extra options, nothing was recognised and
				// ExtraCxOptions is left untouched; an empty or null clipboard parses to zero
				// entries and returns null.
				return rawCxProps.Count == 0 ? null : provider;
			}

			// Otherwise the saved extra options are replaced, e.g. Host=db;Timeout=5 stores
			// Timeout=5 there.
			ExtraCxOptions = appStringBuilder.ToString()!;
			return provider;
		}

		/// <summary>
		/// Quotes passwords that would break key/value parsing. One with a single quote is wrapped
		/// in double quotes with inner double quotes doubled, e.g. it's becomes "it's". One with ;
		/// or " but no single quote is wrapped in single quotes.
		/// </summary>
		private static string?EscapePassword(string? pw)
		{
			if (pw is null) return null;
			if (pw.Contains('\''))
				pw = '"' + pw.Replace("\"", "\"\"") + '"';
			else if (pw.Contains(';') || pw.Contains('"'))
				pw = '\'' + pw + '\'';
			
			return pw;
		}

		/// <summary>
		/// True for a tcp: or https: prefix or for a host that the Azure cloud list recognises; the
		/// prefix checks are case-sensitive.
		/// </summary>
		public static bool IsAzureServer(string server) => server.StartsWith("tcp:") || server.StartsWith("https:") || Util.AzureCloud.FindBySqlHostOrUri(server) != null;
	}

	internal static class EFDynamicCxPropExtensions 
	{
		/// <summary>
		/// Constructs an <see cref="EFDynamicCxProps"/> from the specified <paramref name="cxInfo"/>. This object provides access to expanded <see cref="IConnectionInfo.DriverData"/>-based properties.
		/// </summary>
		public static EFDynamicCxProps EFDynamicProps(this IConnectionInfo cxInfo)
		{
			// Each call makes a new wrapper over the same connection, and nothing is cached, so
			// short-lived instances stay in sync.
			return new EFDynamicCxProps(cxInfo);
		}
	}
}
