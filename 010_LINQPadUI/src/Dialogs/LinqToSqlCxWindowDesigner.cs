/*
 * Builds the dialog's control tree in code and wires its events for LinqToSqlCxWindow.
 * InitializeComponent, called from the constructor, creates a tabbed layout whose panels assign
 * every control field, so the other half of the class can read them afterwards. ConnectEvents runs
 * later from the Loaded handler and attaches handlers to those fields, including small rules such
 * as mutually exclusive naming checkboxes. The linked-database pickers share one busy flag and ask
 * the driver for lists through CallSqlDriverBSync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Markup;
using QuaneniaSoftware.Windows.Themes;
using QuaneniaSoftware.Windows.Extensions;

using Hyperlinq;

namespace LINQPad.UI.Dialogs
{
	internal partial class LinqToSqlCxWindow : DialogWindow
	{
		/// <summary>
		/// Control fields assigned inside the panel builders below; they are null until
		/// InitializeComponent has run.
		/// </summary>
		RadioButtonEx rbAllDbs;
		RadioButtonEx rbSqlServer;
		RadioButtonEx rbAzure;
		RadioButtonEx rbSpecifyDb;
		RadioButtonEx rbAttach;
		RadioButtonEx rbSqlAuth;
		RadioButtonEx rbSqlCE;
		RadioButtonEx rbSqlCE40;
		RadioButtonEx rbWindowsAuth;
		RadioButtonEx rbUniversalAuth;
		CheckBoxEx chkUserInstance;
		CheckBoxEx chkAD;
		CheckBoxEx chkPopulateDatabasesOnStartup;
		CheckBoxEx chkRemember;
		CheckBoxEx chkProduction;
		CheckBoxEx chkSkipSslCheck;
		CheckBoxEx chkEncryptTraffic;
		CheckBoxEx chkMapXmlToString;
		CheckBoxEx chkSystemObjects;
		CheckBoxEx chkLegacy5NamingService;
		CheckBoxEx chkLegacy8NamingService;
		CheckBoxEx chkSystemDataClient;
		CheckBoxEx chkExternalBrowser;
		CheckBoxEx chkPluralize;
		CheckBoxEx chkCapitalize;
		CheckBoxEx chkSPFunctions;
		CheckBoxEx chkAlphabetizeColumns;
		CheckBoxEx chkAllowDateOnlyTimeOnly;
		CheckBoxEx chkAlwaysPrefixWithSchemaName;
		CheckBoxEx chkFlattenSchemas;
		ComboBox cboServer;
		ComboBox cboDatabase;
		TextBox txtUserName;
		TextBox txtDbFile;
		TextBox txtCustomCxString;
		TextBox txtTenantID;
		TextBox txtMaxDbSize;
		TextBox txtFriendlyName;
		PasswordBox txtPassword;
		Label lblServer;
		Label lblUserName;
		Label lblPassword;
		Label lblOmitPassword;
		Label lblPasswordManager;
		Label lblClearStoredPasswordComplete;
		Label lblTenantID;
		Label lblCreateStatus;
		Label lblFetchingDbs;
		WpfLinkLabel llTenantHelp;
		WpfLinkLabel llCopyCxString;
		WpfLinkLabel llDbFile;
		WpfLinkLabel llAdditionalDatabases;
		WpfLinkLabel llClearStoredPassword;
		Button btnOK;
		Button btnCreateDb;
		Button btnTest;
		Button btnPickDatabase;
		Button btnPickLinkedServer;
		ContainerStack panServer;
		ContainerStack panSqlCEOptions;
		ContainerStack panXml;
		ContainerStack panInclude;
		StackPanel panLinkedDatabases;
		Border panAuthenticationTextBoxes;
		TabItem pagLinkedDatabases;
		WpfLinkLabel llRememberEncryption;
		TextBox txtSchemasInclude;
		TextBox txtSchemasExclude;
		TextBox txtTablesInclude;
		TextBox txtTablesExclude;
		TextBox txtRoutinesInclude;
		TextBox txtRoutinesExclude;
		/// <summary>
		/// Editable rows for linked databases; PopulateFromRepository fills them and UpdateCxInfo
		/// reads their Content back.
		/// </summary>
		ControlRowList<DatabaseRow> linkedDatabases;
		ControlRowList<ServerDatabaseRow> linkedServers;

		/// <summary>
		/// Shared inner margin for every tab page.
		/// </summary>
		Thickness tabMargin = new Thickness(5);

		/// <summary>
		/// Width scales with the theme zoom and height sizes to content; the Loaded handler later
		/// fixes MinHeight. OK, Test and the copy link dock at the bottom below the five tabs, and
		/// pagLinkedDatabases is kept so EnableControls can show or hide that tab.
		/// </summary>
		void InitializeComponent()
		{
			Width = 540 * ThemerX.CombinedZoom;
			SizeToContent = SizeToContent.Height;
			ConstrainMaxSizeToScreen = true;

			this.BindToTheme(Control.BackgroundProperty, "DialogWithTabControlBrush");
			Title = "LINQ-to-SQL Connection";
			Resources[AssetResourceKeys.ScrollBarVerticalBackgroundDisabledBrushKey] = Brushes.Transparent;
			Resources[AssetResourceKeys.ScrollBarVerticalBackgroundNormalBrushKey] = Brushes.Transparent;

			Content = new DockPanel().SetMargin(WindowEx.StandardWindowContentMargin)
			.AddChildren(

				ButtonPanel.OKCancel(out btnOK, true, "OK").SetDock(Dock.Bottom).InsertChildren(index: 0,
					btnTest = new Button { Content = "Test" },
					llCopyCxString = new WpfLinkLabel { Text = "Copy full connection string to clipboard" }.LeftAligned().VerticallyCentered()
				),

				new TabControl().AddChildren(

					new TabItem
					{
						Header = "Details",
						Content = new ScrollViewer { Content = GetDetailsPanel() }
					},

					new TabItem
					{
						Header = "Options",
						Content = new ScrollViewer { Content = GetOptionsPanel() }
					},

					pagLinkedDatabases = new TabItem
					{
						Header = "Linked Databases",
						Content = new ScrollViewer { Content = GetLinkedDatabasesPanel() }
					},

					new TabItem
					{
						Header = "Filter",
						Content = new ScrollViewer { Content = GetFilterPanel() }
					},

					new TabItem
					{
						Header = "Advanced",

						Content = new ScrollViewer { Content=
							new StackPanel { Margin = tabMargin }.AddChildren(
								ControlFactory.ContainerStack(
									ControlFactory.InternalHeading("Additional Connection String Parameters"),
									txtCustomCxString = new TextBox { MinHeight = 72, TextWrapping = TextWrapping.Wrap }.SetMargin(bottom: 1),
									ControlFactory.InternalNote("If you specify a password here, it will be stored unencrypted")
								)
							)
						},
					}
				)
			);
		}

		/// <summary>
		/// Called once from the Loaded handler after population, so initial values raise none of
		/// these handlers. Most handlers simply rerun EnableControls.
		/// </summary>
		void ConnectEvents()
		{
			rbAttach.Click += rbAttach_Click;
			rbSqlAuth.Click += rbSqlAuth_Click;
			rbWindowsAuth.Click += rbWindowsAuth_Click;
			rbSqlServer.Click += rbSqlServer_Click;
			rbAzure.Click += rbAzure_Click;
			rbSqlCE.Click += rbSqlCE_Click;
			// Both CE providers share one handler.
			rbSqlCE40.Click += rbSqlCE_Click;

			// The two legacy naming options exclude each other, matching the single
			// NamingServiceVersion they map to.
			chkLegacy5NamingService.Click += (s, e) =>
			{
				if (chkLegacy5NamingService.IsChecked.GetValueOrDefault())
					chkLegacy8NamingService.IsChecked = false;
			};
			chkLegacy8NamingService.Click += (s, e) =>
			{
				if (chkLegacy8NamingService.IsChecked.GetValueOrDefault())
					chkLegacy5NamingService.IsChecked = false;
			};
			// Prefixing with schema names turns both legacy naming options off.
			chkAlwaysPrefixWithSchemaName.Click += (s, e) =>
			{
				if (chkAlwaysPrefixWithSchemaName.IsChecked.GetValueOrDefault())
					chkLegacy5NamingService.IsChecked = chkLegacy8NamingService.IsChecked = false;
			};

			// An editable ComboBox has no TextChanged event of its own, so the routed event from
			// its inner text box is handled here.
			cboServer.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(cboServer_TextChanged));
			rbUniversalAuth.Click += rbUniversalAuth_Click;
			txtUserName.TextChanged += txtUserName_TextChanged;
			// Any password edit marks it for saving in UpdateCxInfo.
			txtPassword.PasswordChanged += (sender, args) =>
			{
				EnableControls();
				_passwordChanged = true;
			};
			txtTenantID.TextChanged += (sender, args) => EnableControls();
			llTenantHelp.Click += llTenantHelp_Click;
			llClearStoredPassword.Click += llClearStoredPassword_Click;
			rbAllDbs.Click += (sender, args) => EnableControls();
			rbSpecifyDb.Click += (sender, args) => EnableControls();
			cboDatabase.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((sender, args) => EnableControls()));
			// The database list is fetched lazily when the dropdown opens.
			cboDatabase.DropDownOpened += (sender, args) => FetchDatabases();
			llAdditionalDatabases.Click += (sender, args) => pagLinkedDatabases.IsSelected = true;
			txtDbFile.TextChanged += txtDbFile_TextChanged;
			llDbFile.Click += llDbFile_LinkClicked;
			btnCreateDb.Click += btnCreateDb_Click;
			chkRemember.Click += (sender, args) => EnableControls();
			btnTest.Click += btnTest_Click;

			// Copies the connection string built from a copy of the current values, then shows
			// "Copied" for 500 ms with the link disabled.
			llCopyCxString.Click += async (sender, args) =>
			{
				var cxInfo = _cxInfo.CreateCopy();
				UpdateCxInfo(cxInfo);
				var cxString = cxInfo.DatabaseInfo.GetCxString();
				if (cxString != null)
					UIProgram.SetClipboardText(cxString);

				var oldText = llCopyCxString.Text;
				llCopyCxString.Text = "Copied";
				llCopyCxString.IsEnabled = false;
				await Task.Delay(500);
				llCopyCxString.Text = oldText;
				llCopyCxString.IsEnabled = true;
			};

			// Changing either encryption option enables the link that saves them as defaults.
			chkSkipSslCheck.Click += (sender, args) => llRememberEncryption.IsEnabled = true;
			chkEncryptTraffic.Click += (sender, args) => llRememberEncryption.IsEnabled = true;
			// Saves the defaults the constructor reads for new connections, then disables the link
			// until the next change.
			llRememberEncryption.Click += (sender, args) =>
			{
				UserOptionsLive.Instance.SqlUseSSLDefault = chkEncryptTraffic.CheckedTrue;
				UserOptionsLive.Instance.SqlSkipSSLCheckDefault = chkSkipSslCheck.CheckedTrue;
				llRememberEncryption.IsEnabled = false;
			};
			// Reruns EnableControls when OK loses focus, which also restores the Test button after
			// a successful test.
			btnOK.LostFocus += (sender, args) => EnableControls();

			// Shared by both pick buttons, so only one driver query runs at a time.
			bool querying = false;

			// Adds each picked database as a same-server row; a null list means the query was
			// skipped or failed.
			btnPickDatabase.Click += async (sender, args) =>
			{
				var dbs = await QueryDriverList<string>(btnPickDatabase, "GetDatabaseList");
				if (dbs == null) return;

				var picker = new ListPicker<string>(dbs.ToArray(), "Pick database(s) to link", true);
				if (picker.ShowDialog(true).GetValueOrDefault())
					foreach (var item in picker.SelectedItems)
						linkedDatabases.Rows.Add(linkedDatabases.CreateRow(new DatabaseRow { Database = item }));
			};

			// Picks databases from linked servers and adds each as a server/database row.
			btnPickLinkedServer.Click += async (sender, args) =>
			{
				var dbs = await QueryDriverList<LINQPad.Drivers.LinkedDatabase>(btnPickLinkedServer, "GetLinkedDatabaseList");
				if (dbs == null) return;

				var picker = new ListPicker<LINQPad.Drivers.LinkedDatabase>(dbs.ToArray(), "Pick database(s) to link", true, new[] { "Server", "Database" });
				if (picker.ShowDialog(true).GetValueOrDefault())
					foreach (var item in picker.SelectedItems)
						linkedServers.Rows.Add(linkedServers.CreateRow(new ServerDatabaseRow { Server = item.Server, Database = item.Database }));
			};

			// Queries a driver list for the given method and returns null when another query is
			// running, the call fails, or the user has left the window or the tab. The button
			// shows "working..." meanwhile and always gets its content back.
			async Task<TResult[]> QueryDriverList<TResult>(Button btnSource, string method)
			{
				if (querying) return null;

				var oldContent = btnSource.Content;
				btnSource.Content = "working...";
				List<TResult> result = null;
				try
				{
					querying = true;
					// The database is blanked in the copy so the listing does not depend on the
					// chosen database.
					result = await CallSqlDriverBSync<List<TResult>>(method, cx => cx.DatabaseInfo.Database = "");
				}
				catch (Exception ex)
				{
					MBox.ShowError(ex.GetBaseException().Message);
					return null;
				}
				finally
				{
					querying = false;
					btnSource.Content = oldContent;
				}

				// Results that arrive after the window closes or the tab changes are dropped
				// instead of opening a picker.
				if (result == null || IsClosed || !pagLinkedDatabases.IsSelected)
					return null;

				return result.ToArray();
			}
		}

		/// <summary>
		/// Builds the Details tab: provider, server, authentication grid, CE options, database mode
		/// and friendly name. Password, omit hint and password-manager label share one grid cell;
		/// EnableControls shows the one that applies.
		/// </summary>
		StackPanel GetDetailsPanel()
		{
			return new StackPanel { Margin = tabMargin }.AddChildren(

				// Provider
				ControlFactory.ContainerStack(
					ControlFactory.InternalHeading("Provider"),
					new StackPanel { Orientation = Orientation.Horizontal }.SetMargin(bottom: 2).AddChildren(
						rbSqlServer         = new RadioButtonEx("SQL Server").SetMargin(right: 15),
						rbAzure            = new RadioButtonEx("SQL Azure").SetMargin(right: 15),
						rbSqlCE             = new RadioButtonEx("SQL CE 3.5").SetMargin(right: 15).SetVisible(false),
						rbSqlCE40           = new RadioButtonEx("SQL CE 4.0 (auto-install)")
					)
				),

				// Server
				panServer = ControlFactory.ContainerStack(
					lblServer = ControlFactory.InternalHeading("Server"),
					cboServer = new ComboBox { IsEditable = true }.EnableVirtualization().SetMargin(bottom : 3)
				),

				// Authentication
				ControlFactory.ContainerStack(
					ControlFactory.InternalHeading("Authentication"),
					rbWindowsAuth   = new RadioButtonEx(null) { IsChecked = true }.SetMargin(bottom: 5),
					    rbUniversalAuth = new RadioButtonEx("Entra / Universal (interactive)").SetMargin(bottom: 5),
					rbSqlAuth       = new RadioButtonEx("Username and Password").SetMargin(bottom: 5),
					panAuthenticationTextBoxes = new Border {
						Child = new Grid { }.AddColumnDefinitions(GridLength.Auto, new(7), new(220), GridLength.Auto).AddRowDefinitions(GridLength.Auto, new(4), GridLength.Auto, GridLength.Auto).AddChildren(
							lblUserName			= new Label { Content = "User name", Padding = new(), VerticalAlignment = VerticalAlignment.Center }.SetRowColumn(row: 0, column: 0),
							txtUserName			= new TextBox()                                                  .SetRowColumn(row: 0, column: 2),
							chkAD				= new CheckBoxEx("Active Directory").SetMargin(left: 8)          .SetRowColumn(row: 0, column: 3),

							lblPassword			= new Label { Content = "Password", Padding = new(), VerticalAlignment = VerticalAlignment.Center }.SetRowColumn(row: 2, column: 0),
							txtPassword			= new PasswordBox()															.SetRowColumn(row: 2, column: 2),
							lblPasswordManager	= new Label { Content = "(Handled by Password Manager)" }					.SetRowColumn(row: 2, column: 2),
							lblOmitPassword		= new Label { Content = "Omit to use Password Manager", IsEnabled = false, IsHitTestVisible = false }
														.SetRowColumn(row: 2, column: 2),
							HorizontalStack(llClearStoredPassword = new WpfLinkLabel { Text = "Clear Stored Password" }.VerticallyCentered().SetMargin(left: 8),
								lblClearStoredPasswordComplete = new Label { Content = "Done" }.VerticallyCentered().SetMargin(left: 6).SetVisible(false))
							.SetRowColumn(row: 2, column: 3),

							lblTenantID			= new Label { Content = "AD domain or tenant ID", Padding = new(), VerticalAlignment = VerticalAlignment.Center }.SetRowColumn(row: 3, column: 0),
							txtTenantID			= new TextBox()																.SetRowColumn(row: 3, column: 2),
							llTenantHelp		= new WpfLinkLabel { Text = "Help" }.VerticallyCentered().SetMargin(left: 8).SetRowColumn(row: 3, column: 3)
						).SetMargin(bottom: 2)
					}.WithContainerAppearance(1, 3).SetMargin(top: 4, bottom: 5),
					chkExternalBrowser = new CheckBoxEx("Use External Browser for Authentication").SetMargin(top: 5, bottom: 5)
				),

				// SQL CE options
				panSqlCEOptions = ControlFactory.ContainerStack(
					HorizontalStack(new Label { Content = "Maximum Database Size in MB" }.SetPadding(0, right : 7),
						txtMaxDbSize = new TextBox { Width = 50 }.LeftAligned(),
						new Label { Content = "(optional)" }
					)
				),

				// Attach
				ControlFactory.ContainerStack(
					ControlFactory.InternalHeading("Database"),
					new DockPanel { LastChildFill = false }.AddChildren(
						rbAllDbs = new RadioButtonEx("Display all in TreeView") { GroupName = "Database" }.SetDock(Dock.Left).SetMargin(bottom: 5),
						chkPopulateDatabasesOnStartup = new CheckBoxEx("Populate on startup").SetDock(Dock.Right).SetMargin(bottom: 5)
					),
					new DockPanel { LastChildFill = false }.AddChildren(
						rbAttach = new RadioButtonEx("Attach database file") { GroupName = "Database" }.SetDock(Dock.Left).SetMargin(top: 1, bottom: 5),

						// Chk - User instance
						chkUserInstance = new CheckBoxEx("User Instance").SetMargin(left: 15).SetDock(Dock.Left).SetMargin(bottom: 5),
						llDbFile = new WpfLinkLabel { Text = "Browse", VerticalAlignment = VerticalAlignment.Bottom }.SetDock(Dock.Right).SetMargin(bottom: 5)
					),
					txtDbFile = new TextBox().SetMargin(bottom: 7),
					new DockPanel { LastChildFill = false }.AddChildren(
						rbSpecifyDb = new RadioButtonEx("Specify database") { GroupName = "Database" }.SetDock(Dock.Left).SetMargin(bottom: 5).SetDock(Dock.Left),
						lblFetchingDbs = new Label { Content="Fetching...", Padding=new() }.SetMargin(bottom: 5).SetDock(Dock.Right).SetVisible(false)
					),

					cboDatabase = new ComboBox { IsEditable = true }.SetMargin(bottom: 4),
					HorizontalStack (btnCreateDb = new Button { Content = "Create database", HorizontalAlignment = HorizontalAlignment.Left }.SetMargin(top: 2, bottom: 4), lblCreateStatus = new Label { Content = "" }.SetVisible(false).SetMargin(left: 10, top: 1, bottom: 4)),
					llAdditionalDatabases = new WpfLinkLabel
					{
						Text = "Include additional databases...",
					}.SetMargin(top: 3, bottom: 3)
				),
				// Chk - Friendly name and checkbox
				ControlFactory.ContainerStack(
					ControlFactory.InternalHeading("Friendly name for this connection (optional)"),
					txtFriendlyName = new TextBox().SetMargin(bottom: 7),
					chkProduction = new CheckBoxEx("Contains Production Data").SetMargin(bottom: 5),
					chkRemember = new CheckBoxEx("Remember this connection").SetMargin(bottom: 4)
				)
			);
		}

		/// <summary>
		/// Builds the Options tab. The remember link starts disabled until an encryption box is
		/// clicked.
		/// </summary>
		StackPanel GetOptionsPanel()
		{
			return new StackPanel { Margin = tabMargin }.AddChildren(

				// Options
				ControlFactory.ContainerStack(
					new DockPanel { LastChildFill = false }.AddChildren(
						ControlFactory.InternalHeading("Connection Options").SetDock(Dock.Left),
						llRememberEncryption = new WpfLinkLabel { Text = "Set as default for new connections", IsEnabled = false }.SetDock(Dock.Right)
					),
					chkEncryptTraffic = NewCheckBox("Encrypt Traffic").SetMargin(bottom: 5),
					chkSkipSslCheck = new CheckBoxEx("Trust Server Certificate")
				),

				panInclude = ControlFactory.ContainerStack(
					ControlFactory.InternalHeading("Include"),
					chkSPFunctions = NewCheckBox("Stored Procedures and Functions"),
					chkSystemObjects = NewCheckBox("System Objects")
				),

				ControlFactory.ContainerStack(
					ControlFactory.InternalHeading("Data Context Options"),
					chkAlphabetizeColumns = NewCheckBox("Order columns alphabetically"),
					chkAlwaysPrefixWithSchemaName = NewCheckBox("Always prefix object names with schema name"),
					chkFlattenSchemas = NewCheckBox("Flatten schemas in TreeView").SetVisible(false),
					chkPluralize = NewCheckBox("Pluralize EntitySet and Table properties"),
					chkCapitalize = NewCheckBox("Capitalize property names"),
					chkAllowDateOnlyTimeOnly = NewCheckBox("Enable DateOnly and TimeOnly types")
				),

				panXml = ControlFactory.ContainerStack(
					ControlFactory.InternalHeading("XML Handling"),
					chkMapXmlToString = NewCheckBox("Map XML columns to .NET strings instead of XElements"),
					ControlFactory.InternalNote("Tick this if you have malformed XML in the database")
				),

				ControlFactory.ContainerStack(
					ControlFactory.InternalHeading("Compatibility"),
					chkSystemDataClient = NewCheckBox("Use legacy ".ToTextBlock().AddChildren(
						new Run("System.Data.SqlClient") { FontWeight = FontWeights.Bold },
						new Run(" when running on Windows"))),
					chkLegacy8NamingService = NewCheckBox("Use legacy naming service for LINQPad 8 compatibility"),
					chkLegacy5NamingService = NewCheckBox("Use legacy naming service for LINQPad 5 compatibility")
				)
			);
		}

		/// <summary>
		/// Builds the Linked Databases tab. Below the Premium edition it adds an upgrade notice;
		/// the lists themselves are disabled by EnableControls.
		/// </summary>
		StackPanel GetLinkedDatabasesPanel()
		{
			return new StackPanel { Margin = tabMargin }.AddChildren(

				(MainForm.Instance?.Edition ?? MainForm.EditionLevel.Free) < MainForm.EditionLevel.Premium ?
					new DockPanel().SetMargin(bottom: 10).AddChildren(
						WpfImages.Warning.ToImage(35).SetDock(Dock.Left).SetMargin(right: 10),

						new StackPanel().AddChildren(
							ControlFactory.InternalHeading("This feature requires a LINQPad Premium Edition license.").SetMargin(top: 2),
							new WpfLinkLabel(() => LINQPad.Web.WebHelper.LaunchBrowser("http://www.product-store.example/Purchase.aspx"))
							{
								Text = "View Upgrade Options"
							}
						)
					) : null,

				panLinkedDatabases = new StackPanel().AddChildren(

					ControlFactory.ContainerStack(
						ControlFactory.InternalHeading("Additional databases from the same server"),
						linkedDatabases = new ControlRowList<DatabaseRow>().AddMoreButtons(
							btnPickDatabase = new Button { Content = "Pick from List" }.SetMargin(WindowEx.StandardButtonGap)
						)
					),

					ControlFactory.ContainerStack(
						ControlFactory.InternalHeading("Databases from linked servers"),
						linkedServers = new ControlRowList<ServerDatabaseRow>().AddMoreButtons(
							btnPickLinkedServer = new Button { Content = "Pick from List" }.SetMargin(WindowEx.StandardButtonGap)
						)
					)
				)
			);
		}

		/// <summary>
		/// Builds the Filter tab; UpdateCxInfo stores its text unchanged in DynamicSchemaOptions.
		/// </summary>
		StackPanel GetFilterPanel()
		{
			return new StackPanel { Margin = tabMargin }.AddChildren(

				ControlFactory.ExternalHeading("Schemas"),
				ControlFactory.ContainerStack(
					new TextBlock { Text = "Include only schemas in this comma-separated list:" }.SetMargin(bottom: 3),
					txtSchemasInclude = new TextBox { FontFamily = ThemerX.FixedFontFamily }.WithHint("You can use % and _ as wildcards"),
					new TextBlock { Text = "Exclude schemas in this comma-separated list:" }.SetMargin(top: 8, bottom: 3),
					txtSchemasExclude = new TextBox { FontFamily = ThemerX.FixedFontFamily }.WithHint("You can use % and _ as wildcards").SetMargin(bottom: 5)
				),
				ControlFactory.ExternalHeading("Objects (Tables, Views, Stored Procs & Functions"),
				ControlFactory.ContainerStack(
					new TextBlock { Text = "Include only objects in this comma-separated list:" }.SetMargin(bottom: 3),
					txtTablesInclude = new TextBox { FontFamily = ThemerX.FixedFontFamily }.WithHint("You can use % and _ as wildcards"),
					new TextBlock { Text = "Exclude objects in this comma-separated list:" }.SetMargin(top: 8, bottom: 3),
					txtTablesExclude = new TextBox { FontFamily = ThemerX.FixedFontFamily }.WithHint("You can use % and _ as wildcards").SetMargin(bottom: 5)
				)
			);
		}

		/// <summary>
		/// Checkbox with the standard bottom spacing used throughout the options tab.
		/// </summary>
		private CheckBoxEx NewCheckBox (object content) => new CheckBoxEx(content).SetMargin(bottom: 5);

		/// <summary>
		/// Lays out the given children in one horizontal row.
		/// </summary>
		private StackPanel HorizontalStack (params object[] children) => new StackPanel { Orientation = Orientation.Horizontal }.AddChildren(children);
	}
}
