/*
 * Presents one LINQPad connection's DriverData XML and DatabaseInfo as typed properties. Most
 * settings are child elements of DriverData, and a missing element means the default, so SetValue
 * deletes elements for blank values. GetCxString turns these settings into a provider-specific
 * connection string. PopulateFromClipboard works the other way, parsing a pasted connection string
 * back into the same properties and guessing the provider. An instance holds no copy of its own,
 * so wrappers over the same IConnectionInfo see each other's writes.
 */
using LINQPad.Drivers.Oracle;
using LINQPad.Drivers.Sqlite;
using LINQPad.Extensibility.DataContext;
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Xml.Linq;
using LINQPad.Drivers.EFCore;
using LINQPad.Drivers.SqlClient;

namespace LINQPad.Drivers.EFCore;

/// <summary>
/// This class is to access Root element. Used basically for booleans/settings.
/// If need of any other handling, just make a new class and instance within this class
/// </summary>
internal class EFDynamicCxProps
{
    /// <summary>
    /// The only state; every property reads and writes through this object, so changes land
    /// directly in the connection's saved data.
    /// </summary>
    private readonly IConnectionInfo _cxInfo;

    public XElement DriverData => _cxInfo.DriverData;
    public IConnectionInfo CxInfo => _cxInfo;
    public IDatabaseInfo DatabaseInfo => _cxInfo.DatabaseInfo;
    public IDynamicSchemaOptions DynamicSchemaOptions => _cxInfo.DynamicSchemaOptions;

    /// <summary>
    /// These helper objects are built once in the constructor from the same connection info, so
    /// they share its storage.
    /// </summary>
    public OracleProps OracleProps { get; private set; }
    public SqliteProps SqliteProps { get; private set; }
    public LINQPad.Drivers.SqlClient.SqlProps SqlProps { get; private set; }

    public EFDynamicCxProps(IConnectionInfo cxInfo)
    {
        _cxInfo = cxInfo;
        OracleProps = new OracleProps(cxInfo);
        SqliteProps = new SqliteProps(cxInfo);
        SqlProps = new LINQPad.Drivers.SqlClient.SqlProps(cxInfo);
    }

    /// <summary>
    /// A stored EFProvider element wins. Otherwise the legacy provider IDs are mapped
    /// case-insensitively, so Provider "devart.data.mysql" gives
    /// "Pomelo.EntityFrameworkCore.MySql". An unmapped provider returns dd, which is the empty
    /// string because GetString never returns null.
    /// </summary>
    public string EFProvider
    {
        get
        {
            var dd = GetString("EFProvider");

            if (!string.IsNullOrEmpty(dd)) return (dd);

            var provider = _cxInfo.DatabaseInfo.Provider;

            return 
                "Devart.Data.Oracle".Equals(provider, StringComparison.OrdinalIgnoreCase) ? "Oracle.EntityFrameworkCore" :
                "Devart.Data.MySql".Equals(provider, StringComparison.OrdinalIgnoreCase) ? "Pomelo.EntityFrameworkCore.MySql" :
                "System.Data.SQLite".Equals(provider, StringComparison.OrdinalIgnoreCase) ? "Microsoft.EntityFrameworkCore.Sqlite" :
                dd;
        }
        // Assigning null or whitespace removes the element, which brings back the legacy-provider
        // mapping in the getter.
        set => SetValue("EFProvider", value);
    }
    public string? EFVersion
    {
        get => GetString("EFVersion");
        set => SetValue("EFVersion", value);
    }

    public bool UseNativeScaffolder
    {
        // True when the dev-machine option is on, or when the provider lookup yields no schema
        // reader. A null provider also makes the ?. comparison null == null, which is true.
        get => (Log.DevMachine && UseNativeScaffolderOption) || EFExtensions.EFProvider(_cxInfo, false)?.GetSchemaReader(_cxInfo) == null;
    }
    public bool UseNativeScaffolderOption
    {
        // The stored flag counts only when Log.DevMachine is also true. The setter writes "True",
        // or removes the element for false.
        get => GetBool("UseNativeScaffolder") && Log.DevMachine;
        set => SetValue("UseNativeScaffolder", value ? "True" : null);
    }

