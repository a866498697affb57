using System.Data.Common;
using System.Reflection;
using System.Reflection.Metadata;
using System.Xml.Linq;
using LINQPad.Data;
using LINQPad.Extensibility.DataContext;

namespace LINQPad
{
	/// <summary>
	/// A connection in the schema explorer: the driver that serves it, the database details, the
	/// driver's settings (DriverData) and the naming options. It is the IConnectionInfo that drivers get.
	/// </summary>
	public class Repository : IConnectionInfo
	{
		public DataContextDriver Driver { get; set; }
		public DCDriverLoader DriverLoader => new (Driver);
		/// <summary>The connection's place among those of the same driver in the connections explorer.</summary>
		public int SortOrder { get; set; }

		public DatabaseInfo DatabaseInfo { get; private set; } = new DatabaseInfo ();
		public CustomTypeInfo CustomTypeInfo { get; private set; } = new CustomTypeInfo ();
		public DynamicSchemaOptions DynamicSchemaOptions { get; private set; } = new DynamicSchemaOptions ();
		public XElement DriverData { get; set; } = new XElement ("DriverData");
		public string AppConfigPath { get; set; }
		public string DisplayName { get; set; }
		public bool IsProduction { get; set; }
		public bool Persist { get; set; }
		public bool PopulateChildrenOnStartup { get; set; }
		/// <summary>Identifies the connection (connection groups list their connections by it); copies keep it.</summary>
		public Guid ID { get; set; } = Guid.NewGuid ();
		/// <summary>The server connection that this one (a database of the server) belongs to, or null.</summary>
		public Repository Parent { get; set; }
		/// <summary>True when SQL Server connections use Microsoft.Data.SqlClient rather than System.Data.SqlClient.</summary>
		public bool UseMicrosoftDataSqlClient { get; set; } = true;

		/// <summary>True when the driver builds the typed data context from the schema (a dynamic driver).</summary>
		public bool DynamicSchema => Driver is DynamicDataContextDriver;

		/// <summary>The full name of a static data context type, or null.</summary>
		public string CustomTypeName => string.IsNullOrEmpty (CustomTypeInfo.CustomTypeName) ? null : CustomTypeInfo.CustomTypeName;

		/// <summary>Called when a driver saves a changed password (DataContextDriver.SaveNewPassword).</summary>
		public Action<IConnectionInfo> PasswordSaved { get; set; }

		/// <summary>Clones that share compilations reuse this connection's compiled typed data context.</summary>
		public Repository CompilationSource { get; private set; }

		IDatabaseInfo IConnectionInfo.DatabaseInfo => DatabaseInfo;
		ICustomTypeInfo IConnectionInfo.CustomTypeInfo => CustomTypeInfo;
		IDynamicSchemaOptions IConnectionInfo.DynamicSchemaOptions => DynamicSchemaOptions;

		public Repository () { }

		public Repository (DataContextDriver driver) => Driver = driver;

		/// <summary>A deep copy; with shareCompilations the copy keeps using this connection's compilations.</summary>
		public Repository Clone (bool shareCompilations = false)
		{
			var r = (Repository)MemberwiseClone ();
			r.DatabaseInfo = DatabaseInfo.Clone ();
			r.CustomTypeInfo = CustomTypeInfo.Clone ();
			r.DynamicSchemaOptions = DynamicSchemaOptions.Clone ();
			r.DriverData = new XElement (DriverData);
			r.CompilationSource = shareCompilations ? (CompilationSource ?? this) : null;
			return r;
		}

		public IConnectionInfo CreateCopy () => Clone ();

		/// <summary>
		/// The SQL dialect of the database ("SQL Server", "SQLite", "PostgreSQL" …): the EF Core provider's, or SQL Server
		/// for a connection that names a SQL Server client; null when unknown.
		/// </summary>
		public string GetDialect () => DriverData.Element ("EFProvider") is { } ef ? ProviderNames.ClassifyEFProviderDialect (ef.Value.Trim ())
			: !string.IsNullOrEmpty (DatabaseInfo.Provider) && DatabaseInfo.IsSqlServerOrAzure ? "SQL Server" : null;

		/// <summary>
		/// A query can use the connection: it has a driver, or names a database (or file, or connection string). A SQL
		/// Server connection without a database stands for the whole server, whose databases are its children.
		/// </summary>
		public bool IsQueryable => Driver != null || DatabaseInfo.AttachFile || !string.IsNullOrWhiteSpace (DatabaseInfo.Database)
			|| !string.IsNullOrWhiteSpace (DatabaseInfo.CustomCxString);

