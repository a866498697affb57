/*
 * Implements the runtime UI services that user code calls to show output and talk to the user.
 * Windows Forms controls go into output panels through PanelManager. Avalonia controls are reached
 * only by reflection and dynamic calls, so a missing package or an unstarted Avalonia application
 * prints a notice and returns false instead of throwing. Dataflow blocks, syntax nodes, charts and
 * web pages are passed to their own renderers, and dialogs, message boxes and clipboard calls are
 * wrapped here. Two static fields hold process-wide state: a flag so theming runs once, and a
 * lazily created queue for clipboard work on MTA threads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Threading;

using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using System.Xml.Linq;

using LINQPad.Extensibility.DataContext;
using LINQPad.ExecutionModel;
using NuGet.Versioning;

namespace LINQPad.UI;

class RuntimeUIServices : IRuntimeUIServices
{
	/// <summary>
	/// Returns true only when the object was shown. A Form opens as its own window, any other
	/// Windows Forms control goes into a panel titled by description or "WinForms", and anything
	/// else is tried as an Avalonia control. On Unix it always returns false.
	/// </summary>
	public bool DisplayControl (object potentialControl, string description)
	{
		if (GlobalConstants.IsUnix) return false;

		if (potentialControl is Control ctl)
		{
			// Form derives from Control, so this test sits inside the Control branch and keeps
			// forms from being embedded in a panel.
			if (potentialControl is Form form)
				form.Show ();
			else
				PanelManager.DisplayControl (ctl, description ?? "WinForms");
			return true;
		}
		else if (DisplayAvaloniaControl(potentialControl, description))
			return true;

		return false;
	}

	/// <summary>
	/// Returns false silently when Avalonia.Controls is not among the probed runtime paths, or when
	/// the object is neither an Avalonia Control nor a Window. Past that point, each failure dumps
	/// a notice before returning false.
	/// </summary>
	bool DisplayAvaloniaControl(object potentialControl, string description)
	{
		var aLoadContext = Util.AssemblyLoadContext as UserLoadContext;
		// Comparing with true makes a load context that is not a UserLoadContext (null here) count
		// the same as a missing entry.
		if (aLoadContext?.ProbingSet.RuntimePathsBySimpleName.ContainsKey("Avalonia.Controls") != true)
			return false;

		var isWindow = false;
		var type = potentialControl.GetType();
		// Base types are matched by full name because the Avalonia types are only known at run
		// time. Window is tested before Control on each level. For a class deriving directly from
		// Avalonia.Controls.Window, the first base step matches and isWindow becomes true.
		while (type != typeof(object))
		{
			if ((isWindow = type.FullName == "Avalonia.Controls.Window"))
				break;
			else if (type.FullName == "Avalonia.Controls.Control")
				break;

			type = type.BaseType;
		}

		// Reaching object means no Avalonia base type was found.
		if (type == typeof(object))
			return false;

		var avaloniaControlsAssembly = Util.Try(() => Util.AssemblyLoadContext.LoadFromAssemblyName(new AssemblyName("Avalonia.Controls")), (Assembly) null, false);
		if (avaloniaControlsAssembly == null)
			return false;

		// The Windows Forms host type lives in this separate package; RequireAssemblyReference
		// prints guidance when it is missing.
		var winFormsAssembly = RequireAssemblyReference("Avalonia.Win32.Interoperability");
		if (winFormsAssembly == null)
			return false;

		var winFormsAvaloniaControlHostType = ObtainType(winFormsAssembly, "Avalonia.Win32.Interoperability.WinFormsAvaloniaControlHost");
		if (winFormsAvaloniaControlHostType == null)
			return false;

		var applicationType = ObtainType(avaloniaControlsAssembly, "Avalonia.Application");
		if (applicationType == null)
			return false;

		object applicationInstance = null;
		try
		{
			// Reads the static Application.Current through a dynamic wrapper over the type; a null
			// result means Avalonia has not been started.
			applicationInstance = ((dynamic)Uncapsulator.TypeUncapsulator.Uncapsulate(applicationType)).Current.ToObject();
		}
		catch (Exception ex)
		{
			Util.Metatext("Cannot render Avalonia control - " + ex.GetBaseException().Message).Dump();
			return false;
		}

		if (applicationInstance == null)
		{
			Util.Metatext("Cannot render Avalonia control - Avalonia application has not been initialized.").Dump();
			DumpLearnMore();
			return false;
		}

		// Windows are shown on their own rather than hosted. This only happens after the
		// application check has passed.
		if (isWindow)
		{
			try
			{
				((dynamic)Uncapsulator.Extensions.Uncapsulate(potentialControl)).Show();
			}
			catch (Exception ex)
			{
				Util.Metatext("Cannot show Avalonia Window: " + ex.GetBaseException().Message).Dump();
				return false;
			}

			return true;
		}

		Control control = null;
		try
		{
			// The as cast gives null when the host does not derive from Windows Forms Control,
			// which the null check below reports.
			control = Activator.CreateInstance(winFormsAvaloniaControlHostType) as Control;
		}
		catch (Exception ex)
		{
			Util.Metatext($"Cannot render Avalonia control: cannot instantiate {winFormsAvaloniaControlHostType} - {ex.GetBaseException().Message}").Dump();
			return false;
		}

		if (control == null)
		{
			Util.Metatext($"Cannot render Avalonia control: cannot instantiate {winFormsAvaloniaControlHostType}").Dump();
			return false;
		}

		control.Dock = DockStyle.Fill;

		// Content is set dynamically because the host type is only known at run time.
		try
		{
			((dynamic)Uncapsulator.Extensions.Uncapsulate(control)).Content = potentialControl;
		}
		catch (Exception ex)
		{
			Util.Metatext("Cannot render Avalonia control: cannot assign control to WinFormsAvaloniaControlHost.Content - " + ex.GetBaseException().Message).Dump();
			return false;
		}

		PanelManager.DisplayControl(control, description ?? "Avalonia");
		return true;
	}

	/// <summary>
	/// Loads an assembly by simple name through the user load context. When no assembly comes back,
	/// it prints a notice asking for the package, followed by a link to the sample, and returns
	/// null.
	/// </summary>
	internal static Assembly RequireAssemblyReference(string name)
	{
		var asm = Util.Try(() => Util.AssemblyLoadContext.LoadFromAssemblyName(new AssemblyName(name)), (Assembly) null, false);
		if (asm != null)
			return asm;

		Util.Metatext($"You must reference package '{name}' in order to render Avalonia controls in LINQPad.").Dump();
		DumpLearnMore();
		return null;
	}
	/// <summary>
	/// Returns null when the type is absent and prints both the type and the assembly name; callers
	/// stop on null.
	/// </summary>
	internal static Type ObtainType(Assembly a, string typeName)
	{
		var type = a.GetType(typeName);
		if (type == null)
			Util.Metatext($"Cannot render Avalonia control: Unable to obtain type {typeName} from assembly {a.GetName().Name}.").Dump();
		return type;
	}
	/// <summary>
	/// Dumps one row holding a link that opens the Avalonia sample, followed by explanatory text.
	/// </summary>
	internal static void DumpLearnMore() => Util.HorizontalRun(true, new Hyperlinq(() => Util.OpenSample("LINQPad Tutorial & Reference/All about Dump/Avalonia", false), "Click here"), Util.Metatext("for an example on how to dump Avalonia controls that render in LINQPad.")).Dump();

	public bool DisplayInGrid (object obj, GridOptions options)
	{
		ExplorerGrid.Display (obj, options);
		return true;
	}

	public bool DumpWpfElement (object element, string heading) => WpfServices.DumpWpfElement (element, heading);

	public bool DumpSpecial (object special, string heading)
	{
		// IDataflowBlock is a marker interface indicating that something is an executable dataflow block, but doesn't in and of itself supply any
		//   of the methods associated with generalized data flow.  By asking for something to be IDataflowBlock, we'll still encounter things like
		//   BufferBlock<int>, WriteOnceBlock<string>, BroadcastBlock<object>, ActionBlock<bool>, but we won't accidentally encounter a
		//   Task<int>, which should be LINQPad.Displayed as normal.
		if (special is IDataflowBlock dataflowRenderable)
		{
			// Automated runs get only the ToString text, not the dataflow visual.
			if (Settings.IsAutomated)
			{
				special.ToString ().Dump (heading);
				return true;
			}
			else
				return DataflowBridge.Dump (dataflowRenderable, heading);
		}
		// False tells the caller that the object is not a dataflow block.
		return false;
	}

	/// <summary>
	/// Unwraps a LINQPadSynchronizationContext to its Host, then throws unless the context is a
	/// Windows Forms or WPF dispatcher one. The handlers are attached only while Application.Run is
	/// running, and the finally block removes them even if Run throws, so repeated calls do not
	/// stack handlers. The cast throws if the plugin form is not a Form.
	/// </summary>
	public void RunApplicationMessageLoop(ExecutionModel.IPluginForm form, ThreadExceptionEventHandler onError, EventHandler onExiting)
	{
		var context = SynchronizationContext.Current;
		if (context is LINQPadSynchronizationContext lpContext)
			context = lpContext.Host;
		if (context as WindowsFormsSynchronizationContext == null && context as DispatcherSynchronizationContext == null)
			throw new InvalidOperationException("Unexpected synchronization context: " + context?.GetType().FullName);

		Application.ThreadException += onError;
		Application.ApplicationExit += onExiting;
		try
		{
			Application.Run((Form)form);
		}
		finally
		{
			Application.ThreadException -= onError;
			Application.ApplicationExit -= onExiting;
		}
	}

	public void ExitApplication() => Application.Exit();

	public void ShutdownCurrentDispatcher() => WpfServices.ShutdownCurrentDispatcher();

	/// <summary>
	/// Returns the current context when it already belongs to Windows Forms or WPF. Otherwise it
	/// creates a Windows Forms context, which is returned but not installed as current.
	/// </summary>
	public SynchronizationContext CreateSynchronizationContext()
	{
		var syncContext = SynchronizationContext.Current;
		if (syncContext is WindowsFormsSynchronizationContext || syncContext is DispatcherSynchronizationContext)
			return SynchronizationContext.Current;
		else
			return new WindowsFormsSynchronizationContext();
	}

	public string GetRunningNetCoreDesktopVersion()
	{
		// Takes the folder that holds the core library and returns its name only when it parses as
		// a NuGet version; any other folder name gives null.
		var path = typeof(int).Assembly.Location;
		// The trailing separator makes DirectoryInfo treat the path as a directory, so Name is
		// that last folder.
		var dir = new DirectoryInfo(Path.GetDirectoryName(path) + Path.DirectorySeparatorChar).Name;
		if (NuGetVersion.TryParse(dir, out _))
			return dir;

		return null;
	}

	/// <summary>
	/// Set after the first InitTheme call so that ThemerX.Init runs once per process.
	/// </summary>
	static bool _themeInit;

	public object PickFromList(string windowTitle, object[] items)
	{
		var ddl = new ListPicker<object>(items, windowTitle, false);
		// Only a true dialog result yields the selection; cancel or a null result returns null.
		return ddl.ShowDialog(true) == true ? ddl.SelectedItem : null;
	}

	public string ShowOpenFileDialog(string path)
	{
		var ofd = new OpenFileDialog();
		ofd.FileName = path;
		WinHandle owner;
		// The dialog is owned by the host process's main window. The Process object is disposed,
		// but the handle value is kept.
		using (var proc = Process.GetProcessById(Util.HostProcessID))
			owner = new WinHandle(proc.MainWindowHandle);
		return ofd.ShowDialog(owner) == DialogResult.OK ? ofd.FileName : null;
	}

	/// <summary>
	/// Minimal IWin32Window, so a raw window handle can be passed as a dialog owner.
	/// </summary>
	class WinHandle : IWin32Window
	{
		IntPtr _handle;

		public WinHandle (IntPtr handle) => _handle = handle;
		public IntPtr Handle => _handle;
	}

	/// <summary>
	/// Windows Forms controls and their accessible objects are refused on a bespoke thread or when
	/// they would need Invoke. Any WPF DispatcherObject is always refused. Everything else is
	/// allowed.
	/// </summary>
	public bool IsToStringToSafeOnDebuggerThread (object obj, bool isBespokeThread)
	{
		if (obj is Control control && (isBespokeThread || control.InvokeRequired)) return false;
		if (obj is Control.ControlAccessibleObject cao2 && (isBespokeThread || cao2.Owner.InvokeRequired)) return false;
		if (obj is AccessibleObject && isBespokeThread) return false;
		if (obj is DispatcherObject) return false;

		return true;
	}

	public void MessageBox(string msg)
	{
		// On macOS outside the UI, and not under XPF, no dialog can be shown, so the message is
		// thrown as an exception instead.
		if (Program.InUI || GlobalConstants.IsMac == false || GlobalConstants.IsXPF)
			MessageBoxEx.Show(msg, MessageIcon.None);
		else
			throw new Exception(msg);
	}

	/// <summary>
	/// Returns the index of the chosen option, under the same UI condition as the overload above;
	/// otherwise it throws.
	/// </summary>
	public int MessageBox(string msg, string[] options, int? acceptButtonIndex = default, int? cancelButtonIndex = default)
	{
		if (Program.InUI || !GlobalConstants.IsMac || GlobalConstants.IsXPF)
			return MessageBoxEx.ShowForDriver(msg, options, acceptButtonIndex, cancelButtonIndex);

		throw new Exception("UI unavailable - cannot display MessageBox. Message='" + msg + "')");
	}

	public object GetObservablePresenter<T>(IObservable<T> obs, string heading, bool toGrid, bool runOnRxScheduler, bool dump)
	   => LiveDumper.GetObservablePresenter(obs, heading, toGrid, runOnRxScheduler, dump);

	public object GetObservablePresenterUntyped(object obs, string heading, bool toGrid, bool runOnRxScheduler, bool dump)
		=> LiveDumper.GetObservablePresenterUntyped(obs, heading, toGrid, runOnRxScheduler, dump);

	public void DisplaySyntaxColoredText(SyntaxColoredText syntaxText, string panelTitle)
		=> PanelManager.DisplaySyntaxColoredTextAsync(syntaxText, panelTitle).IgnoreErrors();

	public byte[] ImageToByteArray(object systemDrawingImage)
	{
		// Any System.Drawing image is encoded as PNG bytes; other objects give null.
		if (systemDrawingImage is System.Drawing.Image img)
		{
			var ms = new MemoryStream();
			img.Save(ms, ImageFormat.Png);
			return ms.ToArray();
		}
		return null;
	}

	public void DisplayWebPageInOutput(string uriOrPath, string title, string html = null)
	{
		var uri = string.IsNullOrEmpty(uriOrPath) ? null : new Uri(uriOrPath);
		// Does nothing when there is neither a URI nor HTML. When both are given, the URI is used
		// and the HTML is ignored.
		if (uri == null && String.IsNullOrEmpty(html)) return;

		if (String.IsNullOrEmpty(title))
		{
			title = "Web Page";
			if (uri != null)
			{
				try
				{
					// Segments of two characters or fewer are skipped. For a URI whose path ends
					// in "/", the last segment is "/" (length 1), so the host becomes the title.
					// If reading the parts throws, the title stays "Web Page".
					if (uri.Segments.Any() && uri.Segments.Last().Length > 2)
						title = uri.Segments.Last();
					else if (uri.Host.Length > 2)
						title = uri.Host;
					else
						title = uri.ToString();
				}
				catch { }
			}
		}

		// Existing local directories (not on macOS) and an MSIE engine setting use the Windows
		// Forms WebBrowser; everything else uses WebView2. An error in the directory check counts
		// as false.
		if ((!GlobalConstants.IsMac && uri != null && uri.IsFile && UtilCore.Try(() => Directory.Exists(uri.LocalPath), false, 1)) || Util.BrowserEngine.IsMSIE)
			ShowWebBrowser(uri, title, html);
		else
			ShowWebView2(uri, title, html);
	}

	/// <summary>
	/// Being async void, this returns to its caller before the page appears. Navigation needs the
	/// core initialized, so EnsureCoreWebView2Async comes first, and the control is added to a
	/// panel last.
	/// </summary>
	internal static async void ShowWebView2(Uri uri, string title, string html)
	{
		var browserArgs = Util.BrowserEngine.GetWebView2BrowserArguments();
		var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
				Util.BrowserEngine.GetWebView2ExecutableFolder(),
				Util.BrowserEngine.GetWebView2DataFolder(),
				browserArgs == null ? null : new Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions(browserArgs));

		var control = new Microsoft.Web.WebView2.WinForms.WebView2();

		await control.EnsureCoreWebView2Async(env);

		if (uri != null)
			control.Source = uri;
		else
			control.NavigateToString(html);

		PanelManager.DisplayControl(control, title);
	}

	/// <summary>
	/// Builds a browser with Back and Forward buttons on a toolbar that stays hidden until there is
	/// history to move through.
	/// </summary>
	internal static void ShowWebBrowser(Uri uri, string title, string html)
	{
		var panel = new Panel();
		var browser = new WebBrowser() { Dock = DockStyle.Fill };
		var tools = new ToolStrip() { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden, Visible = false, Padding = new Padding(0, 0, 0, 1) };
		var backButton = tools.Items.Add("Back", RuntimeUIResources.Back, (a, b) => { if (browser.CanGoBack) browser.GoBack(); });
		var forwardButton = tools.Items.Add("Forward", RuntimeUIResources.Forward, (a, b) => { if (browser.CanGoForward) browser.GoForward(); });
		backButton.Margin = new Padding(2, 0, 0, 0);
		// One handler serves both history events and keeps the buttons' enabled state and the
		// toolbar's visibility in step.
		EventHandler handle = (a, b) => { backButton.Enabled = browser.CanGoBack; forwardButton.Enabled = browser.CanGoForward; tools.Visible = browser.CanGoBack || browser.CanGoForward; };

		browser.CanGoBackChanged += handle;
		browser.CanGoForwardChanged += handle;

		// The Fill browser is added before the Top toolbar, so docking gives the toolbar the top
		// strip and the browser the rest.
		panel.Controls.Add(browser);
		panel.Controls.Add(tools);

		if (uri != null)
			browser.Navigate(uri);
		else
			browser.DocumentText = html;

		panel.Dump(title);
	}

	public bool IsHighContrast => System.Windows.SystemParameters.HighContrast;

	public object ToWindowsChart(LINQPadChart chart)
		=> GlobalConstants.IsMac ? "ToWindowsChart is not supported on macOS. Use ToEChart() instead." : chart.ToWindowsChart();

	public void DumpChartInline(LINQPadChart chart, string heading, int? width, int? height) =>
		chart.ToBitmap(width.GetValueOrDefault(), height.GetValueOrDefault()).Dump(heading);

	/// <summary>
	/// On Unix it prints a notice instead. Otherwise it runs on the server's message-loop thread
	/// when a server exists, or on the current thread.
	/// </summary>
	public void DumpSyntaxNode(object syntaxNode, string description)
	{
		if (GlobalConstants.IsUnix)
		{
			"The DumpSyntaxNode and DumpSyntaxTree extension methods are not yet supported.".Dump();
			return;
		}

		var server = Server.CurrentServer;
		if (server != null)
			server.RunOnMessageLoopThread(runSyntaxDump);
		else
			runSyntaxDump();

		void runSyntaxDump()
		{
			// InitQuanenia runs before the syntax control is created.
			PanelManager.InitQuanenia();

			var control = new SyntaxVisualizer.SyntaxTreeRuntimeContainer(() => new SyntaxVisualizer.SyntaxTreeControl(syntaxNode).WithMargin(-1, -1, -1, -1));
			PanelManager.DisplayWpfElement(control, description ?? "SyntaxNode");

			// Each dump subscribes its own theme handler, which rebuilds the control only while it
			// is still parented and loaded.
			Server.ThemeChangedWeak += (s, e) =>
			{
				System.Windows.Application.Current?.Dispatcher?.Invoke(async () =>
				{
					// Waits 10 ms on the dispatcher before checking the control.
					await Task.Delay(10);
					if (control.Parent is not null && control.IsLoaded)
						control.Recreate();
				});
			};
		}
	}

	public float GetDefaultDPI()
	{
		// Unix returns a fixed 192. Windows reads the horizontal DPI of the desktop through a zero
		// window handle.
		if (GlobalConstants.IsUnix) return 192;

		using (var gr = Graphics.FromHwnd(IntPtr.Zero))
			return gr.DpiX;
	}

	public int GetDpiMode() => (int)Application.HighDpiMode;

	/// <summary>
	/// Creates and shows the worker window inside ShowDialogThreadSafe and returns the dialog
	/// result. The cancel caption is replaced only by non-empty text.
	/// </summary>
	public bool? ShowWorkerWindow(Task task, string workingCaption, bool closeOnComplete, Func<Exception, bool> reportErrorToUser = null, CancellationTokenSource cancelSource = null, Progress<int> progress = null, string customCancelText = null)
	{
		return WindowExtensions.ShowDialogThreadSafe(() =>
		{
			var ww = new WorkerWindow(task, workingCaption, closeOnComplete, reportErrorToUser, cancelSource, progress);
			if (!string.IsNullOrEmpty(customCancelText))
				ww.CancelText = customCancelText;
			return ww.ShowDialog(true);
		});
	}

	public void InitTheme(bool forceLight, bool remapBasicKeyboardShortcuts)
	{
		if (!_themeInit) ThemerX.Init(forceLight);
		_themeInit = true;

		// Runs only on macOS when remapping is requested. The non-short-circuit & still gives the
		// same result as &&.
		if (GlobalConstants.IsMac & remapBasicKeyboardShortcuts)
		{
			// Unless Control is mapped to Windows commands, Ctrl+A is taken from SelectAll and the
			// Control chords move to line start or end. Alt adds word-wise moves and Shift extends
			// the selection.
			if (!LocalUserOptions.Instance.MapControlKeyToWindowsCommands)
			{
				ApplicationCommands.SelectAll.InputGestures.Clear();
				EditingCommands.MoveToLineStart.InputGestures.Add(new KeyGesture(Key.A, ModifierKeys.Control));
				EditingCommands.MoveToLineEnd.InputGestures.Add(new KeyGesture(Key.E, ModifierKeys.Control));
				EditingCommands.MoveLeftByWord.InputGestures.Add(new KeyGesture(Key.B, ModifierKeys.Control | ModifierKeys.Alt));
				EditingCommands.MoveRightByWord.InputGestures.Add(new KeyGesture(Key.F, ModifierKeys.Control | ModifierKeys.Alt));
				EditingCommands.SelectToLineStart.InputGestures.Add(new KeyGesture(Key.A, ModifierKeys.Control | ModifierKeys.Shift));
				EditingCommands.SelectToLineEnd.InputGestures.Add(new KeyGesture(Key.E, ModifierKeys.Control | ModifierKeys.Shift));
				EditingCommands.SelectLeftByWord.InputGestures.Add(new KeyGesture(Key.B, ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Alt));
				EditingCommands.SelectRightByWord.InputGestures.Add(new KeyGesture(Key.F, ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Alt));
			}

			// These gestures add to the existing ones; Redo uses Shift+Z here.
			ApplicationCommands.Copy.InputGestures.Add(new KeyGesture(Key.C, ModifierKeys.Windows));
			ApplicationCommands.Cut.InputGestures.Add(new KeyGesture(Key.X, ModifierKeys.Windows));
			ApplicationCommands.Paste.InputGestures.Add(new KeyGesture(Key.V, ModifierKeys.Windows));
			ApplicationCommands.Undo.InputGestures.Add(new KeyGesture(Key.Z, ModifierKeys.Windows));
			ApplicationCommands.Redo.InputGestures.Add(new KeyGesture(Key.Z, ModifierKeys.Windows | ModifierKeys.Shift));
			ApplicationCommands.SelectAll.InputGestures.Add(new KeyGesture(Key.A, ModifierKeys.Windows));
			
			// The optional Option-key set uses Y for Redo instead.
			if (LocalUserOptions.Instance.MapOptionKeyToWindowsCommands)
			{
				ApplicationCommands.Cut.InputGestures.Add(new KeyGesture(Key.X, ModifierKeys.Alt));
				ApplicationCommands.Copy.InputGestures.Add(new KeyGesture(Key.C, ModifierKeys.Alt));
				ApplicationCommands.Paste.InputGestures.Add(new KeyGesture(Key.V, ModifierKeys.Alt));
				ApplicationCommands.Undo.InputGestures.Add(new KeyGesture(Key.Z, ModifierKeys.Alt));
				ApplicationCommands.Redo.InputGestures.Add(new KeyGesture(Key.Y, ModifierKeys.Alt));
				ApplicationCommands.SelectAll.InputGestures.Add(new KeyGesture(Key.A, ModifierKeys.Alt));
			}
			
			// Arrow keys with the Windows modifier go to line ends, and with Alt move by word;
			// Shift extends the selection.
			EditingCommands.MoveToLineStart.InputGestures.Add(new KeyGesture(Key.Left, ModifierKeys.Windows));
			EditingCommands.MoveToLineEnd.InputGestures.Add(new KeyGesture(Key.Right, ModifierKeys.Windows));
			EditingCommands.MoveLeftByWord.InputGestures.Add(new KeyGesture(Key.Left, ModifierKeys.Alt));
			EditingCommands.MoveRightByWord.InputGestures.Add(new KeyGesture(Key.Right, ModifierKeys.Alt));
			EditingCommands.SelectToLineStart.InputGestures.Add(new KeyGesture(Key.Left, ModifierKeys.Windows | ModifierKeys.Shift));
			EditingCommands.SelectToLineEnd.InputGestures.Add(new KeyGesture(Key.Right, ModifierKeys.Windows | ModifierKeys.Shift));
			EditingCommands.SelectLeftByWord.InputGestures.Add(new KeyGesture(Key.Left, ModifierKeys.Alt | ModifierKeys.Shift));
			EditingCommands.SelectRightByWord.InputGestures.Add(new KeyGesture(Key.Right, ModifierKeys.Alt | ModifierKeys.Shift));
		}
    }
	
	public void SetClipboardText(string text) => RunClipboardOperation(() => System.Windows.Clipboard.SetText(text));

	public string GetClipboardText()
	{
		string result = null;
		// The closure sets result before the call returns, because every branch of
		// RunClipboardOperation waits for the action.
		RunClipboardOperation(() => { result = System.Windows.Clipboard.GetText(); });
		return result;
	}

	/// <summary>
	/// Created on the first clipboard call from an MTA thread and kept for the life of the process.
	/// </summary>
	static SyncPCQ _clipboardWindowsPCQ;
	static readonly object _clipboardLock = new object();

	/// <summary>
	/// The WPF clipboard needs an STA thread. On macOS the action goes through the application
	/// dispatcher and throws if no application exists. On MTA threads it is queued to a SyncPCQ
	/// worker and the caller waits. STA threads run it inline.
	/// </summary>
	static void RunClipboardOperation(Action a)
	{
		if (GlobalConstants.IsMac)
		{
			if (System.Windows.Application.Current == null)
				throw new InvalidOperationException("Clipboard operations are not supported on macOS unless a UI is available.");

			System.Windows.Application.Current.Dispatcher.Invoke(a);
		}
		else if (Thread.CurrentThread.GetApartmentState() == ApartmentState.MTA)
		{
			lock (_clipboardLock)
			{
				if (_clipboardWindowsPCQ == null)
				{
					_clipboardWindowsPCQ = new SyncPCQ();
					_clipboardWindowsPCQ.Start(true, "Clipboard manager");
				}
			}
			_clipboardWindowsPCQ.Enqueue(a).WaitEx();
		}
		else
		{
			a();
		}
	}

	/// <summary>
	/// Creates the WPF Application and installs its dispatcher context on this thread, which
	/// RunApplicationMessageLoop and CreateSynchronizationContext then accept.
	/// </summary>
	public void InitWpf()
	{
		var app = new System.Windows.Application();

		SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(app.Dispatcher));
	}
}