    public string SchemasToInclude { get => GetString("SchemasToInclude"); set => SetValue("SchemasToInclude", value); }
    public string TablesToInclude { get => GetString("TablesToInclude"); set => SetValue("TablesToInclude", value); }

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

    /// <summary>
    /// Stored inverted as NoMARS, so a connection with no element defaults to MARS on.
    /// </summary>
    public bool MARS
    {
        get => !GetBool("NoMARS");
        set => SetValue("NoMARS", value ? null : "True");
    }
    /// <summary>
    /// Tells an explicit setting apart from the computed default. GetCxString relies on this to
    /// emit Encrypt=false when it was set explicitly.
    /// </summary>
    public bool EncryptSqlTrafficHasValue
    {
        get => (bool?)_cxInfo.DriverData.Element("EncryptSqlTraffic") != null;
    }
    /// <summary>
    /// Without an explicit element, the default is true only for a SQL Server provider at EF major
    /// version 7 or later. The setter always writes "True" or "False", so once set the value is
    /// never removed.
    /// </summary>
    public bool EncryptSqlTraffic
    {
        get
        {
            var val = (bool?)_cxInfo.DriverData.Element("EncryptSqlTraffic");
            if (val.HasValue) return val.Value;

            var provider = EFExtensions.EFProvider(_cxInfo, false);
            return provider != null && provider.Database.IsSqlServer() && provider.EFVersion.Major >= 7;
        }
        set => SetValue("EncryptSqlTraffic", value.ToString());
    }
    public bool TrustServerCertificateHasValue
    {
        get => (bool?)_cxInfo.DriverData.Element("TrustServerCertificate") != null;
    }
    /// <summary>
    /// Defaults to true only for a SQL Server provider at EF 7 or later whose server IsAzureServer
    /// does not recognise. An explicit element overrides this default.
    /// </summary>
    public bool TrustServerCertificate
    {
        get
        {
            var val = (bool?)_cxInfo.DriverData.Element("TrustServerCertificate");
            if (val.HasValue) return val.Value;

            var efProvider = EFExtensions.EFProvider(_cxInfo, false);
            if (efProvider != null && efProvider.Database.IsSqlServer() && efProvider.EFVersion.Major >= 7 && !IsAzureServer(_cxInfo.DatabaseInfo.Server))
            {
                return true;
            }
            return false;
        }
        set => SetValue("TrustServerCertificate", value.ToString());
    }
    public bool Singularize
    {
        get => GetBool("Singularize");
        set => SetValue("Singularize", value ? "True" : null);
    }
    /// <summary>
    /// Capitalize and Pluralize are inverted views of the Nocapitalization and NoPluralization
    /// flags in DynamicSchemaOptions.
    /// </summary>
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