		/// <summary>The connection holds sign-in details (a user and password, or a connection string) to leave out when it's shared.</summary>
		public bool HasRedactableContent () => DatabaseInfo.SqlSecurity && !string.IsNullOrEmpty (DatabaseInfo.UserName)
			|| !string.IsNullOrEmpty (DatabaseInfo.Password) || !string.IsNullOrWhiteSpace (DatabaseInfo.CustomCxString);

		/// <summary>
		/// The name under which the password store keeps this connection's password (the form the EF Core driver
		/// uses: .database:sqlserver.server user); null without a server and user.
		/// </summary>
		public string GetServiceIDForPassword () => string.IsNullOrWhiteSpace (DatabaseInfo.Server) || string.IsNullOrWhiteSpace (DatabaseInfo.UserName) ? null
			: (".database:sqlserver." + DatabaseInfo.Server.Trim () + " " + DatabaseInfo.UserName).Trim ().ToLowerInvariant ();

		/// <summary>
		/// The connection as a query file's header and the file of remembered connections hold it: its ID, driver (by its
		/// InternalID), display name, the settings of DatabaseInfo, CustomTypeInfo and DynamicSchemaOptions that differ from
		/// their defaults, and DriverData. The password is never written, nor a connection string to be kept encrypted; without
		/// withLogin (a shared query) neither are the user name and a custom connection string.
		/// </summary>
		public XElement ToXElement (bool withLogin = true) => new ("Connection",
			new XElement ("ID", ID),
			new XElement ("Driver", DriverLoader.InternalID ?? Driver.GetType ().FullName),
			string.IsNullOrEmpty (DisplayName) ? null : new XElement ("DisplayName", DisplayName),
			string.IsNullOrEmpty (AppConfigPath) ? null : new XElement ("AppConfigPath", AppConfigPath),
			IsProduction ? new XElement ("IsProduction", true) : null,
			UseMicrosoftDataSqlClient ? null : new XElement ("UseMicrosoftDataSqlClient", false),
			SettingsToXml (DatabaseInfo, new DatabaseInfo (), name => name != "Password" && !(name == "CustomCxString" && DatabaseInfo.EncryptCustomCxString)
				&& (withLogin || name is not ("UserName" or "CustomCxString"))),
			SettingsToXml (CustomTypeInfo, new CustomTypeInfo (), _ => true),
			SettingsToXml (DynamicSchemaOptions, new DynamicSchemaOptions (), _ => true),
			new XElement (DriverData));

		/// <summary>
		/// A connection as ToXElement wrote it, its driver found by ID among the program's drivers
		/// (DCDriverLoader.InternalDriverLoaders). A driver that the program doesn't have gives a DisplayToUserException.
		/// </summary>
		public static Repository FromXElement (XElement e)
		{
			var driverID = (string)e.Element ("Driver");
			DataContextDriver driver = null;
			if (driverID != new DCDriverLoader (null).InternalID)
				driver = DCDriverLoader.InternalDriverLoaders.FirstOrDefault (l => l.InternalID == driverID)?.CachedDriver
					?? throw new DisplayToUserException ("The connection needs the driver '" + driverID + "', which this program doesn't have.");
			var r = new Repository (driver)
			{
				ID = (Guid)e.Element ("ID"),
				DisplayName = (string)e.Element ("DisplayName"),
				AppConfigPath = (string)e.Element ("AppConfigPath"),
				IsProduction = (bool?)e.Element ("IsProduction") ?? false,
				UseMicrosoftDataSqlClient = (bool?)e.Element ("UseMicrosoftDataSqlClient") ?? true,
			};
			SettingsFromXml (e.Element (nameof (DatabaseInfo)), r.DatabaseInfo);
			SettingsFromXml (e.Element (nameof (CustomTypeInfo)), r.CustomTypeInfo);
			SettingsFromXml (e.Element (nameof (DynamicSchemaOptions)), r.DynamicSchemaOptions);
			if (e.Element ("DriverData") is { } driverData) r.DriverData = new XElement (driverData);
			return r;
		}

		static XElement SettingsToXml<T> (T settings, T defaults, Func<string, bool> include) => new (typeof (T).Name,
			typeof (T).GetProperties ().Where (p => p.CanRead && p.CanWrite && include (p.Name) && !Equals (p.GetValue (settings), p.GetValue (defaults)))
				.Select (p => new XElement (p.Name, p.GetValue (settings))));

