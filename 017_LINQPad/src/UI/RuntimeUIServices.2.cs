/*
 * Implements the runtime UI services on top of WinForms. These show WinForms and Avalonia controls
 * in output panels, run the message loop, show dialogs and web pages, and syntax-colour text.
 * Avalonia support uses reflection and dynamic access only, so no compile-time reference to
 * Avalonia is needed. GetAssembly, FindType and DumpAvaloniaSampleLink share one convention: on
 * failure they dump a metatext explanation to the output and return null, and the caller then
 * returns false.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using System.Windows.Forms;
using QuaneniaSoftware.Drawing;
using QuaneniaSoftware.SyntaxEditor;
using Hyperlinq;
using LINQPad.ExecutionModel;
using LINQPad.Extensibility.DataContext;
using LINQPad.NuGetInterop;
using LINQPad.Properties;
using LINQPad.SyntaxVisualizer;
using LINQPad.Uncapsulator;
using LINQPad.UI.Lexers;
using Microsoft.CSharp.RuntimeBinder;
using NuGet.Versioning;

namespace LINQPad.UI {
	class RuntimeUIServices : IRuntimeUIServices {
		/// <summary>
		/// A Form opens as its own window and any other Control goes into an output panel.
		/// Non-controls are tried as Avalonia controls. A false result means the object was not
		/// handled here.
		/// </summary>
		public bool DisplayControl(object potentialControl, string description)
		{
			if (potentialControl is Control control)
			{
				if (potentialControl is Form form)
					form.Show();
				else
					PanelManager.DisplayControl(control, description ?? "WinForms");
				
				return true;
			}
			
			if (DisplayAvaloniaControl(potentialControl, description))
				return true;
			
			return false;
		}

		bool DisplayAvaloniaControl (object potentialControl, string description)
		{
			// Without a UserLoadContext that can resolve Avalonia.Controls, the method returns
			// false silently. Ordinary objects therefore never produce Avalonia error messages.
			if (!(Util.AssemblyLoadContext is UserLoadContext loadContext) || !loadContext.ProbingSet.RuntimePathsBySimpleName.ContainsKey("Avalonia.Controls"))
				return false;

			var isWindow = false;
			var ctrlType = potentialControl.GetType();

			// Matches base types by full name, starting at the most derived type. For `class MyWin
			// : Avalonia.Controls.Window`, the first pass checks MyWin and the second matches
			// Window, setting isWindow. Reaching object means the type is not an Avalonia control.
			while (true)
			{
				if (ctrlType == typeof(object))
					return false;
				
				if ((isWindow = ctrlType.FullName == "Avalonia.Controls.Window"))
					break;

				if (ctrlType.FullName == "Avalonia.Controls.Control")
					break;
			
				ctrlType = ctrlType.BaseType;
			}

			// Loads Avalonia.Controls through the same load context as user code, so the
			// Application type found below is the one user code initialized.
			var avaloniaAsm = Util.Try (() => Util.AssemblyLoadContext.LoadFromAssemblyName (new AssemblyName ("Avalonia.Controls")), null, false);

			if (avaloniaAsm == null)
				return false;

			var interopAsm = GetAssembly("Avalonia.Win32.Interoperability");

			if (interopAsm == null)
				return false;

			var hostType = FindType(interopAsm, "Avalonia.Win32.Interoperability.WinFormsAvaloniaControlHost");

			if (hostType == null)
				return false;

			var appType = FindType(avaloniaAsm, "Avalonia.Application");

			if (appType == null)
				return false;
			
			object appInst = null;

			try
			{
				// Reads the static Application.Current dynamically. A null result means the user
				// never started an Avalonia application.
				appInst = TypeUncapsulator.Uncapsulate (appType).Current.ToObject();
			}
			catch (Exception ex)
			{
				Util.Metatext ("Cannot render Avalonia control - " + ex.GetBaseException().Message).Dump();
				return false;
			}

			if (appInst == null)
			{
				Util.Metatext ("Cannot render Avalonia control - Avalonia application has not been initialized.").Dump();
				DumpAvaloniaSampleLink();
				return false;
			}

			// Windows are shown as top-level Avalonia windows through a dynamic Show() call. They
			// are not hosted in a panel.
			if (isWindow)
			{
				try
				{
					potentialControl.Uncapsulate(false, false).Show();
				}
				catch (Exception ex)
				{
					Util.Metatext ("Cannot show Avalonia Window: " + ex.GetBaseException().Message).Dump();
					return false;
				}

				return true;
			}

			Control winFormsController = null;
			
			try
			{
				// `as Control` yields null if the host type is not a WinForms Control. That case
				// is reported below.
				winFormsController = Activator.CreateInstance (hostType) as Control;
			}
			catch (Exception ex)
			{
				Util.Metatext ($"Cannot render Avalonia control: cannot instantiate {hostType} - {ex.GetBaseException().Message}")
					.Dump();
				return false;
			}
			
			if (winFormsController == null)
			{
				Util.Metatext ($"Cannot render Avalonia control: cannot instantiate {hostType}").Dump();
				return false;
			}

			winFormsController.Dock = DockStyle.Fill;

			try
			{
				// Content is assigned dynamically because the host type is only known at run time.
				winFormsController.Uncapsulate(false, false).Content = potentialControl;
			}
			catch (Exception ex)
			{
				Util.Metatext ("Cannot render Avalonia control: cannot assign control to WinFormsAvaloniaControlHost.Content - " +
				 	ex.GetBaseException().Message).Dump();
				return false;
			}
			
			PanelManager.DisplayControl(winFormsController, description ?? "Avalonia");
			return true;
		}

		public bool DisplayInGrid(object obj, GridOptions options) 
		{ 
			// Always reports the object as handled.
			ExplorerGrid.Display(obj, options);
			return true;
		}

		public bool DumpWpfElement(object element, string heading) 
			=> WpfServices.DumpWpfElement(element, heading);

		public bool DumpSpecial(object special, string heading)
		{
			if (special is IDataflowBlock da)
			{
				// Automated runs dump the block's ToString() instead of the live dataflow view.
				// Objects that are not dataflow blocks return false.
				if (Settings.IsAutomated)
				{
					special.ToString().Dump(heading);
					return true;
				}

				return DataflowBridge.Dump(da, heading);
			}
			return false;
		}

		public void RunApplication (IPluginForm form, ThreadExceptionEventHandler onError, EventHandler onIdle)
		{
			// The handlers stay attached only for the lifetime of this message loop. The finally
			// block detaches them, so repeated runs don't stack handlers.
			Application.ThreadException += onError;
			Application.Idle += onIdle;

			try
			{
				Application.Run ((Form) form);
			}
			finally
			{
				Application.ThreadException -= onError;
				Application.Idle -= onIdle;
			}
		}
		
		public void ExitApplication() => Application.Exit();
		public void ShutdownCurrentDispatcher() => WpfServices.ShutdownCurrentDispatcher();
		public SynchronizationContext CreateSynchronizationContext() => new WindowsFormsSynchronizationContext();

		public string GetRunningNetCoreDesktopVersion()
		{
			// For .NET Core, take the version number of Microsoft.WindowsDesktop.App.Runtime (shared component) - the directory name of System.Windows.Forms.dll.
			var dllPath = typeof(Form).Assembly.Location;
			// Appending a separator makes DirectoryInfo.Name return the folder that holds
			// System.Windows.Forms.dll. The result is kept only if that name parses as a NuGet
			// version; otherwise null is returned.
			var sharedCompDir = new DirectoryInfo (Path.GetDirectoryName (dllPath) + Path.DirectorySeparatorChar).Name;

			// Make sure it's a version number
			return NuGetVersion.TryParse (sharedCompDir, out _) ? sharedCompDir : null;
		}
		
		public object PickFromList (string windowTitle, object[] items)
		{
			// Returns null when the dialog is cancelled. The picker is disposed either way.
			using var picker = new ListPicker<object> (items);
			picker.Text = windowTitle;
			return picker.ShowDialog() == DialogResult.OK ? picker.SelectedItem : null;
		}

		public string ShowOpenFileDialog(string path)
		{
			var ofd = new OpenFileDialog() { FileName = path };

			// The dialog is owned by the host process's main window. Only the raw handle outlives
			// the disposed Process object.
			using var p = System.Diagnostics.Process.GetProcessById(Util.HostProcessID);
			var winWrapper = new WinHandle(p.MainWindowHandle);

			if (ofd.ShowDialog(winWrapper) != DialogResult.OK)
				return null;

			return ofd.FileName;
		}

		/// <summary>
		/// Returns false whenever ToString() could touch a control from a thread that does not own
		/// it.
		/// </summary>
		public bool IsToStringToSafeOnDebuggerThread (object obj, bool isBespokeThread)
		{
			// Don't call ToString() on WinForms controls that require synchronization
			if (obj is Control c && (isBespokeThread || c.InvokeRequired))
				return false;

			// The same thing in case the user did .Handle on a control
			if (obj is Control.ControlAccessibleObject a && (isBespokeThread || a.Owner.InvokeRequired))
				return false;

			// The user is on a bespoke thread, don't call any custom ToString() that might also
			// do something thread unsafe
			if (obj is AccessibleObject && isBespokeThread)
				return false;

			return true;
		}

		/// <summary>
		/// Uses the host window as owner, so the box is parented to the host rather than to this
		/// process.
		/// </summary>
		public void MessageBox (string msg) => System.Windows.Forms.MessageBox.Show (new WinHandle (Util.HostWindowHandle), msg, "LINQPad", MessageBoxButtons.OK, MessageBoxIcon.Warning);

		class WinHandle: IWin32Window
		{
			/// <summary>
			/// Wraps a bare window handle as an IWin32Window for WinForms owner parameters.
			/// </summary>
			IntPtr _handle;
			public WinHandle (IntPtr handle) => _handle = handle;
			public IntPtr Handle => _handle;
		}

		public object GetObservablePresenter<T> (IObservable<T> obs, string heading, bool toGrid, bool runOnRxScheduler, bool dump)
			=> LiveDumper.GetObservablePresenter (obs, heading, toGrid, runOnRxScheduler, dump);

		public object GetObservablePresenterUntyped (object obs, string heading, bool toGrid, bool runOnRxScheduler, bool dump)
			=> LiveDumper.GetObservablePresenterUntyped (obs, heading, toGrid, runOnRxScheduler, dump);

		public void DisplaySyntaxColoredText (SyntaxColoredText syntaxText, string panelTitle)
		{
			// Fire-and-forget: the display task is not awaited and its errors are discarded.
			PanelManager.DisplaySyntaxColoredTextAsync (syntaxText, panelTitle).IgnoreErrors();
		}
		
		public global::Hyperlinq.HElement SyntaxColorXml (string xml) 
			=> XmlSyntaxFormatter.SyntaxColorXml (xml);

		public global::Hyperlinq.HElement SyntaxColorJson (string json) 
			=> JsonSyntaxFormatter.SyntaxColorJson (json);

		public bool PromptForMissingNuGets (MissingNuGets missing, string entityName, bool checkFrameworkReferenceAssembliesToo, string[] runtimeVersions = null) 
			=> NuGetUIServices.PromptForMissingNuGets (missing, entityName, checkFrameworkReferenceAssembliesToo, runtimeVersions);

		public void OpenCustomWebBrowser (string uri) 
		{
			var browser = new WebBrowserEx { Dock = DockStyle.Fill };
            
			var f = new Form();
			
			// A primary screen narrower than 1000 pixels gets a maximized window. Otherwise the
			// form is 1000×720 and centred. The form is shown modelessly and is not disposed here.
			if (Screen.PrimaryScreen.WorkingArea.Width < 1000)
				f.WindowState = FormWindowState.Maximized;
			else
			{
				f.Width = 1000;
				f.Height = 720;
				f.StartPosition = FormStartPosition.CenterScreen;
			}
			
			f.Text = uri;
			f.Controls.Add(browser);
			// Builds the window icon from an embedded byte-array resource.
			f.Icon = new System.Drawing.Icon(new MemoryStream(Resources.LINQPad5));
			browser.Navigate(uri);
			f.Show();
		}

		public byte[] ImageToByteArray (object systemDrawingImage)
		{
			if (systemDrawingImage is System.Drawing.Image img)
			{
				// Encodes the image as PNG. Any non-Image input yields null.
				var ms = new MemoryStream();
				img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
				return ms.ToArray();
			}
				
			return null;
		}

		public void DisplayWebPageInOutput (string uriOrPath, string title)
		{
			// An empty or null address does nothing.
			if (string.IsNullOrEmpty (uriOrPath)) return;

			if (string.IsNullOrEmpty (title))
			{
				title = "Web Page";
				
				// Extract page title from URI
				try
				{
					var uri = new Uri (uriOrPath);
					
					if (uri.Segments.Any() && uri.Segments.Last().Length > 2) title = uri.Segments.Last();
					else if (uri.Host.Length > 2) title = uri.Host;
					else title = uri.ToString();
				}
				catch {}
			}

			var panel = new Panel();

			var browser  = new WebBrowser { Dock = DockStyle.Fill };
			// The toolbar starts hidden. The handler below shows it only once there is history to
			// navigate.
			var tools    = new ToolStripEx { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden, Visible = false, Padding = new Padding (0, 0, 0, 1) };
			var backButton = tools.Items.Add ("Back", RuntimeUIResources.Back, (a, b) => { if (browser.CanGoBack)    browser.GoBack();});
			var forwardButton = tools.Items.Add ("Forward", RuntimeUIResources.Forward, (a, b) => { if (browser.CanGoForward) browser.GoForward();});

			backButton.Margin = new Padding (2, 0, 0, 0);

			var eh = new EventHandler ((a,b) =>
			{
				backButton.Enabled    = browser.CanGoBack;
				forwardButton.Enabled = browser.CanGoForward;
				tools.Visible         = browser.CanGoBack || browser.CanGoForward;
			});
			
			browser.CanGoBackChanged    += eh;
			browser.CanGoForwardChanged += eh;

			// The browser is added before the toolbar, so the top-docked toolbar takes its strip
			// and the browser fills the remainder.
			panel.Controls.Add (browser);
			panel.Controls.Add (tools);

			browser.Navigate (uriOrPath);

			// The whole panel, with browser and toolbar, goes to the output under the computed
			// title.
			panel.Dump (title);
		}

		/// <summary>
		/// Treats the theme as dark when the system window background's brightness is below 0.40.
		/// </summary>
		public bool IsWindowsThemeDark => System.Drawing.SystemColors.Window.GetBrightness() < 0.40f;
		public bool IsHighContrast => SystemInformation.HighContrast;
		public object ToWindowsChart (LINQPadChart chart) => chart.ToWindowsChart();

		public void DumpSyntaxNode (object syntaxNode, string description) => PanelManager.DisplayControl (new SyntaxTreePanel (syntaxNode, null, null, null, null, null), description ?? "SyntaxNode");

		public float GetDefaultDPI()
		{
			// A zero window handle gives a Graphics for the screen, so this is the screen's
			// horizontal DPI.
			using (var graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
				return graphics.DpiX;
		}

		public string SyntaxColorText (string text, SyntaxLanguageStyle language)
		{
			var langName = language.ToString();
			
			// The language loader expects "VBDotNet" where the enum name is "VB".
			if (langName == "VB") langName += "DotNet";
			
			var d = new QuaneniaSoftware.SyntaxEditor.Document { Text = text };
			// A language value of 0 gets no language, so the text is exported uncoloured.
			if (language != 0) d.Language = DynamicLanguageLoader.GetDynamicLanguage (langName, Themer.Window.GetBrightness());
			
			var html = d.GetTextAsHtml (HtmlExportType.FontTag, LineTerminator.Html);
			// Wraps the exported HTML in a monospace block so it renders like the editor.
			return "<div style='font-family:Consolas, monospace; font-size:10pt'>" + html + "</div>";
		}
		
		public void ShowWorkerForm (Task task, string workingCaption, bool closeOnComplete, bool reportErrorsToUser, CancellationTokenSource cancelSource = null, Progress<int> progress = null, string customCancelText = null)
		{
			// Blocks until the modal worker form closes, then disposes it.
			using (var wf = new WorkerForm (task, workingCaption, closeOnComplete, reportErrorsToUser, cancelSource, progress))
			{
				if (!string.IsNullOrEmpty (customCancelText))
					wf.CancelText = customCancelText;
				
				wf.ShowDialog();
			}
		}

		internal static Assembly GetAssembly (string name)
		{
			// Returns the assembly if the user-code load context can load it. Otherwise it dumps
			// guidance on referencing the package plus a sample link, and returns null.
			var assembly = Util.Try (() => Util.AssemblyLoadContext.LoadFromAssemblyName (new AssemblyName (name)), null, false);

			if (assembly != null)
				return assembly;

			Util.Metatext ("You must reference package '" + name + "' in order to render Avalonia controls in LINQPad.").Dump();
			DumpAvaloniaSampleLink();
			return null;
		}

		internal static Type FindType (Assembly assembly, string typeName)
		{
			var type = assembly.GetType (typeName);

			// A missing type is reported to the output, and null is still returned to the caller.
			if (type == null)
				Util.Metatext ("Cannot render Avalonia control: Unable to obtain type " + typeName + " from assembly " + assembly.GetName().Name + ".").Dump();

			return type;
		}

		/// <summary>
		/// Dumps a clickable link that opens the bundled Avalonia sample, followed by explanatory
		/// text.
		/// </summary>
		internal static void DumpAvaloniaSampleLink()
			=> Util.HorizontalRun (true,
				new Hyperlinq (() => Util.OpenSample ("LINQPad Tutorial & Reference/All about Dump/Avalonia", false, false), "Click here"),
				Util.Metatext ("for an example on how to dump Avalonia controls that render in LINQPad.")).Dump();
	}
}