    /// <summary>
    /// Windows security is simply the opposite of the SqlSecurity flag.
    /// </summary>
    public bool WindowsSecurity { get => !DatabaseInfo.SqlSecurity; set => DatabaseInfo.SqlSecurity = !value; }
    /// <summary>
    /// Trimmed text that ushort cannot parse, such as "abc" or "70000", clears Port. A null Port
    /// reads back as "" because a null Nullable's ToString gives an empty string.
    /// </summary>
    public string PortString { get { return Port.ToString(); } set { var p = value; if (value == null) p = null; if (ushort.TryParse(p.Trim(), out var n)) Port = n; else Port = null; } }
    /// <summary>
    /// Assigning null removes the element through SetElementValue. Otherwise the number is stored
    /// as text.
    /// </summary>
    public ushort? Port { get { return (ushort?)(uint?)_cxInfo.DriverData.Element("Port"); } set { _cxInfo.DriverData.SetElementValue("Port", value); } }
    /// <summary>
    /// These flags default to false when absent. Unlike the "True"/remove pattern, their setters
    /// always write true or false.
    /// </summary>
    public bool CreateDbIfMissing { get { return (bool?)_cxInfo.DriverData.Element("CreateDbIfMissing") ?? false; } set { _cxInfo.DriverData.SetElementValue("CreateDbIfMissing", value); } }
    public bool EnableSpatialTypes { get => (bool?)_cxInfo.DriverData.Element("EnableSpatialTypes") ?? false; set => _cxInfo.DriverData.SetElementValue("EnableSpatialTypes", value); }
    public bool EnableHierarchyID { get => (bool?)_cxInfo.DriverData.Element("EnableHierarchyID") ?? false; set => _cxInfo.DriverData.SetElementValue("EnableHierarchyID", value); }
    /// <summary>
    /// Stored inverted as DisableSecurityPatches, so an absent element means patches are enabled.
    /// </summary>
    public bool EnableSecurityPatches { get => !((bool?)_cxInfo.DriverData.Element("DisableSecurityPatches") ?? false); set => _cxInfo.DriverData.SetElementValue("DisableSecurityPatches", !value); }
    /// <summary>
    /// Free text appended as-is to non-SQL-Server connection strings. It also receives any keys
    /// PopulateFromClipboard did not recognise.
    /// </summary>
    public string? ExtraCxOptions { get { return GetString("ExtraCxOptions"); } set { SetValue("ExtraCxOptions", value); } }

    /// <summary>
    /// Returns "" for a missing element and trims whitespace, so callers can test with
    /// IsNullOrEmpty.
    /// </summary>
    private string? GetString(string key) => ((string?)_cxInfo.DriverData.Element(key) ?? "").Trim();
    private bool GetBool(string key) => (bool?)_cxInfo.DriverData.Element(key) ?? false;
    /// <summary>
    /// Blank input removes every element with the key. Anything else replaces the first matching
    /// element or creates one.
    /// </summary>
    private void SetValue(string key, string? value)
    {
        if (value == null || value.Trim().Length == 0)
            _cxInfo.DriverData.Elements(key).Remove();
        else
            _cxInfo.DriverData.SetElementValue(key, value);
    }