		static void SettingsFromXml<T> (XElement e, T settings)
		{
			foreach (var p in typeof (T).GetProperties ().Where (p => p.CanRead && p.CanWrite))
				if (e?.Element (p.Name) is { } value)
					p.SetValue (settings, Convert.ChangeType (value.Value, p.PropertyType, System.Globalization.CultureInfo.InvariantCulture));
		}

		public string GetFriendlyName () => !string.IsNullOrEmpty (DisplayName) ? DisplayName : Driver?.GetConnectionDescription (this) ?? DatabaseInfo.Server;

		public override string ToString () => GetFriendlyName ();
	}

	[Serializable]
	public class DatabaseInfo : IDatabaseInfo
	{
		public string Provider { get; set; } = "";
		public string Server { get; set; } = "";
		public string Database { get; set; } = "";
		public string UserName { get; set; } = "";
		public string Password { get; set; } = "";
		public bool SqlSecurity { get; set; }
		public bool AttachFile { get; set; }
		public string AttachFileName { get; set; } = "";
		public string CustomCxString { get; set; } = "";
		public bool EncryptCustomCxString { get; set; }
		public bool EncryptTraffic { get; set; }
		public string TenantID { get; set; }
		public bool UniversalAuthentication { get; set; }
		public bool ActiveDirectoryAuthentication { get; set; }
		public bool AuthenticateWithExternalBrowser { get; set; }
		public bool UserInstance { get; set; }
		public int MaxDatabaseSize { get; set; }
		public string DbVersion { get; set; } = "";

		public bool IsSqlCE => (Provider ?? "").StartsWith ("System.Data.SqlServerCe", StringComparison.OrdinalIgnoreCase);

		static readonly string[] _azureHostSuffixes = [".database.windows.net", ".database.chinacloudapi.cn", ".database.usgovcloudapi.net", ".database.cloudapi.de", ".sql.azuresynapse.net", ".datawarehouse.fabric.microsoft.com"];

		public bool IsAzure
		{
			get
			{
				var host = (Server ?? "").Trim ();
				if (host.StartsWith ("tcp:", StringComparison.OrdinalIgnoreCase)) host = host.Substring (4);
				host = host.Split (',')[0];
				return _azureHostSuffixes.Any (s => host.EndsWith (s, StringComparison.OrdinalIgnoreCase));
			}
		}

		public bool IsSqlServerOrAzure => string.IsNullOrEmpty (Provider) || Provider.Equals ("System.Data.SqlClient", StringComparison.OrdinalIgnoreCase)
			|| Provider.Equals ("Microsoft.Data.SqlClient", StringComparison.OrdinalIgnoreCase);

		public string GetCxString () => GetCxString (() => Password);

		/// <summary>
		/// CustomCxString when set; else a SQL Server connection string from the server, database (or
		/// attached file) and security settings. Null when password() returns null (cancelled).
		/// </summary>
		public string GetCxString (Func<string> password)
		{
			if (!string.IsNullOrWhiteSpace (CustomCxString)) return CustomCxString;
			if (string.IsNullOrWhiteSpace (Server) && !IsSqlCE) return "";

			var b = new DbConnectionStringBuilder ();
			if (IsSqlCE)
			{
				b["Data Source"] = AttachFileName;
				if (!string.IsNullOrEmpty (Password)) b["Password"] = Password;
				return b.ConnectionString;
			}
			b["Data Source"] = Server.Trim ();
			if (AttachFile && !string.IsNullOrWhiteSpace (AttachFileName))
				b["AttachDbFilename"] = AttachFileName.Trim ();
			else if (!string.IsNullOrWhiteSpace (Database))
				b["Initial Catalog"] = Database.Trim ();

			if (UniversalAuthentication || ActiveDirectoryAuthentication)
			{
				if (!string.IsNullOrWhiteSpace (UserName)) b["User ID"] = UserName.Trim ();
			}
			else if (SqlSecurity)
			{
				var pw = password ();
				if (pw == null) return null;
				b["User ID"] = (UserName ?? "").Trim ();
				b["Password"] = pw;
			}
			else
				b["Integrated Security"] = "SSPI";

			b["Encrypt"] = EncryptTraffic ? "true" : "false";
			return b.ConnectionString;
		}

		public DatabaseInfo Clone () => (DatabaseInfo)MemberwiseClone ();
	}

	[Serializable]
	public class CustomTypeInfo : ICustomTypeInfo
	{
		public string CustomAssemblyPath { get; set; } = "";
		public string CustomTypeName { get; set; } = "";
		public string CustomMetadataPath { get; set; } = "";
		public bool TargetsAspNet { get; set; }

