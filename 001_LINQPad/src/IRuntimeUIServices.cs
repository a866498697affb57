/*
 * The runtime's way to the UI services of LINQPad.Runtime.UI (017), a net10.0-windows assembly that this
 * net10.0 assembly cannot reference: IRuntimeUIServices is what its class LINQPad.UI.RuntimeUIServices
 * implements, and RuntimeUI loads that assembly and creates the class by reflection on first use.
 * RunApplicationMessageLoop (which takes a WinForms ThreadExceptionEventHandler) is reached on the class itself.
 */
using System.Reflection;
using LINQPad.Extensibility.DataContext;
using LINQPad.Loader;

namespace LINQPad;

interface IRuntimeUIServices
{
	bool DisplayControl (object potentialControl, string description);
	bool DisplayInGrid (object obj, GridOptions options);
	bool DumpWpfElement (object element, string heading);
	bool DumpSpecial (object special, string heading);
	void ExitApplication ();
	void ShutdownCurrentDispatcher ();
	SynchronizationContext CreateSynchronizationContext ();
	string GetRunningNetCoreDesktopVersion ();
	object PickFromList (string windowTitle, object[] items);
	string ShowOpenFileDialog (string path);
	bool IsToStringToSafeOnDebuggerThread (object obj, bool isBespokeThread);
	void MessageBox (string msg);
	int MessageBox (string msg, string[] options, int? acceptButtonIndex = default, int? cancelButtonIndex = default);
	object GetObservablePresenter<T> (IObservable<T> obs, string heading, bool toGrid, bool runOnRxScheduler, bool dump);
	object GetObservablePresenterUntyped (object obs, string heading, bool toGrid, bool runOnRxScheduler, bool dump);
	void DisplaySyntaxColoredText (SyntaxColoredText syntaxText, string panelTitle);
	byte[] ImageToByteArray (object systemDrawingImage);
	void DisplayWebPageInOutput (string uriOrPath, string title, string html = null);
	bool IsHighContrast { get; }
	object ToWindowsChart (LINQPadChart chart);
	void DumpChartInline (LINQPadChart chart, string heading, int? width, int? height);
	void DumpSyntaxNode (object syntaxNode, string description);
	float GetDefaultDPI ();
	int GetDpiMode ();
	bool? ShowWorkerWindow (Task task, string workingCaption, bool closeOnComplete, Func<Exception, bool> reportErrorToUser = null, CancellationTokenSource cancelSource = null, Progress<int> progress = null, string customCancelText = null);
	void InitTheme (bool forceLight, bool remapBasicKeyboardShortcuts);
	void SetClipboardText (string text);
	string GetClipboardText ();
	void InitWpf ();
}

/// <summary>
/// The UI services, created once on first use from LINQPad.Runtime.UI: the runtime's load context resolves the
/// assembly by name (RuntimeAssemblyResolver knows it); failing that it is loaded from beside this assembly, or
/// from where InternalAssemblyExtractor unpacks it.
/// </summary>
static class RuntimeUI
{
	public const string AssemblyName = "LINQPad.Runtime.UI";
	public const string ServicesTypeName = "LINQPad.UI.RuntimeUIServices";

	static readonly Lazy<IRuntimeUIServices> _services = new (Create);

	public static IRuntimeUIServices Services => _services.Value;

	/// <summary>True once the services have been created (so callers can use them without loading the UI).</summary>
	public static bool IsLoaded => _services.IsValueCreated;

	static IRuntimeUIServices Create ()
	{
		var alc = TypeUtil.ALC (typeof (RuntimeUI).Assembly);
		var assembly = Util.Try (() => alc.LoadFromAssemblyName (new AssemblyName (AssemblyName)), (Assembly) null);
		if (assembly == null)
		{
			var besideRuntime = Path.Combine (Path.GetDirectoryName (typeof (RuntimeUI).Assembly.Location) ?? "", AssemblyName + ".dll");
			assembly = alc.LoadFromAssemblyPath (File.Exists (besideRuntime) ? besideRuntime : InternalAssemblyExtractor.RuntimeUIAssemblyPath);
		}
		var type = assembly.GetType (ServicesTypeName, true);
		return (IRuntimeUIServices) Activator.CreateInstance (type, true);
	}
}