    /// <summary>
    /// SQL Server strings come from DatabaseInfo with extra flags appended. Other databases join
    /// the GetProps pairs, with a legacy Oracle format as an alternative, and then add
    /// ExtraCxOptions.
    /// </summary>
    public string GetCxString(bool hidePassword = false, bool forLegacyIQ = false)
    {
        string? password = DatabaseInfo.Password ?? "";
        // Masking keeps the length, so "abc" shows as "***". Only an unmasked password goes
        // through EscapePassword.
        if (hidePassword) password = "".PadRight(password.Length, '*'); else password = EscapePassword(password);

        var provider = EFExtensions.EFProvider(_cxInfo, true);

        if (provider.Database.IsSqlServer())
        {
            // A masked string is built from a copy so the real stored password is not overwritten.
            // When not masking, DatabaseInfo supplies its own password and the escaped local is
            // unused here.
            var cxInfo = this._cxInfo;
            if (hidePassword)
            {
                cxInfo = this._cxInfo.CreateCopy();
                cxInfo.DatabaseInfo.Password = password;
            }
            var cxString = cxInfo.DatabaseInfo.GetCxString();

            // A plain substring check, so any existing mention of MultipleActiveResultSets stops
            // the append whatever its value.
            if (MARS && !cxString.Contains("MultipleActiveResultSets", StringComparison.OrdinalIgnoreCase))
                cxString += ";MultipleActiveResultSets=true";

            // Appends when Encrypt was set explicitly to either value, or when it defaults to
            // true. The word-boundary regex stops a duplicate when the string already has an
            // Encrypt key.
            if ((EncryptSqlTrafficHasValue || EncryptSqlTraffic) && !Regex.IsMatch(cxString, @"\bEncrypt\b", RegexOptions.IgnoreCase))
                cxString = cxString + ";Encrypt=" + EncryptSqlTraffic.ToString().ToLowerInvariant();

            // Appended only when true; a false value adds nothing.
            if (TrustServerCertificate && !cxString.Contains("TrustServerCertificate", StringComparison.OrdinalIgnoreCase))
                cxString += ";TrustServerCertificate=true";

            return cxString;
        }
        else
        {
            // Pairs with blank values are dropped and values are trimmed. For example, Postgres
            // with server db, no port, database app, user u and password p gives
            // "Host=db;Database=app;User ID=u;Password=p".
            var propKeyValPairs = GetProps(provider, password).Where(prop => !string.IsNullOrWhiteSpace(prop.value));
            var cxString = string.Join(';', propKeyValPairs.Select(prop => prop.key + "=" + prop.value.Trim()));

            // Replaces the string built above. Home is skipped in direct mode, SID and Port are
            // skipped in OCI mode, and a "default" connect mode is omitted.
            if (provider.Database.IsOracle() && forLegacyIQ)
            {
                cxString = "Server=" + DatabaseInfo.Server +
                    (OracleProps.LegacyUseDirectMode ? ";Direct=True" : "") +
                    (string.IsNullOrEmpty(OracleProps.LegacyHome) || OracleProps.LegacyUseDirectMode ? "" : (";Home=" + OracleProps.LegacyHome)) +
                    (string.IsNullOrEmpty(OracleProps.LegacySID) || OracleProps.LegacyUseOciMode ? "" : (";SID=" + OracleProps.LegacySID)) +
                    (Port.HasValue && !OracleProps.LegacyUseOciMode ? (";Port=" + Port.ToString()) : "") +
                    (string.IsNullOrEmpty(OracleProps.ConnectAs) || OracleProps.ConnectAs.ToLowerInvariant() == "default" ? "" : (";Connect Mode=" + OracleProps.ConnectAs)) +
                    (string.IsNullOrEmpty(DatabaseInfo.UserName) ? "" : (";User ID=" + DatabaseInfo.UserName)) +
                    (string.IsNullOrEmpty(password) ? "" : (";Password=" + password));
            }

            // Inserts a ';' separator unless the options already start with one or the string is
            // empty. The untrimmed text is what gets appended.
            if (ExtraCxOptions is not null && ExtraCxOptions.Trim().Length > 0)
            {
                if (!ExtraCxOptions.Trim().StartsWith(";") && cxString.Length > 0) cxString += ";";
                cxString += ExtraCxOptions;
            }
            return cxString;
        }
    }

