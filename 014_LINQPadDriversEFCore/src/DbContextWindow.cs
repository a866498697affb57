/*
 * Lets a developer point the tool at a compiled data-access assembly, pick a context type, and
 * choose how it is constructed and connected, then writes those choices into the connection info.
 * On open it loads the saved connection info into the controls, asks a child process which
 * constructors the chosen type offers, and watches the assembly file so a rebuild asks again.
 * Edits to the assembly path or type name fill in blank fields from nearby appsettings.json,
 * .deps.json and .csproj files. EnableControls runs after almost every change and is the single
 * place that derives enabled state, labels and visibility from the current choices. The Test
 * button and OK both save through UpdateRepository.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using LINQPad;
using LINQPad.EFCore;
using LINQPad.Extensibility.DataContext;
using LINQPad.Extensibility.DataContext.UI;
using LINQPad.Threading;
using LINQPad.UI;
using Microsoft.Win32;
using static LINQPad.Extensibility.DataContext.DataContextDriver;

namespace LINQPad.Drivers.EFCore
{
    class DbContextWindow : DialogWindow
    {
        /// <summary>
        /// The connection being edited: filled into controls at start, and written back on OK,
        /// before a type lookup, before a test, and before each constructor check.
        /// </summary>
        readonly IConnectionInfo _cxInfo;
        readonly StaticDriver _driver;
        /// <summary>
        /// Cancelled when the window closes; nothing else in this class uses it.
        /// </summary>
        readonly CancellationTokenSource _nuGetCancel = new CancellationTokenSource();
        /// <summary>
        /// Stays false while the constructor loads saved values, so TextChanged handlers fired by
        /// that load skip work meant only for user edits.
        /// </summary>
        bool _populated;
        /// <summary>
        /// Groups rapid triggers such as typing and repeated file-change events so the
        /// child-process check runs 750 ms after they stop.
        /// </summary>
        readonly Debouncer _instantiationOptionsThrottler = new Debouncer(750);
        /// <summary>
        /// Flag set returned by the child process; None disables all three construction radio
        /// buttons until a check succeeds.
        /// </summary>
        InstantiationOptions _validInstantiationOptions = InstantiationOptions.None;
        /// <summary>
        /// One-shot permission for PopulateInstantiationOptions to switch the checked construction
        /// option; set only when a type name is first entered on an empty connection.
        /// </summary>
        bool _canChangeInstantiationOption;
        /// <summary>
        /// Watches only the chosen assembly file; replaced whenever the assembly path changes.
        /// </summary>
        FileSystemWatcher _watcher;

        #region Controls

        /// <summary>
        /// All of these are assigned inline inside the control tree built by Init.
        /// </summary>
        Button btnOK, btnTest;
        TextBox txtAssemblyPath, txtTypeName, txtCxString, txtAppConfigPath, txtCxName;
        CheckBox chkAlphabetize, chkProduction, chkRemember, chkEncryptCustomCxString, chkTargetsAspNet;
        Label lblConnectionString;
        WpfLinkLabel llBrowseAssembly, llChooseTypeName, llChooseAppConfigPath;
        Panel panParameterlessCtor, panProvider, grpConnectionString;
        Border panStringCtor, panDbContextOptionsCxStringContainer;
        RadioButton rbParameterlessConstructor, rbDbContextOptions, rbStringConstructor;
        ComboBox cboProvider;

        #endregion

        public DbContextWindow(StaticDriver driver, IConnectionInfo cxInfo)
        {
            _driver = driver;
            _cxInfo = cxInfo;

            Init();
            // Items must be set before PopulateFromRepository so a saved provider ID can be
            // matched by SelectedItem.
            cboProvider.ItemsSource = OptionsBuilderBuilder.AllSupportedProviderIDs;

            // Setting text here fires the TextChanged handlers while _populated is still false.
            PopulateFromRepository();
            EnableControls();
            _populated = true;

            // Runs the constructor check once for the loaded values; it and UpdateWatcher are also
            // reached through the assembly-path handler during loading.
            PopulateInstantiationOptions();
            UpdateWatcher();
        }

        void Init()
        {
            // Width follows the theme zoom; height sizes to content because panels appear and
            // disappear with the chosen option.
            Width = 550 * ThemerX.CombinedZoom;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            Title = "EF Core DbContext Connection";

            var leftMargin = new Thickness (20, 0, 0, 5);
            var stack = new StackPanel { Margin = WindowEx.StandardWindowContentMargin };
            
            // Each parenthesised assignment stores a control in its field while it is placed in
            // the tree, so the fields are usable only after this statement.
            Content = stack.AddChildren(
                ControlFactory.LeftRight(
                	new Label { Content = "Pat_h to Custom Assembly:", Padding = new Thickness (1) },
                	(llBrowseAssembly = new WpfLinkLabel (BrowseAssembly) { Text = "Browse", Padding = new Thickness (1) })),
                (txtAssemblyPath = new TextBox().WithMargin (top: 2, bottom: 7)),
                ControlFactory.LeftRight(
                	new Label { Content = "_Full Type Name of Typed DbContext:", Padding = new Thickness (1) },
                	(llChooseTypeName = new WpfLinkLabel(ChooseTypeName) { Text = "Choose", Padding = new Thickness (1) })),
                (txtTypeName = new TextBox().WithMargin (top: 2, bottom: 12)),
                ControlFactory.ContainerStack(
                			(chkTargetsAspNet = new CheckBox { Content = "This project targets ASP.NET (Sdk=\"Microsoft.NET.Sdk.Web\")"}.LeftAligned().WithMargin(top: 3, bottom: 4)))
                				.With(c => c.BorderThickness = new Thickness(4)),
                ControlFactory.ContainerStack(
                			ControlFactory.LeftRight(
                				ControlFactory.InternalHeading("How should LINQPad instantiate your DbContext?"), 
                				new WpfLinkLabel(ShowHelp) { Text = "Help me decide" })
                				.WithMargin(top: 8),
                			(rbParameterlessConstructor = new RadioButton { Content = "Via a parameterless constructor" }.WithMargin (top: 7).LeftAligned()),
                			(panParameterlessCtor = new StackPanel { Margin = leftMargin }.AddChildren(
                    				ControlFactory.LeftRight(
                    					new Label { Content = "Path to appsettings.json file (optional):", Padding = new Thickness (1) },
                    					(llChooseAppConfigPath = new WpfLinkLabel(BrowseAppConfigPath) { Text = "Browse", Padding = new Thickness (1) })),
                    				(txtAppConfigPath = new TextBox().WithMargin(top: 2)),
                    				ControlFactory.InternalNote("This is mandatory if your connection string lives in an appsettings.json file"
                    				               .ToTextBlock(false, false, null, true)
                    				               .BindToTheme(TextBlock.ForegroundProperty, "RedTextBrush")))),
                			(rbDbContextOptions = new RadioButton { Content = "Via a constructor that accepts a DbContextOptions<>" }.WithMargin (top: 7).LeftAligned()),
                			(panProvider = new StackPanel { Margin = leftMargin, Orientation = Orientation.Horizontal }.AddChildren(
                					new Label { Content = "Provider:", Padding = new Thickness (1, 0, 1, 1) }.WithMargin(right: 5).VerticallyCentered(),
                					(cboProvider = new ComboBox().VerticallyCentered()))
                				.WithMargin(top: 4)),
                			(panDbContextOptionsCxStringContainer = new Border().WithMargin (top: 4)),
                			(rbStringConstructor = new RadioButton { Content = "Via a constructor that accepts a string" }.WithMargin (top: 7).LeftAligned()),
                			(panStringCtor = new Border
                			{
                				Child = (grpConnectionString = new StackPanel { Margin = leftMargin }.AddChildren(
                    					(lblConnectionString = new Label { Content = "Please provide a value:", Padding = new Thickness (1) }),
                    					(txtCxString = new TextBox { Height = 80, TextWrapping = TextWrapping.Wrap }.WithMargin (top: 2)),
                    					(chkEncryptCustomCxString = new CheckBox { Content = "Encrypt this string when saving connection details" }.WithMargin (top: 5))))
                			})),
                ControlFactory.ContainerStack(
                			ControlFactory.InternalHeading("Friendly name for this connection (optional)"),
                			(txtCxName = new TextBox().WithMargin (top: 7)),
                			(chkAlphabetize = new CheckBox { Content = "Order columns alphabetically" }.WithMargin (top: 5)),
                			(chkProduction = new CheckBox { Content = "Contains production data" }.WithMargin (top: 5)),
                			(chkRemember = new CheckBox { Content = "Remember this connection" }.WithMargin (top: 4))),
                ButtonPanel.OKCancel (out btnOK, true).InsertChildren (0,
                			(btnTest = new Button { Content = "Test", HorizontalAlignment = HorizontalAlignment.Left })
				)
			);

            // Handlers are attached after the tree exists; PopulateFromRepository later fires them
            // when it sets text.
            txtTypeName.TextChanged += txtTypeName_TextChanged;
            rbParameterlessConstructor.Click += rbParameterlessConstructor_Click;
            rbStringConstructor.Click += EnableControls;
            rbDbContextOptions.Click += rbDbContextOptions_Click;

            txtAssemblyPath.TextChanged += txtAssemblyPath_TextChanged;
            txtCxName    .TextChanged += EnableControls;
            txtCxString  .TextChanged += EnableControls;

            btnTest.Click += btnTest_Click;
        }

        void UpdateWatcher()
        {
            // Disposing raises Disposed, whose handler detaches the change handlers from the old
            // watcher.
            Util.Try(() => _watcher?.Dispose());
            _watcher = null;

            string path = txtAssemblyPath.Text.Trim();

            // A missing or partly typed path leaves _watcher null, so nothing is watched until the
            // path names an existing file.
            if (File.Exists(path))
            {
                _watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path));

                // Watcher events arrive off the UI thread, so the check is posted to the
                // dispatcher before it touches controls.
                void handler(object sender, FileSystemEventArgs args) => Dispatcher.BeginInvoke(new Action(() => PopulateInstantiationOptions()));

                _watcher.Disposed += (sender, args) =>
                {
                    _watcher.Changed -= handler;
                    _watcher.Created -= handler;
                };

                _watcher.Changed += handler;
                _watcher.Created += handler;
                
                // On macOS the watcher is switched on from a thread-pool task rather than the UI
                // thread.
                if (OperatingSystem.IsMacOS())
                    Task.Run(() => _watcher.EnableRaisingEvents = true);
                else
                   _watcher.EnableRaisingEvents = true;
            }
        }

        void PopulateFromRepository()
        {
            txtAssemblyPath.Text = _cxInfo.CustomTypeInfo.CustomAssemblyPath;
            txtTypeName.Text = _cxInfo.CustomTypeInfo.CustomTypeName;
            txtCxString.Text = _cxInfo.DatabaseInfo.CustomCxString;

            // Construction option priority on load: DbContextOptions if saved, else string
            // constructor when a connection string exists, else parameterless.
            rbDbContextOptions.IsChecked = _cxInfo.EFStaticProps().UseDbContextOptions;
            var deserialize = _cxInfo.EFStaticProps();

            // A saved provider ID wins; otherwise the older DatabaseLibrary value maps to a fixed
            // position in the provider list.
            if (!string.IsNullOrEmpty(deserialize.EFProvider))
                cboProvider.SelectedItem = deserialize.EFProvider;
            else if (_cxInfo.EFStaticProps().DatabaseLibrary == "SQLite")
                cboProvider.SelectedIndex = 1;
            else if (_cxInfo.EFStaticProps().DatabaseLibrary == "SQLServer")
                cboProvider.SelectedIndex = 0;

            rbStringConstructor.IsChecked = rbDbContextOptions.IsChecked == false && txtCxString.Text.Length > 0;
            rbParameterlessConstructor.IsChecked = rbStringConstructor.IsChecked == false && rbDbContextOptions.IsChecked == false;

            chkEncryptCustomCxString.IsChecked = _cxInfo.DatabaseInfo.EncryptCustomCxString;
            txtAppConfigPath.Text = _cxInfo.AppConfigPath;
            txtCxName.Text = _cxInfo.DisplayName;
            chkRemember.IsChecked = _cxInfo.Persist;
            chkProduction.IsChecked = _cxInfo.IsProduction;
            chkTargetsAspNet.IsChecked = _cxInfo.CustomTypeInfo.TargetsAspNet;
            chkAlphabetize.IsChecked = _cxInfo.DynamicSchemaOptions.AlphabetizeColumns;
        }

        void UpdateRepository(IConnectionInfo cxInfo)
        {
            cxInfo.CustomTypeInfo.CustomAssemblyPath = txtAssemblyPath.Text.Trim();
            cxInfo.CustomTypeInfo.CustomTypeName = txtTypeName.Text.Trim();
            // The parameterless option stores an empty connection string, so text typed for
            // another option is not saved with it.
            cxInfo.DatabaseInfo.CustomCxString = rbParameterlessConstructor.IsChecked.GetValueOrDefault() ? "" : txtCxString.Text.Trim();

            cxInfo.EFStaticProps().UseDbContextOptions = rbDbContextOptions.IsChecked.GetValueOrDefault();
            // Choosing DbContextOptions clears DatabaseLibrary so only EFProvider describes the
            // provider; with no provider selected, any earlier EFProvider value stays.
            if (rbDbContextOptions.IsChecked.GetValueOrDefault())
            {
                cxInfo.EFStaticProps().DatabaseLibrary = null;
                if (cboProvider.SelectedIndex >= 0)
                    cxInfo.EFStaticProps().EFProvider = cboProvider.SelectedItem.ToString();
            }

            cxInfo.DatabaseInfo.EncryptCustomCxString = chkEncryptCustomCxString.IsChecked.GetValueOrDefault();
            // The appsettings path is kept only for the parameterless option, the only one that
            // shows its field.
            cxInfo.AppConfigPath = rbParameterlessConstructor.IsChecked.GetValueOrDefault() ? txtAppConfigPath.Text.Trim() : "";
            cxInfo.DisplayName = txtCxName.Text.Trim();
            cxInfo.Persist = chkRemember.IsChecked.GetValueOrDefault();
            cxInfo.IsProduction = chkProduction.IsChecked.GetValueOrDefault();
            cxInfo.CustomTypeInfo.TargetsAspNet = chkTargetsAspNet.IsChecked.GetValueOrDefault();
            cxInfo.DynamicSchemaOptions.AlphabetizeColumns = chkAlphabetize.IsChecked.GetValueOrDefault();
        }

        /// <summary>
        /// Requires an assembly path of at least 3 characters and a type name; both constructors
        /// that take a string also need a connection string, while parameterless needs none.
        /// </summary>
        bool IsDataValid()
        {
            if (txtAssemblyPath.Text.Trim().Length < 3 || txtTypeName.Text.Trim().Length == 0)
                return false;
            if ((rbStringConstructor.IsChecked.GetValueOrDefault() || rbDbContextOptions.IsChecked.GetValueOrDefault()) && txtCxString.Text.Trim().Length == 0)
                return false;
            return true;
        }

        /// <summary>
        /// Runs for every change to the path, including the one made while loading.
        /// </summary>
        void txtAssemblyPath_TextChanged(object sender, EventArgs e)
        {
            UpdateWatcher();
            EnableControls();

            // Fills the appsettings path only when blank, so a path the user chose is never
            // overwritten.
            if (txtAppConfigPath.Text.Trim() == "")
                txtAppConfigPath.Text = FindConfigFilePath() ?? "";

            // May replace the provider selection with one found in the assembly's .deps.json.
            ProbeDepsJson();

            // Skipped while loading so a saved ASP.NET setting is shown unchanged.
            if (_populated)
                AutoPopulateTargetsAspNet();
        }

        void txtTypeName_TextChanged(object sender, EventArgs e)
        {
            // Read before the check below and before UpdateRepository copies the new name in, so
            // it holds the name last stored in the connection info.
            string oldText = _cxInfo.CustomTypeInfo.CustomTypeName;
            if (!_populated) return;

            // When the repo is empty, make choices for selecting the construction strategy
            // much more accessible. However, at the same time, we don't want to annoy the
            // user when they've made a construction choice and are just updating the type name,
            // or if they are reloading the form and an assessment needs to be made.
            EnableControls();
            if (oldText.Length == 0)
                _canChangeInstantiationOption = true;

            PopulateInstantiationOptions();
        }

        /// <summary>
        /// Saves the current choices, asks a child process which constructors the type supports,
        /// and enables the radio buttons to match.
        /// </summary>
        async void PopulateInstantiationOptions()
        {
            // Abandons this call when the throttler's wait returns false.
            if (!await _instantiationOptionsThrottler.WaitAsync()) return;
            if (IsClosed) return;

            // The child process reads the connection info, so the dialog's current values must be
            // written into it first.
            UpdateRepository(_cxInfo);

            // With no assembly, no type, or a missing file, every construction option is disabled.
            if (_cxInfo.CustomTypeInfo.CustomAssemblyPath == "" || _cxInfo.CustomTypeInfo.CustomTypeName == "" || !File.Exists(_cxInfo.CustomTypeInfo.GetAbsoluteCustomAssemblyPath()))
            {
                _validInstantiationOptions = InstantiationOptions.None;
                EnableControls();
                return;
            }

            // Invoke the child process:
            object result = null;
            try
            {
                // An exception is logged and leaves result null, which falls through to All below.
                result = _driver.RunInNewProcess("GetInstantiationOptions", new ICustomTypeInfo[] { _cxInfo.CustomTypeInfo }, _cxInfo);
            }
            catch (Exception ex)
            {
                EFCoreLog.Write(ex, nameof(PopulateInstantiationOptions));
            }
            // Any non-integer answer enables all three options rather than locking the user out.
            if (result is int n)
                _validInstantiationOptions = (InstantiationOptions)n;
            else
                _validInstantiationOptions = InstantiationOptions.All;

            EnableControls();

            // Continue only if the user may make some changes to the passed properties.
            if (_canChangeInstantiationOption)
            {
                _canChangeInstantiationOption = false;

                bool validCtorOption = rbParameterlessConstructor.IsChecked == true && rbParameterlessConstructor.IsEnabled
                                    || rbDbContextOptions        .IsChecked == true && rbDbContextOptions        .IsEnabled
                                    || rbStringConstructor       .IsChecked == true && rbStringConstructor       .IsEnabled;
                // Example: answer has ParameterlessConstructor clear but DbContextOptions set
                // while parameterless is checked; the first enabled option in parameterless,
                // string, DbContextOptions order is checked instead.
                if (!validCtorOption)
                {
                    var validOption = new[] { rbParameterlessConstructor, rbStringConstructor, rbDbContextOptions }.FirstOrDefault(c => c.IsEnabled);

                    if (validOption != null)
                    {
                        validOption.IsChecked = true;
                        // A newly chosen option gets the same automatic fill-in that clicking it
                        // would give.
                        if      (validOption == rbDbContextOptions        ) ProbeCxString();
                        else if (validOption == rbParameterlessConstructor) ProbeConfigPath();
                        EnableControls();
                    }
                }
            }
        }

        void rbParameterlessConstructor_Click(object sender, EventArgs e)
        {
            EnableControls();
            ProbeConfigPath();
        }

        /// <summary>
        /// Fills the appsettings path only when the field is blank.
        /// </summary>
        void ProbeConfigPath()
        {
            if (txtAppConfigPath.Text.Trim().Length == 0)
                txtAppConfigPath.Text = FindConfigFilePath() ?? "";
        }

        void rbDbContextOptions_Click(object sender, EventArgs e)
        {
            EnableControls();
            ProbeCxString();
            ProbeDepsJson();
        }

        /// <summary>
        /// Fills the connection string from the nearest appsettings.json, but only when the box is
        /// empty.
        /// </summary>
        void ProbeCxString()
        {
            if (txtCxString.Text.Trim().Length > 0) return;
            string configFilePath = FindConfigFilePath();
            if (configFilePath == null) return;

            try
            {
                // The JSON is converted to XML under a root element, so each ConnectionStrings
                // entry becomes a child element named after its key.
                var connections = JsonHelper.DeserializeXNode(File.ReadAllText(configFilePath), "root").Root.Element("ConnectionStrings").Elements();
                // An entry named DefaultConnection is preferred; otherwise the first entry with a
                // value is used, e.g. a lone "Main" key.
                string cxString = connections.FirstOrDefault(x => x.Name == "DefaultConnection")?.Value;
                if (string.IsNullOrEmpty(cxString)) cxString = connections.FirstOrDefault()?.Value;
                if (!string.IsNullOrEmpty(cxString))
                    txtCxString.Text = cxString;
            }
            catch { }
        }

        /// <summary>
        /// Chooses a provider by reading the .deps.json beside the assembly, e.g. bin/App.dll gives
        /// bin/App.deps.json.
        /// </summary>
        void ProbeDepsJson()
        {
            if (txtAssemblyPath.Text.Trim().Length == 0) return;

            try
            {
                string depsJsonPath = Path.ChangeExtension(txtAssemblyPath.Text.Trim(), ".deps.json");
                if (File.Exists(depsJsonPath))
                {
                    string content = File.ReadAllText(depsJsonPath);
                    // The first supported ID, in list order, whose text appears anywhere in the
                    // file wins.
                    var provider = OptionsBuilderBuilder.AllSupportedProviderIDs.FirstOrDefault(id => content.Contains(id));
                    if (provider != null) cboProvider.SelectedItem = provider;
                }
                else if (txtAssemblyPath.Text.Trim().EndsWith($"{GlobalConstants.DirSep}Nutshell.EFCore.dll", StringComparison.OrdinalIgnoreCase))
                {
                    cboProvider.SelectedIndex = 1;
                }
            }
            catch { }
        }

        /// <summary>
        /// Can only tick the ASP.NET box, never clear it, and does nothing once it is ticked.
        /// </summary>
        void AutoPopulateTargetsAspNet()
        {
            if (chkTargetsAspNet.IsChecked.GetValueOrDefault())
                return;

            string assembly = txtAssemblyPath.Text.Trim();
            if (assembly.Length == 0 || !File.Exists(assembly))
                return;

            try
            {
                // ASP.NET apps have this manifest next to the output.
                string siblingManifest = Path.GetFileNameWithoutExtension(assembly) + ".staticwebassets.endpoints.json";
                if (File.Exists(Path.Combine(Path.GetDirectoryName(assembly), siblingManifest)))
                {
                    chkTargetsAspNet.IsChecked = true;
                    return;
                }

                // Locate a .csproj in this or a parent folder that produces this DLL,
                // then read its Sdk attribute.
                string assemName = Path.GetFileNameWithoutExtension(assembly);
                var dir = new DirectoryInfo(Path.GetDirectoryName(assembly));
                // Checks the assembly's folder and up to five parents, e.g. net8.0, Debug, bin,
                // then the project folder.
                for (int depth = 0; depth < 6 && dir != null; depth++, dir = dir.Parent)
                {
                    foreach (var csproj in dir.GetFiles("*.csproj"))
                    {
                        // Project files that do not produce this assembly, or cannot be read, are
                        // skipped.
                        if (!ParseCsprojSdk(csproj.FullName, assemName, out bool isWebSdk))
                            continue;

                        if (isWebSdk)
                            chkTargetsAspNet.IsChecked = true;
                        // The first project that produces the assembly decides; a non-web project
                        // ends the search without ticking the box.
                        return;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns true when the project produces the named assembly, matched case-insensitively by
        /// the project's file name or an AssemblyName element; only then is isWebSdk set, true when
        /// the root Sdk attribute equals the web SDK name.
        /// </summary>
        internal static bool ParseCsprojSdk(string csprojPath, string assemName, out bool isWebSdk)
        {
            isWebSdk = false;
            try
            {
                var doc = System.Xml.Linq.XDocument.Load(csprojPath);
                bool generates = Path.GetFileNameWithoutExtension(csprojPath).Equals(assemName, StringComparison.OrdinalIgnoreCase)
                                 || doc.Descendants("AssemblyName").Any(e => assemName.Equals((string)e, StringComparison.OrdinalIgnoreCase));
                if (!generates) return false;

                isWebSdk = "Microsoft.NET.Sdk.Web".Equals((string)doc.Root?.Attribute("Sdk"), StringComparison.OrdinalIgnoreCase);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Looks for appsettings.json in the assembly's folder and then up to five parents,
        /// returning the first found or null.
        /// </summary>
        string FindConfigFilePath()
        {
            if (txtAssemblyPath.Text.Trim().Length == 0) return null;
            // An invalid path makes the FileInfo constructor throw; Util.Try turns that into null.
            var fileInfo = Util.Try(() => new FileInfo(txtAssemblyPath.Text.Trim()), (FileInfo) null);
            if (fileInfo == null || !fileInfo.Exists) return null;

            var directory = fileInfo.Directory;
            for (int i = 0; i < 6; i++)
            {
                string jsonFilePath = Path.Combine(directory.FullName, "appsettings.json");
                if (File.Exists(jsonFilePath)) return jsonFilePath;
                directory = directory.Parent;
                // Stops at the drive root, where Parent is null.
                if (directory == null)
                    return null;
            }

            return null;
        }

        void EnableControls(object sender, EventArgs e)
        {
            EnableControls();
        }

        void EnableControls()
        {
            // Which constructor options are available?
            rbParameterlessConstructor.IsEnabled = (_validInstantiationOptions & InstantiationOptions.Parameterless) > 0;
            rbStringConstructor.IsEnabled        = (_validInstantiationOptions & InstantiationOptions.String) > 0;
            rbDbContextOptions.IsEnabled         = (_validInstantiationOptions & InstantiationOptions.DbOptions) > 0;

            // Update labels of constructor options
            rbParameterlessConstructor.Content = "Via a parameterless constructor"                                          + (rbParameterlessConstructor.IsEnabled ? "" : "\n(you don't have one)");
            rbStringConstructor.Content        = "Via a constructor that accepts a string "                                 + (rbStringConstructor.IsEnabled ? "" : "\n(you don't have one)");
            // Shows the short type name, e.g. "MyApp.Data.ShopContext" gives
            // DbContextOptions<ShopContext>.
            rbDbContextOptions.Content         = "Via a constructor that accepts a DbContextOptions<" + txtTypeName.Text.Trim().Split('.').Last() + ">" + (rbDbContextOptions.IsEnabled ? "" : "\n(you don't have one)");

            // Enable/disable and show/hide relevant controls
            grpConnectionString.IsEnabled = txtCxString.IsEnabled = chkEncryptCustomCxString.IsEnabled = (rbStringConstructor.IsEnabled && rbStringConstructor.IsChecked == true) || (rbDbContextOptions.IsEnabled && rbDbContextOptions.IsChecked == true);
            cboProvider.IsEnabled = rbDbContextOptions.IsEnabled && rbDbContextOptions.IsChecked == true;
            
            panParameterlessCtor.SetVisible(rbParameterlessConstructor.IsChecked == true);
            panParameterlessCtor      .IsEnabled = rbParameterlessConstructor.IsEnabled;
            
            grpConnectionString.SetVisible(rbStringConstructor.IsChecked == true || rbDbContextOptions.IsChecked == true);

            // One connection-string group serves both options: it is given the string-constructor
            // border or the DbContextOptions container, whichever matches the checked option.
            grpConnectionString.SetParent(rbStringConstructor.IsChecked == true
                ? panStringCtor
                : panDbContextOptionsCxStringContainer);

            panStringCtor.SetVisible(rbStringConstructor.IsChecked == true);
            panProvider.Visibility = panDbContextOptionsCxStringContainer.Visibility = rbDbContextOptions.IsChecked.GetValueOrDefault().VisibleOrCollapsed();

            lblConnectionString.Content = rbDbContextOptions.IsChecked == true ? "Connection string:" : "Please provide a value:";

            // OK and Test share one validity rule, the same one OnClosing applies.
            btnOK.IsEnabled = btnTest.IsEnabled = IsDataValid();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Keeps the window open when OK is pressed with incomplete data.
            if (this.DialogResult == true && !IsDataValid())
            {
                e.Cancel = true;
                return;
            }

            if (this.DialogResult == true)
                UpdateRepository(_cxInfo);

            _nuGetCancel.Cancel();

            base.OnClosing(e);

            if (!e.Cancel)
            {
                Util.Try(() => _watcher?.Dispose());
                _watcher = null;
            }
        }

        /// <summary>
        /// Changes the path only when a different file is picked; the first pick on an empty path
        /// goes straight on to choosing the type.
        /// </summary>
        void BrowseAssembly()
        {
            var dialog = new OpenFileDialog { Title = "Choose Custom Assembly" };
            string fileName = txtAssemblyPath.Text.Trim();
            if (fileName.Length > 0) dialog.FileName = fileName;
            dialog.DefaultExt = ".dll";
            dialog.Filter = "Assembly files|*.dll";

            if (dialog.ShowDialog(this) == true && dialog.FileName != fileName)
            {
                txtAssemblyPath.Text = dialog.FileName;
                if (fileName.Length == 0)
                    ChooseTypeName();
            }
        }

        void ChooseTypeName()
        {
            // The type lookup works from the connection info, so the picked path must be saved
            // first.
            UpdateRepository(_cxInfo);

            if (!VerifyAssemblyRequirements())
                return;

            string[] names;
            string typeName;
            try
            {
                var cancelToken = new CancellationTokenSource();
                var task = GetCustomTypeNamesAsync("Microsoft.EntityFrameworkCore.DbContext", cancelToken.Token);

                // Short waits finish without a progress window; longer ones show a cancellable
                // worker window, and closing it without success aborts the lookup.
                task.Wait(500);

                if (!task.IsCompletedSuccessfully)
                    if (!new RuntimeUIServices().ShowWorkerWindow(task, "Fetching types...", true, null, cancelToken).GetValueOrDefault())
                        return;
                names = task.Result;
            }
            catch (Exception ex)
            {
                // Load failures, including ones wrapped by Wait or Result, are logged and shown
                // rather than thrown.
                EFCoreLog.Write(ex, "");
                MBox.ShowError("Cannot load assembly: " + ex.Expand());
                return;
            }

            // A null result means the user cancelled the list, so the type name is left unchanged.
            typeName = (string) Dialogs.PickFromList(txtAssemblyPath.Text.Trim(), names);
            if (typeName != null)
                txtTypeName.Text = typeName;
        }

        void BrowseAppConfigPath()
        {
            var dialog = new OpenFileDialog { Title = "Choose JSON configuration file" };
            string fileName = txtAppConfigPath.Text.Trim();
            if (fileName.Length > 0) 
                dialog.FileName = fileName;
            else
            {
                // Starts browsing in the assembly's folder when no config path is set; a malformed
                // assembly path is ignored.
                try
                {
                    var dir = Path.GetDirectoryName(txtAssemblyPath.Text.Trim());
                    if (Directory.Exists(dir))
                        dialog.InitialDirectory = dir;
                }
                catch {}
            }
            dialog.DefaultExt = ".json";
            dialog.Filter = "JSON configuration files|*.json";

            bool? result = dialog.ShowDialog();
            if (result.GetValueOrDefault() && dialog.FileName != fileName)
                txtAppConfigPath.Text = dialog.FileName;
        }

        /// <summary>
        /// Saves the current settings, runs the connection test on a background thread, then
        /// reports success or the error.
        /// </summary>
        async void btnTest_Click(object sender, EventArgs e)
        {
            if (!VerifyAssemblyRequirements())
                return;

            UpdateRepository(_cxInfo);

            btnTest.Content = "Testing...";
            btnTest.IsEnabled = false;

            string[] loadedAssemblies = new string[0];

            string error;

            try
            {
                // The test fills loadedAssemblies on the worker thread; it is read only after the
                // await completes.
                error = await Task.Run(() => TestConnection(_cxInfo, out loadedAssemblies));
            }
            catch (Exception exc)
            {
                error = exc.GetBaseException().Message;
            }
            finally
            {
                // The button is restored only if the window is still open, because the test can
                // outlast it.
                if(!IsClosed)
                {
                    btnTest.Content = "_Test";
                    btnTest.IsEnabled = true;
                }
            }

            if (IsClosed)
                return;

            if (error == null)
                DataContextDriver.ShowMessageBox("Successful. The following EF assemblies will be used:\r\n\r\n" + string.Join("\r\n", loadedAssemblies.Where(ef => ef.Contains("EntityFramework"))));
            else
            {
                error = "Error Testing Custom EF Core Connection: " + error;

                // Errors mentioning Microsoft.Extensions. get an ASP.NET tip when that box is not
                // ticked.
                if (!chkTargetsAspNet.IsChecked.GetValueOrDefault() && error.Contains("Microsoft.Extensions."))
                    error = "TIP: If your project targets ASP.NET, tick 'This project targets ASP.NET' and retry.\r\n\r\n" + error;

                DataContextDriver.ShowMessageBox(error);
            }
        }

        async void FlashControl(Control c)
        {
            for (int i = 0; i < 4; i++)
            {
                await Task.Delay(200);
                if (IsClosed) return;
                c.IsEnabled = false;
                await Task.Delay(200);
                if (IsClosed) return;
                c.IsEnabled = true;
            }
        }

        /// <summary>
        /// Asks the connection info for types in the assembly that match the given base type name.
        /// </summary>
        Task<string[]> GetCustomTypeNamesAsync (string contextTypeName, CancellationToken cancelToken)
        {
            return _cxInfo.CustomTypeInfo.GetCustomTypesInAssemblyAsync(contextTypeName, cancelToken);
        }

        /// <summary>
        /// Returns true when no requirement message exists; otherwise shows the message first.
        /// </summary>
        bool VerifyAssemblyRequirements()
        {
            string error = GetAssemblyRequirementsError();
            if (error == null) return true;
            MBox.ShowError(error);
            return error.StartsWith("Warning");
        }

        string GetAssemblyRequirementsError()
        {
            // A message reported by the checker is prefixed with "Error: ", unless it is a warning.
            string error = RequirementChecker.GetAssemblyRequirementsError (_cxInfo);
            if (error != null && !error.StartsWith("Warning"))
                error = "Error: " + error;
            return error;
        }

        void ShowHelp()
        {
            // Opens the help page in the default browser through the shell.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://help.example/GetFile.aspx?SampleDbContext.cs") { UseShellExecute = true });
        }
    }
}