		/// <summary>Folder that relative assembly paths are relative to (the folder of the saved connection).</summary>
		public string BaseFolder { get; set; }

		public string GetAbsoluteCustomAssemblyPath ()
		{
			if (string.IsNullOrWhiteSpace (CustomAssemblyPath)) return null;
			var path = Environment.ExpandEnvironmentVariables (CustomAssemblyPath.Trim ());
			return Path.IsPathRooted (path) ? path : Path.GetFullPath (Path.Combine (BaseFolder ?? Environment.CurrentDirectory, path));
		}

		public bool IsEquivalent (ICustomTypeInfo other) =>
			other != null
			&& string.Equals (GetAbsoluteCustomAssemblyPath (), other.GetAbsoluteCustomAssemblyPath (), StringComparison.OrdinalIgnoreCase)
			&& CustomTypeName == other.CustomTypeName
			&& string.Equals (CustomMetadataPath ?? "", other.CustomMetadataPath ?? "", StringComparison.OrdinalIgnoreCase)
			&& TargetsAspNet == other.TargetsAspNet;

		/// <summary>
		/// Reads the custom assembly's metadata (without loading it) and returns the full names of its
		/// public classes whose base-type chain within the assembly reaches baseTypeName.
		/// </summary>
		public Task<string[]> GetCustomTypesInAssemblyAsync (string baseTypeName, CancellationToken cancelToken = default) => Task.Run (() =>
		{
			var path = GetAbsoluteCustomAssemblyPath ();
			if (path == null || !File.Exists (path)) return Array.Empty<string> ();
			using var stream = File.OpenRead (path);
			using var pe = new System.Reflection.PortableExecutable.PEReader (stream);
			var md = pe.GetMetadataReader ();

			var bases = new Dictionary<string, string> ();
			var publicTypes = new List<string> ();
			foreach (var h in md.TypeDefinitions)
			{
				cancelToken.ThrowIfCancellationRequested ();
				var td = md.GetTypeDefinition (h);
				var name = FullName (md.GetString (td.Namespace), md.GetString (td.Name));
				bases[name] = td.BaseType.IsNil ? null : BaseName (md, td.BaseType);
				if ((td.Attributes & TypeAttributes.VisibilityMask) == TypeAttributes.Public && (td.Attributes & TypeAttributes.Abstract) == 0 && (td.Attributes & TypeAttributes.Interface) == 0)
					publicTypes.Add (name);
			}
			return publicTypes.Where (t => DerivesFrom (t)).OrderBy (t => t).ToArray ();

			bool DerivesFrom (string type)
			{
				for (var b = bases.GetValueOrDefault (type); b != null; b = bases.GetValueOrDefault (b))
					if (b == baseTypeName || b.Split ('.').Last () == baseTypeName) return true;
				return false;
			}
		}, cancelToken);

		static string FullName (string ns, string name) => string.IsNullOrEmpty (ns) ? name : ns + "." + name;

		static string BaseName (System.Reflection.Metadata.MetadataReader md, System.Reflection.Metadata.EntityHandle h)
		{
			switch (h.Kind)
			{
				case System.Reflection.Metadata.HandleKind.TypeDefinition:
					var td = md.GetTypeDefinition ((System.Reflection.Metadata.TypeDefinitionHandle)h);
					return FullName (md.GetString (td.Namespace), md.GetString (td.Name));
				case System.Reflection.Metadata.HandleKind.TypeReference:
					var tr = md.GetTypeReference ((System.Reflection.Metadata.TypeReferenceHandle)h);
					return FullName (md.GetString (tr.Namespace), md.GetString (tr.Name));
				case System.Reflection.Metadata.HandleKind.TypeSpecification:
					// A generic base such as IdentityDbContext<TUser>: its generic type's name.
					var ts = md.GetTypeSpecification ((System.Reflection.Metadata.TypeSpecificationHandle)h);
					var reader = md.GetBlobReader (ts.Signature);
					if (reader.ReadSignatureTypeCode () == System.Reflection.Metadata.SignatureTypeCode.GenericTypeInstance)
					{
						reader.ReadSignatureTypeCode ();
						var name = BaseName (md, reader.ReadTypeHandle ());
						var tick = name.IndexOf ('`');
						return tick < 0 ? name : name.Substring (0, tick);
					}
					return null;
				default:
					return null;
			}
		}

		public CustomTypeInfo Clone () => (CustomTypeInfo)MemberwiseClone ();
	}
}