    /// <summary>
    /// Empty text, text over 2000 characters, or text DbConnectionStringBuilder rejects leaves
    /// every property untouched.
    /// </summary>
    internal void PopulateFromClipboard()
    {
        var cxString = Clipboard.GetText();

        if (string.IsNullOrEmpty(cxString) || cxString.Length > 2000) return;

        var conn = new DbConnectionStringBuilder();
        try { conn.ConnectionString = cxString; }
        catch { return; }

        var unknowns = new DbConnectionStringBuilder();
        // Keys are lowercased for matching. The ContainsKey checks on the builder ignore case, so
        // mixed-case names like Trusted_Connection still match.
        foreach (KeyValuePair<string, object> kvp in conn)
        {
            var key = kvp.Key.ToLowerInvariant();
            var value = kvp.Value.ToString()!;

            if (value.Length == 0)
                continue;

            if (key == "data source" || key == "server" || key == "host")
            {
                // Data Source counts as a SQLite file only if it parses as an absolute file URI
                // and no server-style key is present. For example, "Data Source=C:\data\app.db"
                // alone sets AttachFileName and picks the first SQLite provider.
                if (key == "data source" && 
                    Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.IsFile && 
                    !conn.ContainsKey("username") && !conn.ContainsKey("user id") && !conn.ContainsKey("user") && !conn.ContainsKey("uid") && 
                    !conn.ContainsKey("integrated security") && !conn.ContainsKey("Trusted_Connection") && 
                    !conn.ContainsKey("database") && !conn.ContainsKey("initial catalog") &&
                    !conn.ContainsKey("AttachDbFilename") &&
                    !conn.ContainsKey("port"))
                {
                    DatabaseInfo.AttachFileName = value;
                    // Picks the first provider in EFProvider.All for this database, or stores ""
                    // when none exists. The same pattern is used below for the other databases.
                    EFProvider = LINQPad.Drivers.EFCore.EFProvider.All.FirstOrDefault(x => x.Database.IsSQLite())?.ProviderID ?? "";
                }
                else
                {
                    DatabaseInfo.Server = value;
                }
            }
            else if (key == "port")
                PortString = value;
            else if (key == "username" || key == "user id" || key == "user" || key == "uid")
            {
                DatabaseInfo.UserName = value;
                // A user name implies SQL authentication rather than Windows security.
                DatabaseInfo.SqlSecurity = true;
            }
            else if (key == "password" || key == "pwd")
                DatabaseInfo.Password = value;
            else if (key == "database" || key == "initial catalog")
            {
                DatabaseInfo.Database = value;
                // Only the SQL Server-style key "initial catalog" fixes the provider; "database"
                // alone does not.
                if (key == "initial catalog")
                    EFProvider = LINQPad.Drivers.EFCore.EFProvider.All.FirstOrDefault(x => x.Database.IsSqlServer())?.ProviderID ?? "";
            }
            else if (key == "dba privilege" && (value == "sysdba" || value == "sysoper"))
            {
                OracleProps.ConnectAs = value;
                EFProvider = LINQPad.Drivers.EFCore.EFProvider.All.FirstOrDefault(x => x.Database.IsOracle())?.ProviderID ?? "";
            }
            else if (key is "integrated security" or "trusted_connection" && value.ToUpperInvariant() is "TRUE" or "YES" or "SSPI")
            {
                EFProvider = LINQPad.Drivers.EFCore.EFProvider.All.FirstOrDefault(x => x.Database.IsSqlServer())?.ProviderID ?? "";
                DatabaseInfo.SqlSecurity = false;
            }
            else if (key == "multipleactiveresultsets" && value.ToUpperInvariant() == "FALSE")
            {
                MARS = false;
            }
            else if (key == "encrypt" && value.ToUpperInvariant() == "TRUE")
            {
                EncryptSqlTraffic = true;
            }
            else if (key == "encrypt" && value.ToUpperInvariant() == "FALSE")
            {
                EncryptSqlTraffic = false;
            }
            else if (key == "app" || key == "application name")
            {
                // Application names are dropped entirely rather than carried into ExtraCxOptions.
                continue;
            }
            else
            {
                // Keeps the original key casing and value for passing back through ExtraCxOptions.
                unknowns.Add(kvp.Key, kvp.Value);
            }
        }

        // Runs only when neither the parsed keys nor the stored or legacy mapping gave a provider.
        // It then guesses SQL Server from LocalDB, MARS or attach-file hints, or Oracle from an
        // "orcl" server name.
        if (string.IsNullOrEmpty(EFProvider))
        {
            var server = DatabaseInfo.Server.ToLowerInvariant();

            if (server.Contains("(localdb)") || conn.ContainsKey("MultipleActiveResultSets") || conn.ContainsKey("AttachDbFileName"))
                EFProvider = LINQPad.Drivers.EFCore.EFProvider.All.FirstOrDefault(x => x.Database.IsSqlServer())?.ProviderID ?? "";
            else if (server.Contains("/orcl") || server.StartsWith("orcl"))
                EFProvider = LINQPad.Drivers.EFCore.EFProvider.All.FirstOrDefault(x => x.Database.IsOracle())?.ProviderID ?? "";
        }

        // When no key was recognised, ExtraCxOptions keeps its earlier value. Otherwise it is
        // replaced by the leftovers, which clears it when every key was recognised.
        if (unknowns.Count == conn.Count) return;

        ExtraCxOptions = unknowns.ToString();
    }

