using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
#if WINDOWS
using System.Windows.Forms;
#endif
using LINQPad.Loader;

namespace LINQPad.ProcessServer;

class ProcessServerProgram
{
	#region Entry Point
		
	[STAThread]
	static int Main(string[] args)
	{
		try
		{
			if (!GlobalConstants.IsUnix)
				InitWindows();

			// The sixth argument holds the runtime assembly path and must be present, or indexing
			// throws and the catch block reports the failure. Forward slashes are converted to the
			// platform separator.
			args [5] = args [5].Replace('/', GlobalConstants.DirSep);

			var loadContext = new LINQPadRuntimeLoadContext(args [5]);
			var runtimeAssembly = loadContext.LINQPadRuntimeAssembly;
			// When the runtime assembly has no entry point, it falls back to a non-public static
			// LINQPad.EntryPoint.Main that receives the same args array.
			var queryMain = runtimeAssembly.EntryPoint ?? runtimeAssembly.GetType("LINQPad.EntryPoint").GetMethod("Main",
				BindingFlags.NonPublic | BindingFlags.Static);

			var result = queryMain.Invoke(null, new object [] { args });
			
			// A Main that returns void gives null here, and that maps to exit code 0.
			return result is int resultInt ? resultInt : 0;
		}
		catch (Exception ex)
		{
			// Invoke wraps failures in TargetInvocationException, so the innermost exception is
			// the one reported.
			var bex = ex.GetBaseException();

			var content = bex.Message + bex.StackTrace + "\r\n" + string.Join(", ", args);

			LogCore.Write("ProcessServer backstop: " + content);

			Console.Error.WriteLine(content);

			// Gives the parent time to read stderr before the process exits.
			Thread.Sleep(200);
			return 1;
		}
	}

    #endregion

#if WINDOWS
	static void InitWindows()
	{
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
		SetHighDpi();
	}

	/// <summary>
	/// Kept out of line, so Application.SetHighDpiMode is only bound when this method actually
	/// runs, which happens only on Windows.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	static bool SetHighDpi() => Application.SetHighDpiMode(HighDpiMode.SystemAware);
#else
	static void InitWindows() {}
#endif

	static bool? _devMachine;

	public static bool DevMachine => _devMachine ??= File.Exists(Path.Combine(Environment.GetFolderPath(GlobalConstants.IsUnix ? Environment.SpecialFolder.UserProfile : Environment.SpecialFolder.LocalApplicationData), (GlobalConstants.IsUnix ? "." : "") + "LINQPad", "devmachine"));

	internal static string LogFilePath = Path.Combine(Path.GetTempPath(), "LINQPad" + AppVersion.MajorVersion, "AssemblyLogRelease.txt");
	internal static readonly bool EnableLogging = File.Exists(LogFilePath);
}
