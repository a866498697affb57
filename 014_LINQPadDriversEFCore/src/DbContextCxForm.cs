/*
 * A Windows Forms dialog that edits the connection settings for a custom EF Core DbContext: the
 * assembly path, the DbContext type, how that type is constructed (no arguments plus an
 * appsettings.json path, a string argument, or DbContextOptions plus a provider), and the name and
 * flags of the connection. The constructor copies the IConnectionInfo into the controls, and
 * UpdateRepository copies the controls back before every out-of-process probe, type listing, test
 * and OK close. Editing the type name, or rebuilding the watched assembly, starts a throttled
 * probe in a new process whose bit flags decide which constructor choices are enabled.
 * EnableControls is the one place where enabled state, visibility and OK/Test availability are
 * recomputed. Blank fields are filled in from appsettings.json and .deps.json files found near the
 * assembly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LINQPad;
using LINQPad.Extensibility.DataContext;
using LINQPad.Extensibility.DataContext.UI;
using LINQPad.Threading;
using LINQPad.UI;
using System.Xml.Linq;

namespace LINQPad.Drivers.EFCore
{
	internal class DbContextCxForm : Form
	{
		IConnectionInfo _cxInfo;
		StaticDriver _driver;
		/// <summary>
		/// Cancelled in OnClosing, so work that uses this token stops when the dialog closes.
		/// </summary>
		CancellationTokenSource _nuGetCancel = new CancellationTokenSource();
		/// <summary>
		/// Groups bursts of edits and file events so the costly out-of-process probe runs about
		/// once per 750 ms pause.
		/// </summary>
		DelayThrottler _instantiationOptionsThrottler = new DelayThrottler (750);
		/// <summary>
		/// Stays false while the constructor fills the controls, so txtTypeName_TextChanged ignores
		/// the TextChanged events that filling raises.
		/// </summary>
		bool _populated;
		/// <summary>
		/// Bit flags from the last probe, with one bit per constructor choice; None disables all
		/// three radio buttons.
		/// </summary>
		InstantiationOptions _validInstantiationOptions = InstantiationOptions.None;
		FileSystemWatcher _watcher;
		/// <summary>
		/// When set, the next finished probe may switch the radio choice to an enabled one. It is
		/// cleared once it has been used.
		/// </summary>
		bool _canChangeInstantiationOption;

		Panel panOKCancel;
		Button btnTest;
		Button btnOK;
		Panel panel4;
		Panel panel5;
		Button btnCancel;
		Panel panel1;
		CheckBox chkRemember;
		CheckBox chkProduction;
		TableLayoutPanel panCustomDC;
		Label label2;
		Label lblCustomTypeName;
		TextBox txtAssemblyPath;
		TextBox txtTypeName;
		LinkLabel llBrowseAssembly;
		LinkLabel llChooseTypeName;
		GroupBoxEx groupBox1;
		Panel panStringCtor;
		GroupBoxEx grpConnectionString;
		TextBox txtCxString;
		RadioButton rbStringConstructor;
		FlowLayoutPanel panAppConfigWarning;
		RadioButton rbParameterlessConstructor;
		CheckBox chkEncryptCustomCxString;
		TableLayoutPanel tableLayoutPanel1;
		Label label5;
		TextBox txtAppConfigPath;
		LinkLabel llChooseAppConfigPath;
		Label lblTypeMessage;
		TextBox txtCxName;
		Label label1;
		Label lblRestore;
		Panel panDbContextOptionsCxStringContainer;
		TableLayoutPanel panProvider;
		ComboBox cboProvider;
		Label lblProvider;
		RadioButton rbDbContextOptions;
		LinkLabel llHelp;
		TableLayoutPanel panParameterlessCtor;
		IContainer components = null;

		public DbContextCxForm()
		{
		}

		/// <summary>
		/// Order matters here: the provider IDs are added before PopulateFromRepository so
		/// SelectedItem and SelectedIndex can match them, and _populated is set only after the
		/// controls are filled.
		/// </summary>
		public DbContextCxForm (StaticDriver driver, IConnectionInfo cxInfo)
		{
			try
			{
				Font = SystemFonts.MessageBoxFont;
				// A styled font is built from the message-box font as a probe. If that throws, the
				// catch falls back to the default font.
				using (var boldFont = new Font (Font, FontStyle.Bold | FontStyle.Italic | FontStyle.Underline))
					boldFont.Dispose();
			}
			catch
			{
				Font = DefaultFont;
			}

			_driver = driver;
			_cxInfo = cxInfo;

			InitializeComponent();

			cboProvider.Items.AddRange (OptionsBuilderBuilder.AllSupportedProviderIDs.OfType<object>().ToArray());
			PopulateFromRepository();

			EnableControls();

			panOKCancel.Layout += (c, e) => UpdateOKCancelPanelLayout();

			_populated = true;

			PopulateInstantiationOptions();
			UpdateWatcher();
		}

		void UpdateWatcher()
		{
			// Any earlier watcher is disposed first, so at most one file is watched at a time.
			Util.Try (() => _watcher?.Dispose(), false);
			_watcher = null;

			var file = txtAssemblyPath.Text.Trim();
			if (File.Exists (file))
			{
				// Watches only the assembly file itself, filtered by name within its directory, so
				// a rebuild re-runs the throttled probe.
				_watcher = new FileSystemWatcher (Path.GetDirectoryName (file), Path.GetFileName (file));
				// Marshals watcher events onto the UI thread, which the probe handler needs
				// because it touches controls.
				_watcher.SynchronizingObject = this;
				FileSystemEventHandler handler = (sender, args) => 
					PopulateInstantiationOptions();
				_watcher.Disposed += (sender, args) =>
				{
					_watcher.Changed -= handler;
					_watcher.Created -= handler;
				};
				_watcher.Changed += handler;
				_watcher.Created += handler;
				_watcher.EnableRaisingEvents = true;
			}
		}

		void UpdateOKCancelPanelLayout()
		{
			if (chkRemember != null)
				chkRemember.Location = new Point (0, panOKCancel.Height - chkRemember.Height);
				
			// Indents both checkboxes by a fifth of the font height; for example, a font height of
			// 15 gives 3 pixels.
			chkRemember.Left = chkProduction.Left = Font.Height / 5;
		}

		bool _activated;
		protected override void OnLoad (EventArgs e)
		{
			base.OnLoad(e);
			UpdateOKCancelPanelLayout();
		}

		protected override void OnActivated (EventArgs e)
		{
			base.OnActivated (e);

			if (_activated)
				return;

			_activated = true;
		}

		void PopulateFromRepository()
		{
			txtAssemblyPath.Text = _cxInfo.CustomTypeInfo.CustomAssemblyPath;
			txtTypeName.Text = _cxInfo.CustomTypeInfo.CustomTypeName;
			txtCxString.Text = _cxInfo.DatabaseInfo.CustomCxString;

			// Precedence: a stored DbContextOptions flag wins. Otherwise the string constructor is
			// chosen when a connection string exists, and otherwise the parameterless one.
			rbDbContextOptions.Checked = _cxInfo.EFStaticProps().UseDbContextOptions;
			var efProps = _cxInfo.EFStaticProps();
			// Without a stored provider, the older DatabaseLibrary value picks a position in the
			// list of AllSupportedProviderIDs that the constructor added.
			if (!string.IsNullOrEmpty(efProps.EFProvider)) cboProvider.SelectedItem = efProps.EFProvider;
			else if (_cxInfo.EFStaticProps().DatabaseLibrary == "SQLite") cboProvider.SelectedIndex = 1;
			else if (_cxInfo.EFStaticProps().DatabaseLibrary == "SQLServer") cboProvider.SelectedIndex = 0;
			rbStringConstructor.Checked = (!rbDbContextOptions.Checked) && txtCxString.Text.Length > 0;
			rbParameterlessConstructor.Checked = !rbStringConstructor.Checked && !rbDbContextOptions.Checked;
			chkEncryptCustomCxString.Checked = _cxInfo.DatabaseInfo.EncryptCustomCxString;

			txtAppConfigPath.Text = _cxInfo.AppConfigPath;
			txtCxName.Text = _cxInfo.DisplayName;
			chkRemember.Checked = _cxInfo.Persist;
			chkProduction.Checked = _cxInfo.IsProduction;
		}

		void UpdateRepository (IConnectionInfo cxInfo)
		{
			cxInfo.CustomTypeInfo.CustomAssemblyPath = txtAssemblyPath.Text.Trim();
			cxInfo.CustomTypeInfo.CustomTypeName = txtTypeName.Text.Trim();
			// The parameterless choice stores an empty connection string, and the app config path
			// is kept only for that choice. Each mode thus saves only the fields it uses.
			cxInfo.DatabaseInfo.CustomCxString = rbParameterlessConstructor.Checked ? "" : txtCxString.Text.Trim();
			cxInfo.EFStaticProps().UseDbContextOptions = rbDbContextOptions.Checked;
			if (rbDbContextOptions.Checked)
			{
				cxInfo.EFStaticProps().DatabaseLibrary = null;
				// The stored provider is left unchanged when nothing is selected in the combo box.
				if (cboProvider.SelectedIndex >= 0) cxInfo.EFStaticProps().EFProvider = cboProvider.SelectedItem.ToString();
			}
			cxInfo.DatabaseInfo.EncryptCustomCxString = chkEncryptCustomCxString.Checked;
			cxInfo.AppConfigPath = (rbParameterlessConstructor.Checked ? txtAppConfigPath.Text.Trim() : "");
			cxInfo.DisplayName = txtCxName.Text.Trim();
			cxInfo.Persist = chkRemember.Checked;
			cxInfo.IsProduction = chkProduction.Checked;
		}

		bool IsDataValid()
		{
			// Both mode-independent fields are required: a path of at least 3 characters and a
			// non-empty type name.
			if (txtAssemblyPath.Text.Trim().Length < 3 || txtTypeName.Text.Trim().Length == 0)
				return false;

			if (rbStringConstructor.Checked || rbDbContextOptions.Checked)
				if (txtCxString.Text.Trim().Length == 0)
					return false;

			return true;
		}

		void txtTypeName_TextChanged (object sender, EventArgs e)
		{
			// This is read from _cxInfo, which each probe's UpdateRepository overwrites. So an
			// empty value means no type name had been written before this edit.
			var originalTypeName = _cxInfo.CustomTypeInfo.CustomTypeName;
			if (! _populated)
				return;
			EnableControls();
			if (originalTypeName.Length == 0) _canChangeInstantiationOption = true;
			PopulateInstantiationOptions();
		}

		private async void PopulateInstantiationOptions()
		{
			int options = default;
			// A false result from the throttler ends this call without probing.
			if (!await _instantiationOptionsThrottler.WaitAsync())
				return;
			// The form may have closed while the throttler was waiting.
			if (IsDisposed)
				return;

			// We have to actually write it or the process won't pick it up
			UpdateRepository (_cxInfo);

			// With no assembly or type, or with a missing file, nothing can be constructed. So all
			// three choices are disabled instead of starting a process.
			if (_cxInfo.CustomTypeInfo.CustomAssemblyPath == "" || _cxInfo.CustomTypeInfo.CustomTypeName == ""
				|| !File.Exists (_cxInfo.CustomTypeInfo.GetAbsoluteCustomAssemblyPath()))
			{
				_validInstantiationOptions = InstantiationOptions.None;
				EnableControls();
				return;
			}
			object result = null;
			try
			{
				result = _driver.RunInNewProcess ("GetInstantiationOptions", new ICustomTypeInfo[] { _cxInfo.CustomTypeInfo }, _cxInfo);
			}
			catch(Exception ex)
			{
				EFCoreLog.Write (ex, "PopulateInstantiationOptions");
			}

			if (result is int i)
			{
				options = i;
				_validInstantiationOptions = (InstantiationOptions) options;
			}
			else
			{
				// When the probe failed or did not return an int, all three choices are offered,
				// so the user is not blocked.
				_validInstantiationOptions = InstantiationOptions.All;
			}
			EnableControls();

			if (_canChangeInstantiationOption)
			{
				_canChangeInstantiationOption = false;
				var validCtorOption = (rbParameterlessConstructor.Checked && rbParameterlessConstructor.Enabled) || (rbDbContextOptions.Checked && rbDbContextOptions.Enabled) || (rbStringConstructor.Checked && rbStringConstructor.Enabled);
				if (!validCtorOption)
				{
					// If the current choice is not allowed, this picks the first enabled one, in
					// the order parameterless, string, DbContextOptions, and fills in its blank
					// fields.
					var validOption = new[] { rbParameterlessConstructor, rbStringConstructor, rbDbContextOptions }.FirstOrDefault (c => c.Enabled);
					if (validOption != null)
					{
						validOption.Checked = true;
						if (validOption == rbDbContextOptions) ProbeCxString();
						else if (validOption == rbParameterlessConstructor) ProbeConfigPath();
						EnableControls();
					}
				}
			}
		}

		void rbParameterlessConstructor_Click (object sender, EventArgs e)
		{
			EnableControls();
			ProbeConfigPath();
		}

		void ProbeConfigPath()
		{
			if (txtAppConfigPath.Text.Trim().Length == 0)
				txtAppConfigPath.Text = FindConfigFilePath() ?? "";
		}

		void rbDbContextOptions_Click (object sender, EventArgs e)
		{
			EnableControls();
			ProbeCxString();
			ProbeDepsJson();
		}

		void ProbeCxString()
		{
			// An existing connection string is never overwritten.
			if (txtCxString.Text.Trim().Length > 0) return;

			var configPath = FindConfigFilePath();
			if (configPath == null) return;

			try
			{
				// The JSON is converted to XML under a "root" element, so each entry under
				// "ConnectionStrings" becomes a child element. For example,
				// {"ConnectionStrings":{"Main":"x"}} yields x when no DefaultConnection entry
				// exists. A missing section or a parse error ends up in the empty catch.
				var xml = JsonHelper.DeserializeXNode(File.ReadAllText(configPath), "root");
				var conns = xml.Root.Element("ConnectionStrings").Elements();

				var selected = conns.FirstOrDefault(x => x.Name == "DefaultConnection")?.Value;
				if (string.IsNullOrEmpty(selected)) selected = conns.FirstOrDefault()?.Value;
				if (!string.IsNullOrEmpty(selected)) txtCxString.Text = selected;
			}
			catch {}
		}

		void ProbeDepsJson()
		{
			if (txtAssemblyPath.Text.Trim().Length == 0) return;

			try
			{
				// For example, C:\app\Shop.dll gives C:\app\Shop.deps.json. The first supported
				// provider ID that appears anywhere in that file is selected.
				var depsPath = Path.ChangeExtension(txtAssemblyPath.Text.Trim(), ".deps.json");
				if (File.Exists (depsPath))
				{
					var content = File.ReadAllText (depsPath);
					var provider = OptionsBuilderBuilder.AllSupportedProviderIDs.FirstOrDefault (id => content.Contains (id));
					if (provider != null) cboProvider.SelectedItem = provider;
				}
				else
				{
					if (txtAssemblyPath.Text.Trim().EndsWith ($"{GlobalConstants.DirSep}Nutshell.EFCore.dll", StringComparison.OrdinalIgnoreCase)) cboProvider.SelectedIndex = 1;
				}
			}
			catch {}
		}
		
		string FindConfigFilePath()
		{
			if (txtAssemblyPath.Text.Trim().Length == 0) return null;
			// Util.Try absorbs invalid path text, so a malformed path returns null instead of
			// throwing.
			var file = Util.Try (() => new FileInfo (txtAssemblyPath.Text.Trim()), null, false);
			if (file == null || !file.Exists) return null;
			
			var dir = file.Directory;
			// Checks the assembly's directory and up to five of its parents; for example, from
			// bin\Debug\net8.0 it reaches the project folder on the fourth check. It stops early
			// at the drive root.
			for (int i = 0; i < 6; i++)
			{
				var file2 = Path.Combine (dir.FullName, "appsettings.json");
				if (File.Exists (file2)) return file2;
				
				dir = dir.Parent;
				if (dir == null) return null;
			}
			return null;
		}

		void EnableControls (object sender, EventArgs e)
		{
			EnableControls();
		}

		void EnableControls()
		{
			SuspendLayout();

			try
			{
				rbParameterlessConstructor.Enabled = (_validInstantiationOptions & InstantiationOptions.ParameterlessConstructor) != 0;
				rbStringConstructor.Enabled = (_validInstantiationOptions & InstantiationOptions.StringConstructor) != 0;
				rbDbContextOptions.Enabled = (_validInstantiationOptions & InstantiationOptions.DbContextOptionsConstructor) != 0;

				rbParameterlessConstructor.Text = "Via a parameterless constructor" + (rbParameterlessConstructor.Enabled ? "" : " (you don't have one)");
				rbStringConstructor.Text = "Via a constructor that accepts a string " + (rbStringConstructor.Enabled ? "" : " (you don't have one)");
				// Only the last dotted segment of the type name is shown; for example,
				// MyApp.Data.ShopContext gives DbContextOptions<ShopContext>.
				rbDbContextOptions.Text = $@"Via a constructor that accepts a DbContextOptions<{txtTypeName.Text.Trim().Split('.').Last()}>" + (rbDbContextOptions.Enabled ? "" : " (you don't have one)");

				grpConnectionString.Enabled = txtCxString.Enabled = chkEncryptCustomCxString.Enabled = (rbStringConstructor.Enabled && rbStringConstructor.Checked) || (rbDbContextOptions.Enabled && rbDbContextOptions.Checked);
				cboProvider.Enabled = rbDbContextOptions.Enabled && rbDbContextOptions.Checked;
				panParameterlessCtor.Visible = rbParameterlessConstructor.Checked;
				panParameterlessCtor.Enabled = rbParameterlessConstructor.Enabled;
				grpConnectionString.Visible = rbStringConstructor.Checked || rbDbContextOptions.Checked;

				// The string and DbContextOptions modes share one connection-string group, which
				// is moved between their two containers instead of being duplicated.
				grpConnectionString.Parent = rbStringConstructor.Checked ? panStringCtor : panDbContextOptionsCxStringContainer;

				panStringCtor.Visible = rbStringConstructor.Checked;
				panProvider.Visible = panDbContextOptionsCxStringContainer.Visible = rbDbContextOptions.Checked;
				grpConnectionString.Text = rbDbContextOptions.Checked ? "Connection string:" : "Please provide a value:";

				// OK and Test share the IsDataValid rule, so neither can start with required
				// fields empty.
				btnOK.Enabled = btnTest.Enabled = IsDataValid();
			}
			finally
			{
				// Layout resumes in finally, so an exception above cannot leave the form with its
				// layout suspended.
				ResumeLayout();
			}
		}

		protected override void OnClosing (CancelEventArgs e)
		{
			// An OK close with invalid data is turned into Cancel, so incomplete settings are
			// never written back.
			if (DialogResult == DialogResult.OK && ! IsDataValid())
				DialogResult = DialogResult.Cancel;

			if (DialogResult == DialogResult.OK)
				UpdateRepository (_cxInfo);
			_nuGetCancel.Cancel();
			base.OnClosing (e);
		}

		protected override void OnLayout (LayoutEventArgs levent)
		{
			base.OnLayout (levent);

			// OnLayout can run during InitializeComponent, before the OK button exists or has a
			// parent.
			if (btnOK == null || btnOK.Parent == null)
				return;

			// Makes the form end just below the OK button. With the designer values, 41 + 1047 +
			// 14 gives a height of 1102.
			var newHeight = btnOK.Bottom + btnOK.Parent.Top + Padding.Bottom;
			if (ClientSize.Height != newHeight)
				ClientSize = new Size (ClientSize.Width, newHeight);
		}

		/// <summary>
		/// This handler has no _populated guard, so it also runs while the constructor fills the
		/// path. That is how the initial watcher and config-path probe happen.
		/// </summary>
		void txtAssemblyPath_TextChanged (object sender, EventArgs e)
		{
			UpdateWatcher();
			EnableControls();
			if (txtAppConfigPath.Text.Trim() == "")
				txtAppConfigPath.Text = FindConfigFilePath() ?? "";
			ProbeDepsJson();
		}

		void llBrowseAssembly_LinkClicked (object sender, LinkLabelLinkClickedEventArgs e)
		{
			BrowseAssembly();
		}

		void BrowseAssembly()
		{
			using (var ofd = new OpenFileDialog { Title = "Choose Custom Assembly" })
			{
				var oldFilePath = txtAssemblyPath.Text.Trim();
				if (oldFilePath.Length > 0)
					ofd.FileName = oldFilePath;
				ofd.DefaultExt = ".dll";
				ofd.Filter = "Assembly files|*.dll";
				if (ofd.ShowDialog() == DialogResult.OK)
					if (ofd.FileName != oldFilePath)
					{
						txtAssemblyPath.Text = ofd.FileName;
						// When there was no earlier path, the type chooser opens at once for the
						// newly chosen assembly.
						if (oldFilePath.Length == 0) ChooseTypeName();
					}
			}
		}

		void llChooseTypeName_LinkClicked (object sender, LinkLabelLinkClickedEventArgs e)
		{
			ChooseTypeName();
		}

		void ChooseTypeName()
		{
			// The type listing reads its assembly path from _cxInfo.CustomTypeInfo, so the current
			// text has to be written there first.
			UpdateRepository(_cxInfo);

			if (!VerifyAssemblyRequirements())
				return;

			string[] typeNames;
			try
			{
				var cancel = new CancellationTokenSource();
				var task = GetCustomTypeNamesAsync ("Microsoft.EntityFrameworkCore.DbContext", cancel.Token);

				// Fast listings finish without a dialog. Otherwise a cancellable progress form is
				// shown, and closing it without OK abandons the choice.
				task.Wait (500);
				if (!task.IsCompletedSuccessfully)
				{
					using (var f = new WorkerForm(task, "Fetching types...", true, false, cancel, null))
						if (f.ShowDialog() != DialogResult.OK)
							return;
				}
				// Result rethrows a listing failure, which the catch below reports as an assembly
				// load error.
				typeNames =  task.Result;
			}
			catch (Exception ex)
			{
				EFCoreLog.Write (ex, "");
				MessageBox.Show("Cannot load assembly: " + ex.Expand());
				return;
			}

			var selectedTypeName = (string)Dialogs.PickFromList (txtAssemblyPath.Text.Trim(), typeNames.Cast<object>().ToArray());
			if (selectedTypeName != null)
				txtTypeName.Text = selectedTypeName;
		}

		void llChooseAppConfigPath_LinkClicked (object sender, LinkLabelLinkClickedEventArgs e)
		{
			using (var ofd = new OpenFileDialog { Title = "Choose JSON configuration file" })
			{
				var oldFilePath = txtAppConfigPath.Text.Trim();
				if (oldFilePath.Length > 0) ofd.FileName = oldFilePath;
				else
				{
					try
					{
						// With no earlier config path, the file dialog starts in the assembly's
						// folder. Invalid path text is ignored here.
						var assemblyDir = Path.GetDirectoryName (txtAssemblyPath.Text.Trim());
						if (Directory.Exists (assemblyDir))
							ofd.InitialDirectory = assemblyDir;
					}
					catch {}
				}

				ofd.DefaultExt = ".json";
				ofd.Filter = "JSON configuration files|*.json";
				if (ofd.ShowDialog() == DialogResult.OK) 
				if (ofd.FileName != oldFilePath)
					txtAppConfigPath.Text = ofd.FileName;
			}
		}

		async void btnTest_Click (object sender, EventArgs e)
		{
			if (!VerifyAssemblyRequirements())
				return;

			UpdateRepository(_cxInfo);
			btnTest.Text = "Testing...";
			btnTest.Enabled = false;

			string [] loadedAssemblies = new string[0];
			string error;
			try
			{
				// The connection test runs on the thread pool, so the dialog stays responsive. The
				// form may be closed before it returns.
				error = await Task.Run (() => LINQPad.Extensibility.DataContext.DataContextDriver.TestConnection(_cxInfo, out loadedAssemblies));
			}
			catch(Exception ex)
			{
				error = ex.GetBaseException().Message;
			}
			finally
			{
				// Button text and state are restored only if the form still exists.
				if (!IsDisposed)
				{
					btnTest.Text = "&Test";
					btnTest.Enabled = true;
				}
			}

			if (IsDisposed)
				return;
			
			if (error == null)
			{
				// A null error means success. Only the loaded assemblies whose names contain
				// "EntityFramework" are listed.
				MessageBox.Show("Successful. The following EF assemblies will be used:\r\n\r\n" + string.Join ("\r\n", loadedAssemblies.Where (ef => ef.Contains ("EntityFramework"))), "LINQPad", 
				                MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			else
			{
				MessageBox.Show(@"Error Testing Custom EF Core Connection: " + error, @"LINQPad",MessageBoxButtons.OK,MessageBoxIcon.Error);
			}
		}

		async void FlashControl (Control c)
		{
			// Four disable/enable cycles at 200 ms each, about 1.6 seconds in all, ending early if
			// the control is disposed.
			for (var i = 0; i < 4; i++)
			{
				await Task.Delay(200);
				if (c.IsDisposed) return;
				c.Enabled = false;
				await Task.Delay(200);
				if (c.IsDisposed) return;
				c.Enabled = true;
			}
		}

		Task<string[]> GetCustomTypeNamesAsync (string contextTypeName, CancellationToken cancelToken) =>
			_cxInfo.CustomTypeInfo.GetCustomTypesInAssemblyAsync (contextTypeName, cancelToken);

		bool VerifyAssemblyRequirements()
		{
			var requirementsError = GetAssemblyRequirementsError();
			if (requirementsError == null)
				return true;

			MessageBox.Show (requirementsError, "LINQPad EF Core Connection", MessageBoxButtons.OK, MessageBoxIcon.Error);
			// Warnings are shown but allow the action to go on, while errors block it.
			// GetAssemblyRequirementsError adds the "Error: " prefix that keeps the two apart.
			return requirementsError.StartsWith ("Warning");
		}

		string GetAssemblyRequirementsError()
		{
			var requirementsError = RequirementChecker.GetAssemblyRequirementsError(_cxInfo);
			if (requirementsError != null && !requirementsError.StartsWith ("Warning"))
				requirementsError = "Error: " + requirementsError;
			return requirementsError;
		}

		void llHelp_Click (object sender, EventArgs e)
		{
			Process.Start (new ProcessStartInfo ("https://docs.example/GetFile.aspx?SampleDbContext.cs") { UseShellExecute = true });
		}
		
		protected override void Dispose (bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			// The file watcher is disposed whatever the disposing flag is.
			_watcher?.Dispose();
			base.Dispose (disposing);
		}

		/// <summary>
		/// Builds the control tree. Top-docked controls are docked in reverse order of adding, so
		/// panCustomDC, which is added last, appears at the top. btnOK's DialogResult closes the
		/// dialog through OnClosing.
		/// </summary>
		void InitializeComponent()
		{
			this.panOKCancel = new Panel();
			this.chkRemember = new CheckBox();
			this.btnTest = new ButtonEx();
			this.panel5 = new Panel();
			this.btnOK = new ButtonEx();
			this.panel4 = new Panel();
			this.btnCancel = new ButtonEx();
			this.panel1 = new Panel();
			this.chkProduction = new CheckBox();
			this.panCustomDC = new TableLayoutPanel();
			this.label2 = new Label();
			this.lblCustomTypeName = new Label();
			this.txtAssemblyPath = new TextBox();
			this.txtTypeName = new TextBox();
			this.llBrowseAssembly = new LinkLabel();
			this.llChooseTypeName = new LinkLabel();
			this.lblTypeMessage = new Label();
			this.groupBox1 = new GroupBoxEx();
			this.panStringCtor = new Panel();
			this.grpConnectionString = new GroupBoxEx();
			this.txtCxString = new TextBox();
			this.chkEncryptCustomCxString = new CheckBox();
			this.rbStringConstructor = new RadioButtonEx();
			this.panDbContextOptionsCxStringContainer = new Panel();
			this.panProvider = new TableLayoutPanel();
			this.cboProvider = new ComboBoxEx();
			this.lblProvider = new Label();
			this.rbDbContextOptions = new RadioButtonEx();
			this.panAppConfigWarning = new FlowLayoutPanel();
			this.rbParameterlessConstructor = new RadioButtonEx();
			this.llHelp = new LinkLabel();
			this.tableLayoutPanel1 = new TableLayoutPanel();
			this.txtCxName = new TextBox();
			this.label1 = new Label();
			this.label5 = new Label();
			this.txtAppConfigPath = new TextBox();
			this.llChooseAppConfigPath = new LinkLabel();
			this.lblRestore = new Label();
			this.panParameterlessCtor = new TableLayoutPanel();
			this.panOKCancel.SuspendLayout();
			this.panel1.SuspendLayout();
			this.panCustomDC.SuspendLayout();
			this.groupBox1.SuspendLayout();
			this.panStringCtor.SuspendLayout();
			this.grpConnectionString.SuspendLayout();
			this.panProvider.SuspendLayout();
			this.panAppConfigWarning.SuspendLayout();
			this.tableLayoutPanel1.SuspendLayout();
			this.panParameterlessCtor.SuspendLayout();
			this.SuspendLayout();
			// 
			// panOKCancel
			// 
			this.panOKCancel.Controls.Add(this.chkRemember);
			this.panOKCancel.Controls.Add(this.btnTest);
			this.panOKCancel.Controls.Add(this.panel5);
			this.panOKCancel.Controls.Add(this.btnOK);
			this.panOKCancel.Controls.Add(this.panel4);
			this.panOKCancel.Controls.Add(this.btnCancel);
			this.panOKCancel.Dock = DockStyle.Top;
			this.panOKCancel.Location = new Point(16, 1047);
			this.panOKCancel.Margin = new Padding(6, 7, 6, 0);
			this.panOKCancel.Name = "panOKCancel";
			this.panOKCancel.Size = new Size(1101, 41);
			this.panOKCancel.TabIndex = 4;
			// 
			// chkRemember
			// 
			this.chkRemember.AutoSize = true;
			this.chkRemember.Location = new Point(0, 0);
			this.chkRemember.Margin = new Padding(5, 4, 5, 4);
			this.chkRemember.Name = "chkRemember";
			this.chkRemember.Size = new Size(268, 29);
			this.chkRemember.TabIndex = 7;
			this.chkRemember.Text = "&Remember this connection";
			this.chkRemember.UseVisualStyleBackColor = true;
			// 
			// btnTest
			// 
			this.btnTest.Dock = DockStyle.Right;
			this.btnTest.Location = new Point(681, 0);
			this.btnTest.Margin = new Padding(5, 4, 5, 4);
			this.btnTest.Name = "btnTest";
			this.btnTest.Size = new Size(134, 41);
			this.btnTest.TabIndex = 0;
			this.btnTest.Text = "&Test";
			this.btnTest.UseVisualStyleBackColor = true;
			this.btnTest.Click += new EventHandler(this.btnTest_Click);
			// 
			// panel5
			// 
			this.panel5.Dock = DockStyle.Right;
			this.panel5.Location = new Point(815, 0);
			this.panel5.Margin = new Padding(6, 7, 6, 7);
			this.panel5.Name = "panel5";
			this.panel5.Size = new Size(9, 41);
			this.panel5.TabIndex = 2;
			// 
			// btnOK
			// 
			this.btnOK.DialogResult = DialogResult.OK;
			this.btnOK.Dock = DockStyle.Right;
			this.btnOK.Location = new Point(824, 0);
			this.btnOK.Margin = new Padding(5, 4, 5, 4);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new Size(134, 41);
			this.btnOK.TabIndex = 1;
			this.btnOK.Text = "OK";
			this.btnOK.UseVisualStyleBackColor = true;
			// 
			// panel4
			// 
			this.panel4.Dock = DockStyle.Right;
			this.panel4.Location = new Point(958, 0);
			this.panel4.Margin = new Padding(6, 7, 6, 7);
			this.panel4.Name = "panel4";
			this.panel4.Size = new Size(9, 41);
			this.panel4.TabIndex = 2;
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = DialogResult.Cancel;
			this.btnCancel.Dock = DockStyle.Right;
			this.btnCancel.Location = new Point(967, 0);
			this.btnCancel.Margin = new Padding(5, 4, 5, 4);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new Size(134, 41);
			this.btnCancel.TabIndex = 2;
			this.btnCancel.Text = "Cancel";
			this.btnCancel.UseVisualStyleBackColor = true;
			// 
			// panel1
			// 
			this.panel1.AutoSize = true;
			this.panel1.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			this.panel1.Controls.Add(this.chkProduction);
			this.panel1.Dock = DockStyle.Top;
			this.panel1.Location = new Point(16, 1018);
			this.panel1.Margin = new Padding(5, 4, 5, 4);
			this.panel1.Name = "panel1";
			this.panel1.Size = new Size(1101, 29);
			this.panel1.TabIndex = 3;
			// 
			// chkProduction
			// 
			this.chkProduction.AutoSize = true;
			this.chkProduction.Location = new Point(0, 0);
			this.chkProduction.Margin = new Padding(5, 7, 5, 0);
			this.chkProduction.Name = "chkProduction";
			this.chkProduction.Size = new Size(217, 29);
			this.chkProduction.TabIndex = 7;
			this.chkProduction.Text = "Production database";
			this.chkProduction.UseVisualStyleBackColor = true;
			// 
			// panCustomDC
			// 
			this.panCustomDC.AutoSize = true;
			this.panCustomDC.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			this.panCustomDC.ColumnCount = 2;
			this.panCustomDC.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
			this.panCustomDC.ColumnStyles.Add(new ColumnStyle());
			this.panCustomDC.Controls.Add(this.label2, 0, 0);
			this.panCustomDC.Controls.Add(this.lblCustomTypeName, 0, 2);
			this.panCustomDC.Controls.Add(this.txtAssemblyPath, 0, 1);
			this.panCustomDC.Controls.Add(this.txtTypeName, 0, 3);
			this.panCustomDC.Controls.Add(this.llBrowseAssembly, 1, 0);
			this.panCustomDC.Controls.Add(this.llChooseTypeName, 1, 2);
			this.panCustomDC.Controls.Add(this.lblTypeMessage, 0, 4);
			this.panCustomDC.Dock = DockStyle.Top;
			this.panCustomDC.Location = new Point(16, 14);
			this.panCustomDC.Margin = new Padding(5, 4, 5, 4);
			this.panCustomDC.Name = "panCustomDC";
			this.panCustomDC.Padding = new Padding(0, 0, 0, 10);
			this.panCustomDC.RowCount = 5;
			this.panCustomDC.RowStyles.Add(new RowStyle());
			this.panCustomDC.RowStyles.Add(new RowStyle());
			this.panCustomDC.RowStyles.Add(new RowStyle());
			this.panCustomDC.RowStyles.Add(new RowStyle());
			this.panCustomDC.RowStyles.Add(new RowStyle());
			this.panCustomDC.Size = new Size(1101, 176);
			this.panCustomDC.TabIndex = 0;
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new Point(0, 0);
			this.label2.Margin = new Padding(0, 0, 5, 0);
			this.label2.Name = "label2";
			this.label2.Size = new Size(237, 25);
			this.label2.TabIndex = 0;
			this.label2.Text = "Pat&h to Custom Assembly";
			// 
			// lblCustomTypeName
			// 
			this.lblCustomTypeName.AutoSize = true;
			this.lblCustomTypeName.Location = new Point(0, 67);
			this.lblCustomTypeName.Margin = new Padding(0, 0, 5, 0);
			this.lblCustomTypeName.Name = "lblCustomTypeName";
			this.lblCustomTypeName.Size = new Size(330, 25);
			this.lblCustomTypeName.TabIndex = 3;
			this.lblCustomTypeName.Text = "&Full Type Name of Typed DbContext";
			// 
			// txtAssemblyPath
			// 
			this.txtAssemblyPath.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.panCustomDC.SetColumnSpan(this.txtAssemblyPath, 2);
			this.txtAssemblyPath.Location = new Point(2, 28);
			this.txtAssemblyPath.Margin = new Padding(2, 3, 0, 10);
			this.txtAssemblyPath.Name = "txtAssemblyPath";
			this.txtAssemblyPath.Size = new Size(1099, 29);
			this.txtAssemblyPath.TabIndex = 1;
			this.txtAssemblyPath.TextChanged += new EventHandler(this.txtAssemblyPath_TextChanged);
			// 
			// txtTypeName
			// 
			this.txtTypeName.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.panCustomDC.SetColumnSpan(this.txtTypeName, 2);
			this.txtTypeName.Location = new Point(2, 95);
			this.txtTypeName.Margin = new Padding(2, 3, 0, 10);
			this.txtTypeName.Name = "txtTypeName";
			this.txtTypeName.Size = new Size(1099, 29);
			this.txtTypeName.TabIndex = 4;
			this.txtTypeName.TextChanged += new EventHandler(this.txtTypeName_TextChanged);
			// 
			// llBrowseAssembly
			// 
			this.llBrowseAssembly.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.llBrowseAssembly.AutoSize = true;
			this.llBrowseAssembly.Location = new Point(1024, 0);
			this.llBrowseAssembly.Margin = new Padding(0);
			this.llBrowseAssembly.Name = "llBrowseAssembly";
			this.llBrowseAssembly.Size = new Size(77, 25);
			this.llBrowseAssembly.TabIndex = 2;
			this.llBrowseAssembly.TabStop = true;
			this.llBrowseAssembly.Text = "Browse";
			this.llBrowseAssembly.LinkClicked += new LinkLabelLinkClickedEventHandler(this.llBrowseAssembly_LinkClicked);
			// 
			// llChooseTypeName
			// 
			this.llChooseTypeName.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.llChooseTypeName.AutoSize = true;
			this.llChooseTypeName.Location = new Point(1020, 67);
			this.llChooseTypeName.Margin = new Padding(0);
			this.llChooseTypeName.Name = "llChooseTypeName";
			this.llChooseTypeName.Size = new Size(81, 25);
			this.llChooseTypeName.TabIndex = 5;
			this.llChooseTypeName.TabStop = true;
			this.llChooseTypeName.Text = "Choose";
			this.llChooseTypeName.LinkClicked += new LinkLabelLinkClickedEventHandler(this.llChooseTypeName_LinkClicked);
			// 
			// lblTypeMessage
			// 
			this.lblTypeMessage.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.lblTypeMessage.AutoSize = true;
			this.panCustomDC.SetColumnSpan(this.lblTypeMessage, 2);
			this.lblTypeMessage.ForeColor = Color.FromArgb(220, 30, 30);
			this.lblTypeMessage.Location = new Point(16, 134);
			this.lblTypeMessage.Margin = new Padding(16, 0, 16, 7);
			this.lblTypeMessage.Name = "lblTypeMessage";
			this.lblTypeMessage.Size = new Size(1069, 25);
			this.lblTypeMessage.TabIndex = 6;
			this.lblTypeMessage.Text = "      ";
			this.lblTypeMessage.Visible = false;
			// 
			// groupBox1
			// 
			this.groupBox1.AutoSize = true;
			this.groupBox1.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			this.groupBox1.Controls.Add(this.panStringCtor);
			this.groupBox1.Controls.Add(this.rbStringConstructor);
			this.groupBox1.Controls.Add(this.panDbContextOptionsCxStringContainer);
			this.groupBox1.Controls.Add(this.panProvider);
			this.groupBox1.Controls.Add(this.rbDbContextOptions);
			this.groupBox1.Controls.Add(this.panAppConfigWarning);
			this.groupBox1.Controls.Add(this.rbParameterlessConstructor);
			this.groupBox1.Controls.Add(this.llHelp);
			this.groupBox1.Dock = DockStyle.Top;
			this.groupBox1.Location = new Point(16, 190);
			this.groupBox1.Margin = new Padding(5, 4, 5, 4);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Padding = new Padding(25, 7, 16, 17);
			this.groupBox1.Size = new Size(1101, 714);
			this.groupBox1.TabIndex = 1;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "How should LINQPad instantiate your DbContext?";
			// 
			// panStringCtor
			// 
			this.panStringCtor.Controls.Add(this.grpConnectionString);
			this.panStringCtor.Dock = DockStyle.Top;
			this.panStringCtor.Location = new Point(25, 481);
			this.panStringCtor.Margin = new Padding(5, 4, 5, 4);
			this.panStringCtor.Name = "panStringCtor";
			this.panStringCtor.Padding = new Padding(31, 4, 0, 0);
			this.panStringCtor.Size = new Size(1060, 216);
			this.panStringCtor.TabIndex = 2;
			// 
			// grpConnectionString
			// 
			this.grpConnectionString.Controls.Add(this.txtCxString);
			this.grpConnectionString.Controls.Add(this.chkEncryptCustomCxString);
			this.grpConnectionString.Dock = DockStyle.Fill;
			this.grpConnectionString.Location = new Point(31, 4);
			this.grpConnectionString.Margin = new Padding(5, 4, 5, 4);
			this.grpConnectionString.Name = "grpConnectionString";
			this.grpConnectionString.Padding = new Padding(15, 8, 17, 6);
			this.grpConnectionString.Size = new Size(1029, 212);
			this.grpConnectionString.TabIndex = 0;
			this.grpConnectionString.TabStop = false;
			this.grpConnectionString.Text = "Please provide a value:";
			// 
			// txtCxString
			// 
			this.txtCxString.Dock = DockStyle.Fill;
			this.txtCxString.Location = new Point(15, 30);
			this.txtCxString.Margin = new Padding(5, 4, 5, 4);
			this.txtCxString.Multiline = true;
			this.txtCxString.Name = "txtCxString";
			this.txtCxString.ScrollBars = ScrollBars.Vertical;
			this.txtCxString.Size = new Size(997, 138);
			this.txtCxString.TabIndex = 0;
			this.txtCxString.TextChanged += new EventHandler(this.EnableControls);
			// 
			// chkEncryptCustomCxString
			// 
			this.chkEncryptCustomCxString.AutoSize = true;
			this.chkEncryptCustomCxString.Dock = DockStyle.Bottom;
			this.chkEncryptCustomCxString.Location = new Point(15, 168);
			this.chkEncryptCustomCxString.Margin = new Padding(5, 4, 5, 4);
			this.chkEncryptCustomCxString.Name = "chkEncryptCustomCxString";
			this.chkEncryptCustomCxString.Padding = new Padding(1, 7, 0, 2);
			this.chkEncryptCustomCxString.Size = new Size(997, 38);
			this.chkEncryptCustomCxString.TabIndex = 1;
			this.chkEncryptCustomCxString.Text = "Encrypt this string when saving connection details";
			this.chkEncryptCustomCxString.UseVisualStyleBackColor = true;
			// 
			// rbStringConstructor
			// 
			this.rbStringConstructor.AutoSize = true;
			this.rbStringConstructor.Dock = DockStyle.Top;
			this.rbStringConstructor.Location = new Point(25, 442);
			this.rbStringConstructor.Margin = new Padding(5, 4, 5, 4);
			this.rbStringConstructor.Name = "rbStringConstructor";
			this.rbStringConstructor.Padding = new Padding(0, 10, 0, 0);
			this.rbStringConstructor.Size = new Size(1060, 39);
			this.rbStringConstructor.TabIndex = 1;
			this.rbStringConstructor.TabStop = true;
			this.rbStringConstructor.Text = "Via a constructor that accepts a string";
			this.rbStringConstructor.UseVisualStyleBackColor = true;
			this.rbStringConstructor.Click += new EventHandler(this.EnableControls);
			// 
			// panDbContextOptionsCxStringContainer
			// 
			this.panDbContextOptionsCxStringContainer.Dock = DockStyle.Top;
			this.panDbContextOptionsCxStringContainer.Location = new Point(25, 249);
			this.panDbContextOptionsCxStringContainer.Name = "panDbContextOptionsCxStringContainer";
			this.panDbContextOptionsCxStringContainer.Padding = new Padding(31, 0, 0, 4);
			this.panDbContextOptionsCxStringContainer.Size = new Size(1060, 193);
			this.panDbContextOptionsCxStringContainer.TabIndex = 21;
			// 
			// panProvider
			// 
			this.panProvider.AutoSize = true;
			this.panProvider.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			this.panProvider.ColumnCount = 2;
			this.panProvider.ColumnStyles.Add(new ColumnStyle());
			this.panProvider.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
			this.panProvider.Controls.Add(this.lblProvider, 0, 0);
			this.panProvider.Controls.Add(this.cboProvider, 1, 0);
			this.panProvider.Dock = DockStyle.Top;
			this.panProvider.Location = new Point(25, 208);
			this.panProvider.Name = "panProvider";
			this.panProvider.Padding = new Padding(0, 3, 0, 3);
			this.panProvider.RowCount = 1;
			this.panProvider.RowStyles.Add(new RowStyle());
			this.panProvider.RowStyles.Add(new RowStyle(SizeType.Absolute, 35F));
			this.panProvider.Size = new Size(1060, 41);
			this.panProvider.TabIndex = 22;
			// 
			// lblProvider
			// 
			this.lblProvider.AutoSize = true;
			this.lblProvider.Name = "lblProvider";
			this.lblProvider.Padding = new Padding(22, 0, 0, 0);
			this.lblProvider.Anchor = AnchorStyles.Left;
			this.lblProvider.Text = "Provider:";
			// 
			// cboProvider
			// 
			this.cboProvider.Anchor = AnchorStyles.Left | AnchorStyles.Right;
			this.cboProvider.Name = "cboProvider";
			this.cboProvider.DropDownStyle = ComboBoxStyle.DropDownList;
			// 
			// rbDbContextOptions
			// 
			this.rbDbContextOptions.AutoSize = true;
			this.rbDbContextOptions.Dock = DockStyle.Top;
			this.rbDbContextOptions.Location = new Point(25, 169);
			this.rbDbContextOptions.Margin = new Padding(5, 4, 5, 4);
			this.rbDbContextOptions.Name = "rbDbContextOptions";
			this.rbDbContextOptions.Padding = new Padding(0, 10, 0, 0);
			this.rbDbContextOptions.Size = new Size(1060, 39);
			this.rbDbContextOptions.TabIndex = 20;
			this.rbDbContextOptions.TabStop = true;
			this.rbDbContextOptions.Text = "Via a constructor that accepts a DbContextOptions<DbContext>";
			this.rbDbContextOptions.UseVisualStyleBackColor = true;
			this.rbDbContextOptions.Click += new EventHandler(this.rbDbContextOptions_Click);
			// 
			// panAppConfigWarning
			// 
			this.panAppConfigWarning.AutoSize = true;
			this.panAppConfigWarning.Controls.Add(this.panParameterlessCtor);
			this.panAppConfigWarning.Dock = DockStyle.Top;
			this.panAppConfigWarning.Location = new Point(25, 93);
			this.panAppConfigWarning.Name = "panAppConfigWarning";
			this.panAppConfigWarning.Padding = new Padding(27, 0, 0, 0);
			this.panAppConfigWarning.Size = new Size(1060, 76);
			this.panAppConfigWarning.TabIndex = 19;
			// 
			// rbParameterlessConstructor
			// 
			this.rbParameterlessConstructor.AutoSize = true;
			this.rbParameterlessConstructor.Dock = DockStyle.Top;
			this.rbParameterlessConstructor.Location = new Point(25, 64);
			this.rbParameterlessConstructor.Margin = new Padding(5, 4, 5, 4);
			this.rbParameterlessConstructor.Name = "rbParameterlessConstructor";
			this.rbParameterlessConstructor.Size = new Size(1060, 29);
			this.rbParameterlessConstructor.TabIndex = 0;
			this.rbParameterlessConstructor.TabStop = true;
			this.rbParameterlessConstructor.Text = "Via a parameterless constructor";
			this.rbParameterlessConstructor.UseVisualStyleBackColor = true;
			this.rbParameterlessConstructor.Click += new EventHandler(this.rbParameterlessConstructor_Click);
			// 
			// llHelp
			// 
			this.llHelp.AutoSize = true;
			this.llHelp.Dock = DockStyle.Top;
			this.llHelp.Location = new Point(25, 29);
			this.llHelp.Name = "llHelp";
			this.llHelp.Padding = new Padding(0, 3, 0, 7);
			this.llHelp.Size = new Size(153, 35);
			this.llHelp.TabIndex = 23;
			this.llHelp.TabStop = true;
			this.llHelp.Text = "Help me choose";
			this.llHelp.Click += new EventHandler(this.llHelp_Click);
			// 
			// tableLayoutPanel1
			// 
			this.tableLayoutPanel1.AutoSize = true;
			this.tableLayoutPanel1.ColumnCount = 2;
			this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
			this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
			this.tableLayoutPanel1.Controls.Add(this.txtCxName, 0, 3);
			this.tableLayoutPanel1.Controls.Add(this.label1, 0, 2);
			this.tableLayoutPanel1.Controls.Add(this.lblRestore, 0, 6);
			this.tableLayoutPanel1.Dock = DockStyle.Top;
			this.tableLayoutPanel1.Location = new Point(16, 904);
			this.tableLayoutPanel1.Margin = new Padding(5, 4, 5, 4);
			this.tableLayoutPanel1.Name = "tableLayoutPanel1";
			this.tableLayoutPanel1.Padding = new Padding(0, 14, 0, 11);
			this.tableLayoutPanel1.RowCount = 7;
			this.tableLayoutPanel1.RowStyles.Add(new RowStyle());
			this.tableLayoutPanel1.RowStyles.Add(new RowStyle());
			this.tableLayoutPanel1.RowStyles.Add(new RowStyle());
			this.tableLayoutPanel1.RowStyles.Add(new RowStyle());
			this.tableLayoutPanel1.RowStyles.Add(new RowStyle());
			this.tableLayoutPanel1.RowStyles.Add(new RowStyle());
			this.tableLayoutPanel1.RowStyles.Add(new RowStyle());
			this.tableLayoutPanel1.Size = new Size(1101, 114);
			this.tableLayoutPanel1.TabIndex = 2;
			// 
			// txtCxName
			// 
			this.txtCxName.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.tableLayoutPanel1.SetColumnSpan(this.txtCxName, 2);
			this.txtCxName.Location = new Point(2, 42);
			this.txtCxName.Margin = new Padding(2, 3, 0, 7);
			this.txtCxName.Name = "txtCxName";
			this.txtCxName.Size = new Size(1099, 29);
			this.txtCxName.TabIndex = 4;
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new Point(0, 14);
			this.label1.Margin = new Padding(0, 0, 5, 0);
			this.label1.Name = "label1";
			this.label1.Size = new Size(384, 25);
			this.label1.TabIndex = 3;
			this.label1.Text = "Friendly &name for this connection (optional)";
			this.tableLayoutPanel1.SetColumnSpan(this.label1, 2);
			// 
			// label5
			// 
			this.label5.AutoSize = true;
			this.label5.Location = new Point(0, 3);
			this.label5.Margin = new Padding(0, 0, 5, 0);
			this.label5.Name = "label5";
			this.label5.Size = new Size(698, 25);
			this.label5.TabIndex = 0;
			this.label5.Text = "If your connection string lives in an appsettings.json file, specify a path to it here:";
			// 
			// txtAppConfigPath
			// 
			this.txtAppConfigPath.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.panParameterlessCtor.SetColumnSpan(this.txtAppConfigPath, 2);
			this.txtAppConfigPath.Location = new Point(2, 31);
			this.txtAppConfigPath.Margin = new Padding(2, 3, 0, 5);
			this.txtAppConfigPath.Name = "txtAppConfigPath";
			this.txtAppConfigPath.Size = new Size(1025, 29);
			this.txtAppConfigPath.TabIndex = 1;
			// 
			// llChooseAppConfigPath
			// 
			this.llChooseAppConfigPath.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.llChooseAppConfigPath.AutoSize = true;
			this.llChooseAppConfigPath.Location = new Point(946, 3);
			this.llChooseAppConfigPath.Margin = new Padding(0);
			this.llChooseAppConfigPath.Name = "llChooseAppConfigPath";
			this.llChooseAppConfigPath.Size = new Size(81, 25);
			this.llChooseAppConfigPath.TabIndex = 2;
			this.llChooseAppConfigPath.TabStop = true;
			this.llChooseAppConfigPath.Text = "Choose";
			this.llChooseAppConfigPath.LinkClicked += new LinkLabelLinkClickedEventHandler(this.llChooseAppConfigPath_LinkClicked);
			// 
			// lblRestore
			// 
			this.lblRestore.AutoSize = true;
			this.lblRestore.Location = new Point(3, 78);
			this.lblRestore.Name = "lblRestore";
			this.lblRestore.Size = new Size(22, 25);
			this.lblRestore.TabIndex = 6;
			this.lblRestore.Text = "  ";
			this.lblRestore.Visible = false;
			// 
			// panParameterlessCtor
			// 
			this.panParameterlessCtor.AutoSize = true;
			this.panParameterlessCtor.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			this.panParameterlessCtor.ColumnCount = 2;
			this.panParameterlessCtor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
			this.panParameterlessCtor.ColumnStyles.Add(new ColumnStyle());
			this.panParameterlessCtor.Controls.Add(this.label5, 0, 0);
			this.panParameterlessCtor.Controls.Add(this.llChooseAppConfigPath, 1, 0);
			this.panParameterlessCtor.Controls.Add(this.txtAppConfigPath, 0, 1);
			this.panParameterlessCtor.Location = new Point(30, 3);
			this.panParameterlessCtor.Name = "panParameterlessCtor";
			this.panParameterlessCtor.Padding = new Padding(0, 3, 0, 0);
			this.panParameterlessCtor.RowCount = 2;
			this.panParameterlessCtor.RowStyles.Add(new RowStyle());
			this.panParameterlessCtor.RowStyles.Add(new RowStyle());
			this.panParameterlessCtor.Size = new Size(1027, 70);
			this.panParameterlessCtor.TabIndex = 1;
			// 
			// DbContextCxForm
			// 
			this.AutoScaleDimensions = new SizeF(11F, 24F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new Size(1000, 1239);
			this.Controls.Add(this.panOKCancel);
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.tableLayoutPanel1);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.panCustomDC);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.Margin = new Padding(5, 6, 5, 6);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "DbContextCxForm";
			this.Padding = new Padding(16, 14, 16, 14);
			this.ShowInTaskbar = true;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "Entity Framework DbContext Connection";
			this.panOKCancel.ResumeLayout(false);
			this.panOKCancel.PerformLayout();
			this.panel1.ResumeLayout(false);
			this.panel1.PerformLayout();
			this.panCustomDC.ResumeLayout(false);
			this.panCustomDC.PerformLayout();
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.panStringCtor.ResumeLayout(false);
			this.grpConnectionString.ResumeLayout(false);
			this.grpConnectionString.PerformLayout();
			this.panProvider.ResumeLayout(false);
			this.panProvider.PerformLayout();
			this.panAppConfigWarning.ResumeLayout(false);
			this.panAppConfigWarning.PerformLayout();
			this.tableLayoutPanel1.ResumeLayout(false);
			this.tableLayoutPanel1.PerformLayout();
			this.panParameterlessCtor.ResumeLayout(false);
			this.panParameterlessCtor.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