    /// <summary>
    /// A quote character forces wrapping in double quotes with inner double quotes doubled, so it's
    /// becomes "it's". Otherwise ; or " gives single quotes, so a;b becomes 'a;b', and plain
    /// passwords pass through unchanged.
    /// </summary>
    private static string EscapePassword(string pw)
    {
        if (pw.Contains('\''))
            pw = '"' + pw.Replace("\"", "\"\"") + '"';
        else if (pw.Contains(';') || pw.Contains('\"'))
            pw = '\'' + pw + '\'';
        return pw;
    }

    /// <summary>
    /// The prefix tests are case-sensitive. Any other server name is checked against LINQPad's
    /// known Azure host list.
    /// </summary>
    public static bool IsAzureServer(string server) => server.StartsWith("tcp:") || server.StartsWith("https:") || LINQPad.Util.AzureCloud.FindBySqlHostOrUri(server) != null;
    /// <summary>
    /// Returns per-database key/value pairs, which GetCxString filters for blanks. SQL Server and
    /// any database not listed get an empty array.
    /// </summary>
    private (string key, string value)[] GetProps(EFProvider provider, string? password = null)
    {
        switch (provider.Database)
        {
            case KnownDatabase.SQLite:
                return
                [
                    ("Data Source", DatabaseInfo.AttachFileName)
                ];

            case KnownDatabase.MySQL:
                return
                [
                    ("Server", DatabaseInfo.Server),
                    ("Port", Port.HasValue ? Port.ToString() : ""),
                    ("Database", DatabaseInfo.Database),
                    ("Uid", DatabaseInfo.UserName),
                    ("Pwd", password)
                ];

            case KnownDatabase.Oracle:
                {
                    // A "Default" or "(DEFAULT)" connect mode becomes empty, so the DBA Privilege
                    // pair is dropped.
                    var connectAs = OracleProps.ConnectAs.ToUpperInvariant();
                    if (connectAs == "DEFAULT" || connectAs == "(DEFAULT)") connectAs = "";

                    var dataSource = DatabaseInfo.Server;
                    var serviceName = OracleProps.ServiceName;

                    // With no service name and a port set, "dbhost/ORCLPDB" with port 1521 becomes
                    // "dbhost:1521/ORCLPDB". Without a port, the server text is used whole.
                    if (string.IsNullOrWhiteSpace(serviceName) && Port.HasValue && dataSource.Contains('/'))
                    {
                        serviceName = dataSource[(dataSource.IndexOf('/') + 1)..];
                        dataSource = dataSource[..dataSource.IndexOf('/')];
                    }

                    return
                    [
                        ("Data Source", dataSource + (Port.HasValue ? (":" + Port.ToString()) : "") + (string.IsNullOrWhiteSpace(serviceName) ? "" : "/" + serviceName)),
                        ("User ID", DatabaseInfo.UserName),
                        ("Password", password),
                        ("DBA Privilege", connectAs)
                    ];
                }

            case KnownDatabase.Postgres:
                return
                [
                    ("Host", DatabaseInfo.Server),
                    ("Port", Port.HasValue ? Port.ToString() : ""),
                    ("Database", DatabaseInfo.Database),
                    ("User ID", DatabaseInfo.UserName),
                    ("Password", password)
                ];
        };

        return [];
    }
}

static class EFDynamicCxPropExtensions
{
    /// <summary>
    /// Builds a fresh wrapper, including its three helper objects, on each call. All state stays in
    /// cxInfo.
    /// </summary>
    public static EFDynamicCxProps EFDynamicProps(this IConnectionInfo cxInfo) => new EFDynamicCxProps(cxInfo);
}
