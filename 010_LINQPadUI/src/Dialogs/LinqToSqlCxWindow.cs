/*
 * Edits a LINQ-to-SQL connection for SQL Server, SQL Azure or SQL CE by copying values between an
 * IConnectionInfo and the controls built in the designer half of this class. The constructor
 * chooses defaults and which database modes are allowed. The Loaded handler then fills the
 * controls with PopulateFromRepository, overlays any values parsed from the clipboard, and only
 * after that attaches event handlers. EnableControls recomputes visibility and enabled state from
 * the radio buttons and the _testing flag, and almost every handler calls it. UpdateCxInfo writes
 * the controls back, either into the real connection on Accept or into throwaway copies for
 * testing, listing and creating databases.
 */
namespace LINQPad.UI.Dialogs
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.IO;
	using System.Threading.Tasks;
	using System.Windows;
	using System.Windows.Controls;
	using System.Data.Common;
	using QuaneniaSoftware.Windows.Themes;
	using QuaneniaSoftware.Windows.Extensions;


	internal partial class LinqToSqlCxWindow : DialogWindow
	{
		public static bool ShowAllControlsForDesigner = false;

		/// <summary>
		/// Root used by GetDefaultSQLString when probing for LocalDB installation directories.
		/// </summary>
		static readonly string ProgramFiles = Environment.GetFolderPath (Environment.SpecialFolder.ProgramFiles);

		/// <summary>
		/// True while a connection test is running: EnableControls then disables most inputs, and
		/// btnTest_Click treats another click as a cancel request.
		/// </summary>
		bool _testing;
		LINQPad.Extensibility.DataContext.IConnectionInfo _cxInfo;
		/// <summary>
		/// These two flags decide whether the "all databases" radio and the "attach/specify
		/// database" radios can be enabled, so an existing connection stays in the mode it was
		/// created with.
		/// </summary>
		bool _allowAllDbs;
		bool _allowSpecificDb;
		/// <summary>
		/// Set by the Loaded handler once controls are populated; text-changed handlers do nothing
		/// until then.
		/// </summary>
		bool _initialized;
		/// <summary>
		/// Click handlers ignore clicks until the window has been activated once (see OnActivated).
		/// </summary>
		bool _activated;
		bool _clipboardPopulation;
		/// <summary>
		/// UpdateCxInfo overwrites the stored password only when this is set (or Windows
		/// authentication makes the password blank), so an untouched empty password box cannot wipe
		/// a saved password.
		/// </summary>
		bool _passwordChanged;
		LINQPad.ExecutionModel.DriverProxy _driverProxy;
		/// <summary>
		/// Remembers whether universal authentication was selected when switching from Azure to SQL
		/// Server, so rbAzure_Click can restore it.
		/// </summary>
		bool _hadUniversalChecked;
		/// <summary>
		/// Encryption settings saved by rbAzure_Click before it forces its own values, and restored
		/// then cleared by rbSqlServer_Click.
		/// </summary>
		bool? _oldEncryptTraffic;
		bool? _oldTrustCertificate;

		object _dbLocker = new object ();
		/// <summary>
		/// A cancelled source cannot be reset, so each cancel is followed by creating a fresh
		/// source for the next operation.
		/// </summary>
		System.Threading.CancellationTokenSource _testCancelSource = new System.Threading.CancellationTokenSource ();
		System.Threading.CancellationTokenSource _fetchDbCancelSource = new System.Threading.CancellationTokenSource ();
		System.Threading.CancellationTokenSource _createDbCancelSource = new System.Threading.CancellationTokenSource ();
		/// <summary>
		/// Captured once; on other platforms the password box is disabled and CE 4.0 is hidden.
		/// </summary>
		bool IsWindows = OperatingSystem.IsWindows ();

		public LinqToSqlCxWindow (LINQPad.Extensibility.DataContext.IConnectionInfo cxInfo, bool isNewConnection, bool isClonedConnection = false, bool isUntestedConnection = false)
		{
			// Used only to let the driver normalise clipboard text in FishValuesFromClipboard.
			_driverProxy = new LINQPad.ExecutionModel.DriverProxy (LINQPad.Extensibility.DataContext.DCDriverLoader.DefaultLoader.CachedDriver);

			_cxInfo = cxInfo;

			// Populate server dropdown before controls are created.
			var serverMRUNames = _cxInfo.DatabaseInfo.IsAzure ? MRU.AzureServerNames.GetNames () : MRU.ServerNames.GetNames ();

			// Populate with default selection if this is a new connection.
			if (isNewConnection)
			{
				// Marking the password as changed makes UpdateCxInfo save whatever the box holds,
				// even if no PasswordChanged event ever fires.
				_passwordChanged = true;
				// The default server is the first MRU name, or when the list is empty, a LocalDB
				// instance or "." from GetDefaultSQLString.
				if (serverMRUNames.Length == 0)
					_cxInfo.DatabaseInfo.Server = GetDefaultSQLString ();
				else
					_cxInfo.DatabaseInfo.Server = serverMRUNames [0];
				_cxInfo.Persist = true;
				// A new connection may use any database mode.
				_allowAllDbs = _allowSpecificDb = true;
				_cxInfo.DynamicSchemaOptions.AllowDateOnlyTimeOnly = true;

#pragma warning disable CS0618 // LINQ to SQL is being deprecated
				((LINQPad.Repository)_cxInfo).UseMicrosoftDataSqlClient = true;
#pragma warning restore CS0618
			}
			else
			{
				// For example, an existing connection with Database "" and no attach file allows
				// only "all databases", while one with Database "Sales" allows only the
				// specific-database and attach options.
				_allowAllDbs = (_cxInfo.DatabaseInfo.Database.Length == 0 && !_cxInfo.DatabaseInfo.AttachFile);
				_allowSpecificDb = !_allowAllDbs;
			}

			// Clones and untested connections get both modes, overriding the rule above.
			if (isClonedConnection || isUntestedConnection)
				_allowAllDbs = _allowSpecificDb = true;

			// Builds every control field; nothing before this line may touch a control.
			InitializeComponent();

			this.cboServer.ItemsSource = serverMRUNames;

			// Update control values
			EnableControls();

			// Runs after the window is laid out. Order matters: populate, apply encryption
			// defaults, allow text handlers, read the clipboard, then attach event handlers.
			Loaded += async (s, e) =>
			{
				// Runs before ConnectEvents, so setting control values here raises no change
				// handlers such as the password one.
				PopulateFromRepository ();

				if (isNewConnection)
				{
					// Precedence is (SqlServer && default) || no defaults recorded. With no saved
					// defaults both boxes end up checked; with saved defaults of SSL off, encrypt
					// is unchecked and skip-check follows it to unchecked.
					chkEncryptTraffic.IsChecked = rbSqlServer.CheckedTrue && UserOptionsLive.Instance.SqlUseSSLDefault || !UserOptionsLive.Instance.HasSqlSSLDefaults;
					chkSkipSslCheck.IsChecked = chkEncryptTraffic.CheckedTrue && UserOptionsLive.Instance.SqlSkipSSLCheckDefault || !UserOptionsLive.Instance.HasSqlSSLDefaults;
				}

				// Set before the clipboard step so that text changes it makes reach EnableControls
				// once handlers are attached.
				_initialized = true;

				// FishValuesFromClipboard is async void and updates controls after its await, so
				// those updates may land after ConnectEvents below.
				if (isNewConnection)
					FishValuesFromClipboard ();

				EnableControls ();
				ConnectEvents ();

				// The short delay lets layout measure the content so DesiredSize reflects the full
				// dialog.
				await Task.Delay(100);
				// The minimum height starts at the first measured content height and only grows
				// afterwards, because Math.Max keeps the larger value.
				MinHeight = DesiredSize.Height;

				if (!IsClosed)
					SizeChanged += (sender, args) => MinHeight = Math.Max(MinHeight, DesiredSize.Height);
			};
		}

		/// <summary>
		/// Pre-fills a new connection from a connection string on the clipboard. The driver may
		/// first rewrite the text; the result is then parsed with DbConnectionStringBuilder, and
		/// recognised keys are mapped onto the provider, database, authentication and option
		/// controls.
		/// </summary>
		async void FishValuesFromClipboard()
		{
			var clipText = System.Windows.Clipboard.GetText();

			// Empty text and anything longer than 2000 characters are ignored.
			if (string.IsNullOrEmpty(clipText) || clipText.Length > 2000)
				return;

			// Times the driver call so that a slow normalisation is dropped rather than applied
			// late.
			var sw = System.Diagnostics.Stopwatch.StartNew();

			// Give the driver a chance to normalise the string, but not too long
			
			var normalized = await LINQPad.Util.Try (() => _driverProxy.EvalAsync<string>(dc => dc.OnCustomEvent("NormalizeCxString", clipText) as string));

			// If the window has closed, or normalisation took over 500 ms, the clipboard is
			// ignored completely, so late results never overwrite what the user may already be
			// editing.
			if (IsClosed || sw.ElapsedMilliseconds > 500)
				return;

			if (!string.IsNullOrEmpty(normalized))
				clipText = normalized;

			// Text that is not in key=value form makes the builder throw; the Try yields null and
			// parsing stops here.
			var builder = UtilCore.Try (() => new DbConnectionStringBuilder {ConnectionString = clipText});
			if (builder == null) return;
			
			// Synonyms are tried in order, so "Server=a;Data Source=b" yields "b". Missing or
			// whitespace-only values come back as null.
			string dataSource                   = GetOptional ("Data Source") ?? GetOptional ("Server");
			string attachDB                     = GetOptional ("AttachDBFilename");
			string initialCatalog               = GetOptional ("Initial Catalog") ?? GetOptional ("Database");
			string userID                       = GetOptional ("User ID") ?? GetOptional ("uid");
			string password                     = GetOptional ("Password") ?? GetOptional ("pwd");
			string failoverPartner              = GetOptional ("Failover Partner");
			
			bool   encrypt                      = GetBoolean ("Encrypt");
			bool   trustServerCerticiate        = GetBoolean ("TrustServerCertificate");
			bool   userInstance                 = GetBoolean ("User Instance");
			bool   mars                         = GetBoolean ("MultipleActiveResultSets");
	
			// Records whether any of the four main values came from the clipboard.
			_clipboardPopulation = dataSource != null || initialCatalog != null || userID != null || password != null;
			
			if (dataSource != null)
			{
				cboServer.Text = dataSource;
				// A server name ending in ".windows.net" (any case) switches the provider to
				// Azure.
				if (cboServer.Text.EndsWith (".windows.net", StringComparison.OrdinalIgnoreCase))
					rbAzure.IsChecked = true;
			}
				
			// An attach file takes priority over a catalog name; only one database mode is
			// selected.
			if (!string.IsNullOrEmpty (attachDB))
			{
				rbAttach.IsChecked = true;
				txtDbFile.Text     = attachDB;
			}
			else if (initialCatalog != null)
			{
				rbSpecifyDb.IsChecked = true;
				cboDatabase.Text      = initialCatalog;
			}

			// A user ID implies SQL authentication; a missing password becomes an empty string
			// rather than null.
			if (userID != null)
			{
				rbSqlAuth.IsChecked    = true;
				txtUserName.Text       = userID;
				txtPassword.Password   = password ?? "";
			}
			
			// Flags can only turn these boxes on; a false or missing key leaves the current
			// defaults unchanged.
			if (encrypt)               chkEncryptTraffic.IsChecked = true;
			if (userInstance)          chkUserInstance.IsChecked   = true;
			if (trustServerCerticiate) chkSkipSslCheck.IsChecked   = true;
			
			// MARS and failover partner have no dedicated controls, so they are appended to the
			// extra connection-string text, e.g. "Failover Partner=db2;".
			if (mars)                  txtCustomCxString.Text     += "MultipleActiveResultSets=True;";

			if (failoverPartner != null)
				txtCustomCxString.Text += "Failover Partner=" + failoverPartner + ";";

			EnableControls();

			// Treats missing keys, non-string values and whitespace as absent (null).
			string GetOptional (string key) =>
				builder.TryGetValue (key, out object value) && value is string text && !string.IsNullOrWhiteSpace (text) ? text : null;

			// Accepts a real bool or text that bool.TryParse understands after trimming: " True "
			// gives true, while "yes" or "1" give false.
			bool GetBoolean (string key) =>
				builder.TryGetValue (key, out object value) && (value is bool flag ? flag : value is string text && bool.TryParse (text.Trim (), out bool parsed) && parsed);
		}
		
		/// <summary>
		/// Picks the default server for a new connection. On Windows it probes for LocalDB
		/// installation directories and returns the matching LocalDB instance name. Any IO error is
		/// swallowed and the local default instance "." is returned.
		/// </summary>
		string GetDefaultSQLString ()
		{
			if (!LINQPad.GlobalConstants.IsUnix) // LocalDB is only available on Windows
			{
				// Check if LocalDB is installed. LocalDB doesn't write a registry key, so have to look for the installation directories instead. 
				// https://learn.microsoft.com/en-us/sql/database-engine/configure-windows/sql-server-express-localdb tells us what these version numbers mean.
				try
				{
					// SQL 2014 to 2019
					if (     (Directory.Exists (Path.Combine (ProgramFiles, "Microsoft SQL Server\\120\\LocalDB\\Binn")) ||
					          Directory.Exists (Path.Combine (ProgramFiles, "Microsoft SQL Server\\130\\LocalDB\\Binn")) ||
					          Directory.Exists (Path.Combine (ProgramFiles, "Microsoft SQL Server\\140\\LocalDB\\Binn"))) ||
					         Directory.Exists (Path.Combine (ProgramFiles, "Microsoft SQL Server\\150\\LocalDB\\Binn")))
						return @"(localdb)\MSSQLLocalDB";

					// SQL 2012
					if (Directory.Exists (Path.Combine (ProgramFiles, "Microsoft SQL Server\\110\\LocalDB\\Binn")))
						return @"(localdb)\v11.0";
				}
				catch
				{
				}
			}

			// Also the result on Unix, where no probing happens.
			return ".";
		}

		protected override void OnActivated (EventArgs e)
		{
			base.OnActivated (e);

			// Set on the first activation and never cleared; click handlers check it.
			if (!_activated)
				_activated = true;
		}

		#region Event Handlers

		public override void Accept ()
		{
			// Invalid input leaves the dialog open.
			if (!IsDataValid()) return;

			// Only here do control values reach the real connection; every other caller works on a
			// copy.
			UpdateCxInfo (_cxInfo);

			// The server goes into the MRU list for its provider, matching the list the
			// constructor and provider handlers load into cboServer.
			if (rbAzure.CheckedTrue)
				MRU.AzureServerNames.RegisterUse (_cxInfo.DatabaseInfo.Server);
			else
				MRU.ServerNames.RegisterUse (_cxInfo.DatabaseInfo.Server);

			base.Accept();
		}

		/// <summary>
		/// Populate controls from repository
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
		void PopulateFromRepository ()
		{
			// Wraps the connection's driver-specific settings (certificate check, XML mapping,
			// extra options, linked databases).
			var props = new LINQPad.Internal.SqlServerProps (_cxInfo);

			// Provider
			if (LINQPad.Data.ProviderNames.IsSqlCE40(_cxInfo.DatabaseInfo.Provider))
				rbSqlCE40.IsChecked = true;
			else
			if (_cxInfo.DatabaseInfo.IsSqlCE)
			{
				// The CE 3.5 radio is hidden by the designer and shown only for an existing CE 3.5
				// connection.
				rbSqlCE.IsChecked = true;
				rbSqlCE.SetVisible(true);
			}
			else
			if (_cxInfo.DatabaseInfo.IsAzure)
				rbAzure.IsChecked = true;
			else
				rbSqlServer.IsChecked = true;

			// Server
			cboServer.Text = _cxInfo.DatabaseInfo.Server;

			// Database Size
			txtMaxDbSize.Text = _cxInfo.DatabaseInfo.MaxDatabaseSize > 0 ? _cxInfo.DatabaseInfo.MaxDatabaseSize.ToString() : "";

			// Authentication
			rbWindowsAuth.IsChecked = true;
			// Windows is checked first as the fallback; a later true value replaces it within its
			// group, while false values leave it checked.
			rbSqlAuth.IsChecked = _cxInfo.DatabaseInfo.SqlSecurity;
			rbUniversalAuth.IsChecked = _cxInfo.DatabaseInfo.UniversalAuthentication;
			txtUserName.Text = _cxInfo.DatabaseInfo.UserName;
			txtPassword.Password = _cxInfo.DatabaseInfo.Password;

			// A stored tenant wins; otherwise it is derived from the login's domain.
			if (!string.IsNullOrWhiteSpace(_cxInfo.DatabaseInfo.TenantID))
				txtTenantID.Text = _cxInfo.DatabaseInfo.TenantID;
			else
				AutoPopulateTenantID();

			chkAD.IsChecked = _cxInfo.DatabaseInfo.ActiveDirectoryAuthentication;
			chkExternalBrowser.IsChecked = _cxInfo.DatabaseInfo.AuthenticateWithExternalBrowser;

			// Attach options
			rbAllDbs.IsChecked = true;
			// Same fallback pattern: "all databases", then specific database, then attach, so an
			// attach file wins over a database name.
			rbSpecifyDb.IsChecked = _cxInfo.DatabaseInfo.Database.Length > 0;
			rbAttach.IsChecked = _cxInfo.DatabaseInfo.AttachFile;
			chkPopulateDatabasesOnStartup.IsChecked = _cxInfo.PopulateChildrenOnStartup;
			chkUserInstance.IsChecked = _cxInfo.DatabaseInfo.UserInstance;
			txtDbFile.Text = _cxInfo.DatabaseInfo.AttachFileName;
			cboDatabase.Text = _cxInfo.DatabaseInfo.Database;
			// Azure always shows encryption as on, whatever was stored.
			chkEncryptTraffic.IsChecked = rbAzure.CheckedTrue || _cxInfo.DatabaseInfo.EncryptTraffic;

			// Options
			chkPluralize.IsChecked = !_cxInfo.DynamicSchemaOptions.NoPluralization;
			chkCapitalize.IsChecked = !_cxInfo.DynamicSchemaOptions.NoCapitalization;
			chkAlwaysPrefixWithSchemaName.IsChecked = _cxInfo.DynamicSchemaOptions.AlwaysPrefixWithSchemaName;
			chkSPFunctions.IsChecked = !_cxInfo.DynamicSchemaOptions.ExcludeRoutines;
			chkSystemObjects.IsChecked = _cxInfo.DynamicSchemaOptions.IncludeSystemObjects;
			chkAlphabetizeColumns.IsChecked = _cxInfo.DynamicSchemaOptions.AlphabetizeColumns;
			// Version 0 or 1 maps to the LINQPad 5 box and 2 to the LINQPad 8 box; any other value
			// leaves both unchecked. UpdateCxInfo writes back 0, 2 or 3.
			chkLegacy5NamingService.IsChecked = _cxInfo.DynamicSchemaOptions.NamingServiceVersion < 2;
			chkLegacy8NamingService.IsChecked = _cxInfo.DynamicSchemaOptions.NamingServiceVersion == 2;
			chkAllowDateOnlyTimeOnly.IsChecked = _cxInfo.DynamicSchemaOptions.AllowDateOnlyTimeOnly;
			chkSkipSslCheck.IsChecked = props.SkipCertificateCheck;
			chkMapXmlToString.IsChecked = props.MapXmlToString;
			// The checkbox is the inverse of the stored flag.
			chkSystemDataClient.IsChecked = !((LINQPad.Repository)_cxInfo).UseMicrosoftDataSqlClient;
			txtCustomCxString.Text = props.ExtraCxOptions;

			// Entries without a server belong to the same-server list; the others go to the
			// linked-server list.
			foreach (var ld in props.LinkedDatabases)
				if (string.IsNullOrEmpty(ld.Server))
					linkedDatabases.Rows.Add(linkedDatabases.CreateRow(new DatabaseRow { Database = ld.Database }));
				else
					linkedServers.Rows.Add(linkedServers.CreateRow(new ServerDatabaseRow { Server = ld.Server, Database = ld.Database }));

			// Filter text is shown exactly as stored.
			txtSchemasInclude.Text = _cxInfo.DynamicSchemaOptions.SchemasToInclude;
			txtSchemasExclude.Text = _cxInfo.DynamicSchemaOptions.SchemasToExclude;
			txtTablesInclude.Text = _cxInfo.DynamicSchemaOptions.ObjectsToInclude;
			txtTablesExclude.Text = _cxInfo.DynamicSchemaOptions.ObjectsToExclude;

			// Friendly name
			txtFriendlyName.Text = _cxInfo.DisplayName;

			// Options
			chkRemember.IsChecked = _cxInfo.Persist;
			chkProduction.IsChecked = _cxInfo.IsProduction;
		}

		/// <summary>
		/// Update connection info based on current control values
		/// </summary>
		void UpdateCxInfo (LINQPad.Extensibility.DataContext.IConnectionInfo cxInfo)
		{
			// Provider
			cxInfo.DatabaseInfo.Provider
				= rbSqlCE        .CheckedTrue ? "System.Data.SqlServerCe.3.5" :
				  rbSqlCE40      .CheckedTrue ? "System.Data.SqlServerCe.4.0" :
				  /* none of the above */       "System.Data.SqlClient";

			// Encrypt [Azure or SQL server]
			cxInfo.DatabaseInfo.EncryptTraffic = chkEncryptTraffic.CheckedTrue && rbSqlServer.CheckedTrue;

			// PopulateChildrenOnStartup
			cxInfo.PopulateChildrenOnStartup = chkPopulateDatabasesOnStartup.CheckedTrue && rbAllDbs.CheckedTrue;

			// AttachFile
			cxInfo.DatabaseInfo.AttachFile = !rbSqlCE        .CheckedTrue && 
			                                 !rbSqlCE40      .CheckedTrue && 
			                                 !rbAzure        .CheckedTrue && 
			                                 rbAttach        .CheckedTrue;

			// Only attach on SQL Server and both CE providers keep a file name. For example, Azure
			// with leftover file text saves "".
			cxInfo.DatabaseInfo.AttachFileName = (
			  rbAttach   .CheckedTrue && rbSqlServer.CheckedTrue || 
			  rbSqlCE    .CheckedTrue ||
			  rbSqlCE40  .CheckedTrue)
			  ? txtDbFile.Text : "";

			// CE connections never carry a database name; SQL Server and Azure keep it only in
			// specific-database mode.
			cxInfo.DatabaseInfo.Database
			   = rbSqlCE   .CheckedTrue ||
			     rbSqlCE40 .CheckedTrue
			   ? "" :
			     rbSpecifyDb.CheckedTrue
			   ? cboDatabase.Text : "";

			// User instance survives only for an attached file on SQL Server.
			cxInfo.DatabaseInfo.UserInstance
			   = rbAttach.CheckedTrue && rbSqlServer.CheckedTrue
			   ? chkUserInstance.CheckedTrue
			   : false;

			// SQL Azure also uses this flag when "Username and Password" is selected.
			cxInfo.DatabaseInfo.SqlSecurity             = !rbSqlCE                      .CheckedTrue &&
			                                              !rbSqlCE40                    .CheckedTrue &&
			                                               rbSqlAuth                    .CheckedTrue;
			// Universal and Active Directory authentication are saved only for Azure, even if the
			// boxes were ticked before a provider switch.
			cxInfo.DatabaseInfo.UniversalAuthentication = rbUniversalAuth               .CheckedTrue &&
			                                               rbAzure                      .CheckedTrue;
			cxInfo.DatabaseInfo.ActiveDirectoryAuthentication
			                                            = chkAD                         .CheckedTrue &&
			                                               rbAzure                      .CheckedTrue;
			cxInfo.DatabaseInfo.AuthenticateWithExternalBrowser
			                                            = chkExternalBrowser            .CheckedTrue;

			// The user name is cleared for Windows authentication and CE, so a stale name is not
			// saved.
			cxInfo.DatabaseInfo.UserName                = rbWindowsAuth                 .CheckedTrue ||
			                                              rbSqlCE                       .CheckedTrue ||
			                                              rbSqlCE40                     .CheckedTrue
			                                            ? "" : txtUserName.Text;

			// Azure and SQL Server share the SqlClient provider string; this marker is what tells
			// them apart.
			cxInfo.DatabaseInfo.DbVersion               = rbAzure                       .CheckedTrue
			                                            ? "Azure" : "";

			// CE is file-based, so no server is saved.
			cxInfo.DatabaseInfo.Server                  =
			  rbSqlCE.CheckedTrue || rbSqlCE40.CheckedTrue
			  ? "" : cboServer.Text;

			// Windows authentication on SQL Server or Azure always clears the password. Otherwise
			// the box overwrites the stored password only if it was edited or this is a new
			// connection.
			var examineAgain = rbWindowsAuth.CheckedTrue && (rbSqlServer.CheckedTrue || rbAzure.CheckedTrue);

			if (_passwordChanged || examineAgain) // We need to prevent unintentional overriding of password with blank.
				cxInfo.DatabaseInfo.Password = examineAgain ? "" : txtPassword.Password;

			// Options
			cxInfo.DynamicSchemaOptions.NoPluralization           = !chkPluralize.CheckedTrue;
			cxInfo.DynamicSchemaOptions.NoCapitalization          = !chkCapitalize.CheckedTrue;
			cxInfo.DynamicSchemaOptions.AlwaysPrefixWithSchemaName= chkAlwaysPrefixWithSchemaName.CheckedTrue;
			cxInfo.DynamicSchemaOptions.ExcludeRoutines           = !chkSPFunctions.CheckedTrue;
			cxInfo.DynamicSchemaOptions.IncludeSystemObjects      = !rbSqlCE.CheckedTrue &&
			                                                        !rbSqlCE40.CheckedTrue &&
			                                                        chkSystemObjects.CheckedTrue;
			cxInfo.DynamicSchemaOptions.AlphabetizeColumns        = chkAlphabetizeColumns.CheckedTrue;
			// The LINQPad 5 box wins if both are somehow set: 5 gives 0, 8 gives 2, and neither
			// gives 3.
			cxInfo.DynamicSchemaOptions.NamingServiceVersion      = chkLegacy5NamingService.CheckedTrue ? 0 : chkLegacy8NamingService.CheckedTrue ? 2 : 3;
			cxInfo.DynamicSchemaOptions.AllowDateOnlyTimeOnly     = chkAllowDateOnlyTimeOnly.CheckedTrue;

			// Built on the target copy, so the setters below write into that copy, not into
			// _cxInfo.
			var props = new LINQPad.Internal.SqlServerProps(cxInfo);

			// Rows with a blank database name are skipped and names are trimmed; linked-server
			// rows also need a server.
			var linkedDbs = from row in this.linkedDatabases.Rows where !string.IsNullOrWhiteSpace(row.Content.Database) select new LINQPad.Drivers.LinkedDatabase(row.Content.Database.Trim());
			var linkedServs = from row in this.linkedServers.Rows where !string.IsNullOrWhiteSpace(row.Content.Database) && !string.IsNullOrEmpty(row.Content.Server) select new LINQPad.Drivers.LinkedDatabase(row.Content.Server.Trim(), row.Content.Database.Trim());

			// The merged list is de-duplicated and sorted; CE connections store null instead.
			props.LinkedDatabases      		                  = rbSqlCE.CheckedTrue || rbSqlCE40.CheckedTrue ? null : linkedDbs.Concat(linkedServs).Distinct().OrderBy(d => d).ToArray();
			// Checked but disabled counts as false, which happens for CE providers and while
			// testing.
			props.SkipCertificateCheck                        = chkSkipSslCheck.IsEnabled && chkSkipSslCheck.CheckedTrue;
			props.MapXmlToString                              = chkMapXmlToString.CheckedTrue;
#pragma warning disable CS0618 // LINQ to SQL is being deprecated
			((LINQPad.Repository)cxInfo).UseMicrosoftDataSqlClient = !chkSystemDataClient.CheckedTrue;
#pragma warning restore CS0618

			cxInfo.Persist                               = chkRemember.CheckedTrue;
			cxInfo.IsProduction                          = chkProduction.CheckedTrue;
			// Reset first so non-CE providers always save 0.
			cxInfo.DatabaseInfo.MaxDatabaseSize          = 0;

			if ((rbSqlCE.CheckedTrue || rbSqlCE40.CheckedTrue) && txtMaxDbSize.Text.Trim().Length > 0)
			{
				// If parsing fails, mds is 0, so "abc" saves 0. "500" saves 500, and "2000000"
				// fails the limit below and leaves 0.
				uint.TryParse (txtMaxDbSize.Text, out uint mds);

				if (mds < 1000000)
					cxInfo.DatabaseInfo.MaxDatabaseSize = (int) mds;
			}

			// Whitespace-only extra options are stored as null.
			props.ExtraCxOptions = StringUtil.NullIfEmpty (txtCustomCxString.Text.Trim());

			var mfaDomain = GetMfaDomainName (txtUserName.Text);

			if (mfaDomain != txtTenantID.Text.Trim() && rbAzure.CheckedTrue && rbUniversalAuth.CheckedTrue)
				cxInfo.DatabaseInfo.TenantID = txtTenantID.Text.Trim();
			else
				cxInfo.DatabaseInfo.TenantID = "";

			cxInfo.DynamicSchemaOptions.SchemasToInclude     = txtSchemasInclude.Text;
			cxInfo.DynamicSchemaOptions.SchemasToExclude     = txtSchemasExclude.Text;
			cxInfo.DynamicSchemaOptions.ObjectsToInclude     = txtTablesInclude.Text;
			cxInfo.DynamicSchemaOptions.ObjectsToExclude     = txtTablesExclude.Text;

			// Regex filters are cleared on every save, so only the text filters above carry
			// filtering settings.
			cxInfo.DynamicSchemaOptions.SchemasToExcludeRegex = null;
			cxInfo.DynamicSchemaOptions.SchemasToIncludeRegex = null;
			cxInfo.DynamicSchemaOptions.TablesToExcludeRegex = null;
			cxInfo.DynamicSchemaOptions.TablesToIncludeRegex = null;

			// Friendly name
			cxInfo.DisplayName = LINQPad.StringUtil.NullIfEmpty (txtFriendlyName.Text.Trim());
		}

		/// <summary>
		/// For "event handler" convenience.
		/// </summary>
		private void EnableControls (object sender, EventArgs e)
		{
			EnableControls ();
		}

		/// <summary>
		/// Enable and disable controls as required
		/// </summary>
		void EnableControls ()
		{
			// Snapshot of _testing used for every enable decision below.
			var testing = _testing;

			// CE 4.0 is unavailable on macOS and Linux; it stays visible only if an existing
			// connection already uses it.
			if (!IsWindows)
            {
				// Disable things for macOS / Linux
				rbSqlCE40.IsEnabled     = false;

				if (!rbSqlCE40.CheckedTrue)
					rbSqlCE40.SetVisible (false);
			}

			#region Controls Enabled

			// The server panel applies only to SQL Server and Azure.
			panServer.SetVisible(rbSqlServer.CheckedTrue || rbAzure.CheckedTrue);

			rbSpecifyDb.Visibility = cboDatabase.Visibility = rbSqlAuth.Visibility =
			chkSPFunctions.Visibility = rbWindowsAuth.Visibility =
			WpfExtensions.VisibleOrCollapsed (rbSqlServer.CheckedTrue || rbAzure.CheckedTrue);

			rbAllDbs.SetVisible (rbSqlServer.CheckedTrue || rbAzure.CheckedTrue);

			lblServer.IsEnabled = cboServer.IsEnabled = rbSqlAuth.IsEnabled = !testing;

			rbWindowsAuth.IsEnabled = !testing;
			// The same radio means integrated Active Directory on Azure, Kerberos on Mac, and
			// Windows authentication otherwise.
			rbWindowsAuth.Content = rbAzure.CheckedTrue
				? "Active Directory - Integrated"
				: GlobalConstants.IsMac ? "Kerberos Authentication"
				: "Windows Authentication";
			rbSqlAuth.Content = rbAzure.CheckedTrue ? "Username and Password" : "SQL Authentication";

			rbUniversalAuth.SetVisible (rbAzure.CheckedTrue);
			lblUserName.Content = rbUniversalAuth.CheckedTrue ? "Login (user@domain)" : "User name";

			rbAllDbs       .IsEnabled = _allowAllDbs      && !testing;
			// Attach is allowed on SQL Server when specific databases are allowed, and is always
			// possible for CE, which needs a file.
			rbAttach       .IsEnabled = (_allowSpecificDb && rbSqlServer.CheckedTrue || rbSqlCE.CheckedTrue || rbSqlCE40.CheckedTrue) && !testing;

			rbSpecifyDb    .IsEnabled = _allowSpecificDb  && !testing;

			// User instance is offered only when attaching a file with Windows authentication on
			// SQL Server against a non-LocalDB server; hiding it also unchecks it.
			var showInstance = rbAttach.CheckedTrue && !rbAzure.CheckedTrue && rbWindowsAuth.CheckedTrue && rbSqlServer.CheckedTrue && !cboServer.Text.ToLowerInvariant ().Contains ("(localdb)");

			chkUserInstance.SetVisible (showInstance);
			if (!showInstance)
				chkUserInstance.IsChecked = false;

			chkPopulateDatabasesOnStartup.SetVisible (rbAllDbs.CheckedTrue && !rbSqlCE40.CheckedTrue && !rbSqlCE.CheckedTrue);

			// CE connections are always file-based, so attach mode is forced on.
			if ((rbSqlCE.CheckedTrue || rbSqlCE40.CheckedTrue) && !rbAttach.CheckedTrue)
				rbAttach.IsChecked = true;

			txtDbFile     .IsEnabled = llDbFile.IsEnabled = (rbAttach.CheckedTrue || rbSqlCE.CheckedTrue || rbSqlCE40.CheckedTrue) && !testing;

			cboDatabase      .IsEnabled = rbSpecifyDb.CheckedTrue && !testing;
			lblUserName      .Visibility = txtUserName.Visibility = WpfExtensions.VisibleOrCollapsed ((rbSqlAuth.CheckedTrue || rbUniversalAuth.CheckedTrue) && !rbSqlCE.CheckedTrue && !rbSqlCE40.CheckedTrue);

			// The password box is shown for SQL authentication and CE. Windows offers the
			// password-manager hint; other platforms show a fixed "handled by Password Manager"
			// label instead.
			var showPassword = rbSqlAuth.CheckedTrue || rbSqlCE.CheckedTrue || rbSqlCE40.CheckedTrue;
			var useManager = showPassword && IsWindows;
			var showOmit   = showPassword && !IsWindows;
			var omitForCe  = IsWindows && (rbSqlCE.CheckedTrue || rbSqlCE40.CheckedTrue);

			lblPassword     .Visibility = txtPassword.Visibility = WpfExtensions.VisibleOrCollapsed (showPassword);
			// The "omit" hint overlays the password box only while it is empty, on Windows, for
			// non-CE connections.
			lblOmitPassword .Visibility = WpfExtensions.VisibleOrCollapsed (useManager && txtPassword.Password.Length == 0 && !omitForCe);

			// Outside Windows the password box is never editable.
			txtPassword.IsEnabled = !testing && IsWindows;
			llClearStoredPassword.Visibility = showPassword && (!omitForCe && (showOmit || txtPassword.Password.Length == 0)) ?
				Visibility.Visible :
				Visibility.Collapsed;

			lblPasswordManager.Visibility = showOmit ? Visibility.Visible : Visibility.Collapsed;

			chkAD.SetVisible (rbAzure.CheckedTrue && rbSqlAuth.CheckedTrue);
			txtTenantID.Visibility = llTenantHelp.Visibility = chkExternalBrowser.Visibility = lblTenantID.Visibility = WpfExtensions.VisibleOrCollapsed (rbUniversalAuth.CheckedTrue && rbAzure.CheckedTrue);
			txtUserName.IsEnabled = txtTenantID.IsEnabled = !testing;

			// The credentials border shows for SQL Server with SQL auth, Azure with any
			// non-Windows auth, and both CE providers.
			panAuthenticationTextBoxes.SetVisible ((rbSqlServer.CheckedTrue && rbSqlAuth.CheckedTrue || rbAzure.CheckedTrue && !rbWindowsAuth.CheckedTrue || rbSqlCE.CheckedTrue) || rbSqlCE40.CheckedTrue);

			// Create database applies to SQL Server and CE. SQL Server needs an enabled, non-blank
			// database name; CE needs a file name.
			if (rbSqlServer.CheckedTrue || rbSqlCE.CheckedTrue || rbSqlCE40.CheckedTrue)
			{
				btnCreateDb.Visibility = lblCreateStatus.Visibility =
					WpfExtensions.VisibleOrCollapsed (rbSpecifyDb.CheckedTrue);

				rbSpecifyDb.Content = "Specify new or existing database";

				if (rbSqlServer.CheckedTrue)
					btnCreateDb.IsEnabled = cboDatabase.IsEnabled && cboDatabase.Text.Trim ().Length > 0 && !testing;
				else
					btnCreateDb.IsEnabled = txtDbFile.Text.Trim ().Length > 0 && !testing;
			}
			else
			{
				btnCreateDb.IsEnabled = false;
				btnCreateDb.Visibility = lblCreateStatus.Visibility =
					WpfExtensions.VisibleOrCollapsed (false);

				var msg = "Specify database";
				// Azure connections created in all-databases mode cannot switch to a specific
				// database, so the label says so.
				if (!_allowSpecificDb && rbAzure.CheckedTrue)
					msg += "  (recreate the connection to access this option)";
				rbSpecifyDb.Content = msg;
			}

			chkPluralize.IsEnabled = chkCapitalize.IsEnabled = chkSPFunctions.IsEnabled = chkAlphabetizeColumns.IsEnabled = chkAllowDateOnlyTimeOnly.IsEnabled = !testing;

			panSqlCEOptions.SetVisible (rbSqlCE.CheckedTrue || rbSqlCE40.CheckedTrue);
			rbSqlCE40.IsEnabled = rbSqlServer.IsEnabled = rbAzure.IsEnabled = rbUniversalAuth.IsEnabled = !testing;
			// The CE 3.5 radio can never be selected by the user.
			rbSqlCE.IsEnabled = false;

			// File attach is Windows-only and never applies to Azure.
			rbAttach.Visibility = llDbFile.Visibility = txtDbFile.Visibility = WpfExtensions.VisibleOrCollapsed (!rbAzure.CheckedTrue && IsWindows);
			if (!llDbFile.IsEnabled)
				llDbFile.SetVisible (false);

			llAdditionalDatabases.SetVisible (!rbSqlCE.CheckedTrue && !rbSqlCE40.CheckedTrue && !rbAzure.CheckedTrue);
			// Linked databases need SQL Server with a specific or attached database; the tab
			// visibility follows this.
			llAdditionalDatabases.IsEnabled = !rbSqlCE.CheckedTrue && !rbSqlCE40.CheckedTrue && !rbAzure.CheckedTrue && (rbSpecifyDb.CheckedTrue || rbAttach.CheckedTrue);

			pagLinkedDatabases.SetVisible (llAdditionalDatabases.IsEnabled);

			chkSystemObjects.SetVisible (!rbSqlCE.CheckedTrue && !rbSqlCE40.CheckedTrue);
			chkSystemObjects.IsEnabled = !testing;
			chkEncryptTraffic.IsEnabled = (rbSqlServer.CheckedTrue || rbAzure.CheckedTrue) && !testing;
			chkSkipSslCheck.IsEnabled = (rbSqlServer.CheckedTrue || rbAzure.CheckedTrue) && !testing;

			panXml.SetVisible ((rbSqlServer.CheckedTrue || rbSqlCE.CheckedTrue || rbAzure.CheckedTrue) && !testing);
			llRememberEncryption.SetVisible (rbSqlServer.CheckedTrue);

			txtCustomCxString.IsEnabled = !testing;
			chkLegacy5NamingService.IsEnabled = chkLegacy8NamingService.IsEnabled = chkSystemDataClient.IsEnabled = !testing;
			chkSystemDataClient.SetVisible (rbSqlServer.CheckedTrue || rbAzure.CheckedTrue);

			// Linked-database editing requires the Premium edition and is disabled while testing.
			panLinkedDatabases.IsEnabled = MainForm.Instance?.Edition >= MainForm.EditionLevel.Premium && !_testing;

			// The Include section shows only when both of its checkboxes are visible, i.e. for
			// non-CE providers.
			panInclude.SetVisible (chkSystemObjects.Visibility == Visibility.Visible && chkSPFunctions.Visibility == Visibility.Visible);

			btnTest.Content = testing ? "Stop" : "Test";
			// OK and Test are enabled only while IsDataValid passes.
			btnOK.IsEnabled = btnTest.IsEnabled = IsDataValid();
			btnTest.Content = "Test";

			#endregion
		}

		/// <summary>
		/// Returns whether the current controls describe a usable connection. For example, SQL
		/// Server in specific-database mode with database "  " fails, and Azure universal auth
		/// fails only when both login and tenant are blank.
		/// </summary>
		bool IsDataValid ()
		{
			// CE needs just a file name; server and authentication are irrelevant.
			if (rbSqlCE.CheckedTrue || rbSqlCE40.CheckedTrue)
				return txtDbFile.Text.Trim().Length > 0;

			if (cboServer.Text.Trim().Length == 0)
				return false;
	
			if (rbAttach.CheckedTrue && txtDbFile.Text.Trim().Length == 0)
				return false;
	
			if (rbSpecifyDb.CheckedTrue && cboDatabase.Text.Trim ().Length == 0)
				return false;

			if (rbAzure.CheckedTrue && rbUniversalAuth.CheckedTrue && txtUserName.Text.Trim().Length == 0 && txtTenantID.Text.Trim().Length == 0)
				return false;

			if (rbAzure.CheckedTrue && rbSqlAuth.CheckedTrue && txtUserName.Text.Trim().Length == 0)
				return false;

			return true;
		}

		/// <summary>
		/// Runs the named driver method in a separate process against a copy of the connection
		/// built from the current controls. cxInfoAction can adjust the copy first. The proxy is
		/// disposed afterwards and the call is bounded by a 5000 ms timeout.
		/// </summary>
		async Task<TResult> CallSqlDriverBSync<TResult> (string methodName, Action<LINQPad.Extensibility.DataContext.IConnectionInfo> cxInfoAction = null)
		{
			// A copy keeps unsaved edits out of _cxInfo.
			var copy = _cxInfo.CreateCopy();
			UpdateCxInfo (copy);
            cxInfoAction?.Invoke(copy);

            object[] methodArgs = new object[] { copy };

			using (var proxy = LINQPad.Extensibility.DataContext.DCDriverLoader.LinqToSqlDriverLoader.CreateDriverProxy("DataContext Process Isolator", (LINQPad.Repository)copy))
			{
				// The driver's result is cast directly to TResult, so the method's return type
				// must match the type the caller asks for.
				return (TResult) await proxy.EvalAsync(p => p.RunInNewProcessCore(methodName, methodArgs)).WithTimeout(5000, false);
			}
		}
		#endregion

		#region Event Handlers

		/// <summary>
		/// Attaching may enable user instance, and focus moves to the file box so the path can be
		/// typed.
		/// </summary>
		void rbAttach_Click (object sender, EventArgs e)
		{
			if (!_activated)
				return;

			EnableControls ();
			CheckUserInstanceIfApplicable ();

			if (rbAttach.CheckedTrue) txtDbFile.Focus ();
		}

		void CheckUserInstanceIfApplicable ()
		{
			// Only ever ticks the box; it never clears it.
			if (rbAttach.CheckedTrue && rbWindowsAuth.CheckedTrue && cboServer.Text.ToUpperInvariant().Contains("SQLEXPRESS"))
				chkUserInstance.IsChecked = true;
		}

		void rbSqlAuth_Click (object sender, EventArgs e)
		{
			if (!_activated)
				return;

			EnableControls ();
			txtUserName.Focus ();
		}

		/// <summary>
		/// Tests the connection described by the controls. A click while a test is running cancels
		/// it. Success shows a tick and disables Test; failure shows the error.
		/// </summary>
		async void btnTest_Click (object sender, EventArgs e)
		{
			// CE tests fail fast on a missing file without starting the driver.
			if ((rbSqlCE.CheckedTrue || rbSqlCE40.CheckedTrue) && !File.Exists(txtDbFile.Text.Trim()))
			{
				MBox.ShowError("File: " + txtDbFile.Text.Trim() + " does not exist.");
				return;
			}

			if (_testing)
			{
				// Cancelling ends the awaiting TestCxBSync with OperationCanceledException; a new
				// source is created for the next test.
				_testCancelSource.Cancel ();
				_testCancelSource = new System.Threading.CancellationTokenSource ();
				return;
			}

			// Tests a copy so that unsaved control values are never written to _cxInfo.
			var cxInfo = _cxInfo.CreateCopy ();
			UpdateCxInfo (cxInfo);

			_testing = true;
			EnableControls ();
			btnTest.Content = "Stop";

			// Yields briefly so the disabled controls and the "Stop" label repaint before the test
			// starts.
			await Task.Delay(10);

			string result;
			try
			{
				result = await TestCxBSync (cxInfo);
			}
			catch (OperationCanceledException)
			{
				// A cancelled test shows no message; the finally block still re-enables the
				// controls.
				return;
			}
			catch (Exception ex)
			{
				LINQPad.Log.Write (ex, "Test connection");
				// The innermost exception message is shown as the test failure.
				result = ex.GetBaseException().Message;
			}
			finally
			{
				_testing = false;

				if (!IsClosed)
					EnableControls ();
			}

			if (IsClosed) return;

			// A null result means success.
			if (result == null)
			{
				btnTest.Content = new StackPanel { Orientation = Orientation.Horizontal }.AddChildren(WpfImages.Tick.ToImage(14), " Successful".ToTextBlock());
				// Test stays disabled until the next EnableControls call, for example when OK
				// loses focus.
				btnTest.IsEnabled = false;
				btnOK.Focus ();
			}
			else
			{
				btnTest.Content = "Test";
				MBox.ShowError (result);
			}
		}

		/// <summary>
		/// Runs the driver's connection test on a thread-pool thread and returns null on success or
		/// an error message. A password changed during the test, as returned by LastPasswordChange,
		/// is copied back into the password box and marked for saving.
		/// </summary>
		async Task<string> TestCxBSync (LINQPad.Extensibility.DataContext.IConnectionInfo cxInfo)
		{
			var token = _testCancelSource.Token;

			var sw = System.Diagnostics.Stopwatch.StartNew ();

			// WithCancellation lets a Stop click end the await without waiting for TestConnection
			// to return.
			var error = await Task.Run (() => LINQPad.Extensibility.DataContext.DataContextDriver.TestConnection (cxInfo)).WithCancellation (token);

			// Authentication-cancel messages are trimmed to a fixed text, dropping anything after
			// the prefix.
			if (error?.StartsWith ("Exception - User cancelled authentication.") ?? false)
				error = "Exception - User cancelled authentication.";
			
			// After the window closes, null is returned and no error is shown.
			if (IsClosed)
				return null;

			var newPassword = LINQPad.Extensibility.DataContext.DataContextDriver.LastPasswordChange ((LINQPad.Repository)cxInfo);
			
			// A Stop click that arrives after the test finished still discards the result here.
			token.ThrowIfCancellationRequested();

			if (newPassword != null)
			{
				txtPassword.Password = newPassword;
				_passwordChanged = true;
			}

			return error;
		}

		/// <summary>
		/// Fills the database dropdown on first open, using the driver's database list for the
		/// current server. It does nothing if the list is already filled or the server is blank.
		/// The request is cancelled when the server text changes.
		/// </summary>
		async void FetchDatabases ()
		{
			if (cboDatabase.Items.Count > 0) return;
			if (cboServer.Text.Trim().Length == 0) return;

			lblFetchingDbs.SetVisible (true);

			// The token is captured now, so a server change during the await cancels this request,
			// not a later one.
			var token = _fetchDbCancelSource.Token;

			try
			{
				// Get database list from the driver 
				var dbs = await CallSqlDriverBSync<List<string>> (nameof(LINQPad.Drivers.SqlServer.StaticDriver.GetDatabaseList), cx => cx.DatabaseInfo.Database = "").WithCancellation (token);

				// An empty or null list leaves the dropdown unchanged, so the next open tries
				// again.
				if (!IsClosed && dbs != null && dbs.Count > 0)
					cboDatabase.ItemsSource = dbs;
			}
			catch (Exception ex)
			{
				if (!IsClosed && !token.IsCancellationRequested)
				{
					var errMessage = ex.GetBaseException().Message;

					// Errors are shown only while the user is focused on the database box, not
					// when it has moved elsewhere.
					if (cboDatabase.IsKeyboardFocusWithin)
					{
						MBox.ShowError (errMessage);
					}
				}
			}
			finally
			{
				if (!token.IsCancellationRequested)
					lblFetchingDbs.SetVisible (false);
			}
		}

		/// <summary>
		/// Changing the server cancels any pending database fetch and clears the list, so the next
		/// dropdown open lists databases from the new server.
		/// </summary>
		void cboServer_TextChanged (object sender, EventArgs e)
		{
			if (!_initialized)
				return;

			EnableControls ();

			_fetchDbCancelSource.Cancel ();
			_fetchDbCancelSource = new System.Threading.CancellationTokenSource ();

			cboDatabase.ItemsSource = null;
		}

		/// <summary>
		/// Creates the database or CE file described by the controls through the driver, reporting
		/// the result beside the button. The button is re-enabled in every case.
		/// </summary>
		async void btnCreateDb_Click (object sender, EventArgs e)
		{
			// A CE file name without an extension gets ".sdf", so "C:\data\test" becomes
			// "C:\data\test.sdf".
			if ((rbSqlCE.CheckedTrue || rbSqlCE40.CheckedTrue) && Path.GetExtension(txtDbFile.Text.Trim()).Length == 0)
				txtDbFile.Text += ".sdf";

			lblCreateStatus.Content = "Working...";
			lblCreateStatus.SetVisible (true);
			btnCreateDb.IsEnabled = false;

			var token = _createDbCancelSource.Token;

			try
			{
				// The driver returns null on success or an error string.
				var error = await CallSqlDriverBSync<string> (nameof (LINQPad.Drivers.SqlServer.StaticDriver.CreateDatabase)).WithCancellation (token);
				
				lblCreateStatus.Content = error == null ? "Succesfully created" : "Error creating database";
				
				if (error != null)
					MBox.ShowError (error);
				// Clearing the list makes the next dropdown open fetch it again, including the new
				// database.
				cboDatabase.ItemsSource = null;
			}
			catch (Exception ex)
			{
				if (!IsClosed && !token.IsCancellationRequested)
				{
					var error = ex.GetBaseException().Message;

					lblCreateStatus.Content = "Error creating database";
					MBox.ShowError (error);
				}
			}
			finally
			{
				btnCreateDb.IsEnabled = true;
			}
		}

		void rbWindowsAuth_Click (object sender, EventArgs e)
		{
			if (!_activated)
				return;

			EnableControls ();
		}

		void txtDbFile_TextChanged (object sender, EventArgs e)
		{
			if (!_initialized)
				return;

			EnableControls ();
		}

		/// <summary>
		/// Switches to SQL Server, repairing any settings only Azure allows. Universal
		/// authentication falls back to Windows or SQL auth depending on whether a user name
		/// exists. The database mode follows the allowed modes, and encryption values saved on
		/// switching to Azure are restored.
		/// </summary>
		void rbSqlServer_Click (object sender, EventArgs e)
		{
			if (!_activated)
				return;

			_hadUniversalChecked = rbUniversalAuth.CheckedTrue;

			if (!rbWindowsAuth.CheckedTrue && !rbSqlAuth.CheckedTrue)
			{
				if (txtUserName.Text.Trim().Length == 0)
					rbWindowsAuth.IsChecked = true;
				else
					rbSqlAuth.IsChecked = true;
			}
			
			// With no attach file, the database mode falls back to whichever mode this connection
			// allows.
			if (txtDbFile.Text.Trim().Length == 0)
			{
				if (_allowAllDbs)
					rbAllDbs.IsChecked = true;
				else
					rbSpecifyDb.IsChecked = true;
			}

			cboServer.ItemsSource = MRU.ServerNames.GetNames ();

			if (_oldEncryptTraffic.HasValue)
			{
				chkEncryptTraffic.IsChecked = _oldEncryptTraffic.Value;
				_oldEncryptTraffic = null;
			}

			if (_oldTrustCertificate.HasValue)
			{
				chkSkipSslCheck.IsChecked = _oldTrustCertificate.Value;
				_oldTrustCertificate = null;
			}

			// An empty SQL login on Windows switches to Windows authentication.
			if (rbSqlAuth.CheckedTrue && txtUserName.Text.Length == 0 && txtPassword.Password.Length == 0 && IsWindows)
				rbWindowsAuth.IsChecked = true;

			EnableControls ();
		}

		/// <summary>
		/// Switches to Azure: restores universal auth if it was used before and loads the Azure MRU
		/// list. It saves the current encryption settings, then forces encryption on and
		/// certificate trust off.
		/// </summary>
		void rbAzure_Click (object sender, EventArgs e)
		{
			if (!_activated)
				return;

			if (_hadUniversalChecked)
				rbUniversalAuth.IsChecked = true;

			cboServer.ItemsSource = MRU.AzureServerNames.GetNames ();

			// The database mode follows whether a database name is already typed.
			if (cboDatabase.Text.Trim ().Length == 0)
				rbAllDbs.IsChecked = true;
			else
				rbSpecifyDb.IsChecked = true;

			_oldEncryptTraffic = chkEncryptTraffic.CheckedTrue;
			_oldTrustCertificate = chkSkipSslCheck.CheckedTrue;
			chkEncryptTraffic.IsChecked = true;
			chkSkipSslCheck.IsChecked = false;


			EnableControls ();
		}

		void rbSqlCE_Click (object sender, EventArgs e)
		{
			if (!_activated)
				return;

			EnableControls ();
			// CE has no server, so the server suggestions are cleared.
			cboServer.ItemsSource = null;
		}

		void llDbFile_LinkClicked (object sender, EventArgs e)
		{
			var dlg = new Microsoft.Win32.OpenFileDialog ();

			dlg.ValidateNames = false;

			// The file filter follows the provider: .sdf for CE, otherwise .mdf.
			if (rbSqlCE.CheckedTrue || rbSqlCE40.CheckedTrue)
			{
				dlg.DefaultExt = "sdf";
				dlg.Filter = "SQL CE database files (*.sdf)|*.sdf|" +
							 "All files (*.*)|*.*";
			}
			else
			{
				dlg.DefaultExt = "mdf";
				dlg.Filter = "SQL database files (*.mdf)|*.mdf|" +
							 "All files (*.*)|*.*";
			}

			if (dlg.ShowDialog(true).GetValueOrDefault())
			{
				txtDbFile.Text = dlg.FileName;
			}
		}

		void rbUniversalAuth_Click(object sender, EventArgs e)
		{
			if (!_activated)
				return;

			EnableControls();
		}

		void txtUserName_TextChanged(object sender, EventArgs e)
		{
			// Runs before the _initialized check so the tenant follows the login even during
			// population.
			AutoPopulateTenantID();

			if (_initialized)
				EnableControls();
		}

		void AutoPopulateTenantID ()
		{
			if (txtTenantID.Text.Trim() == "" || txtTenantID.Text.Trim() == GetMfaDomainName (_lastUserName))
				txtTenantID.Text = GetMfaDomainName (txtUserName.Text);

			_lastUserName = txtUserName.Text;
		}

		void llTenantHelp_Click (object sender, EventArgs e)
		{
			MBox.ShowInfo ("This usually matches the domain specified in the login -- unless the login is a guest user imported from another Active Directory.\r\n\r\nLogins @outlook.com, @hotmail.com and @gmail.com are guest users.");
		}

		string GetMfaDomainName (string user) => user.Contains ('@') ? user.Substring (user.IndexOf ('@') + 1).Trim () : "";

		/// <summary>
		/// The login seen on the previous AutoPopulateTenantID call; it starts empty, whose derived
		/// domain is "".
		/// </summary>
		string _lastUserName = "";

		/// <summary>
		/// Clears the password stored under the service ID derived from the current control values,
		/// then briefly shows "Done". A null ID means the details are too incomplete to identify
		/// the stored entry.
		/// </summary>
		async void llClearStoredPassword_Click(object sender, RoutedEventArgs e)
		{
			var cxInfo = _cxInfo.CreateCopy();
			UpdateCxInfo(cxInfo);

			var id = ((LINQPad.Repository)cxInfo).GetServiceIDForPassword();

			if (id == null)
			{
				MBox.ShowError("Cannot reset stored password - connection details incomplete.");
				return;
			}

			LINQPad.Util.SetPassword(id, null);
			lblClearStoredPasswordComplete.SetVisible(true);
			await Task.Delay(500);
			lblClearStoredPasswordComplete.SetVisible(false);
		}

		#endregion
	}
}
