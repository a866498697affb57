/*
 * Starts the process by setting up Windows Forms rendering and DPI, then loads the assembly whose
 * path is args[1] into a LINQPadRuntimeLoadContext. It passes the whole args array to that
 * assembly's entry point and returns an int result as the exit code.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace ProcessServer
{
	class ProcessServerProgram
	{
		[STAThread]
		static int Main (string [] args)
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault (false);

			// HIGH DPI:

			SetHighDpi ();

			// At least two arguments are required; the slash replacement is written back into
			// args, so the invoked Main sees the changed path.
			args [1] = args [1].Replace ('/', '\\');
			var path = args [1];

			var alc = new LINQPadRuntimeLoadContext ();
			var asm = alc.LoadFromAssemblyPath (path);

			alc.LINQPadRuntimeAssembly = asm;

			var entryPoint = asm.EntryPoint;

			// When the assembly has no entry point, the non-public static LINQPad.EntryPoint.Main
			// is invoked instead; a non-int result exits with 0.
			var result =
				(entryPoint ?? asm.GetType ("LINQPad.EntryPoint").GetMethod ("Main", BindingFlags.NonPublic | BindingFlags.Static))
					.Invoke (null, new[] { args });

			return result is int exitCode ? exitCode : 0;
		}

		/// <summary>
		/// The marker file's presence chooses per-monitor DPI; otherwise the process is
		/// system-aware.
		/// </summary>
		[MethodImpl (MethodImplOptions.NoInlining)]
		static bool SetHighDpi ()
		{
			// Not available in 4.6:

			return Application.SetHighDpiMode
				(File.Exists (Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData), "LINQPad", "PerMonitorDPI.txt")) ? HighDpiMode.PerMonitorV2 : HighDpiMode.SystemAware);
		}

		internal static string LogFilePath = Path.Combine (Path.GetTempPath (), "LINQPad7", "AssemblyLogRelease.txt");
		/// <summary>
		/// Logging is on only if the log file already exists when the class initializes.
		/// </summary>
		internal static readonly bool EnableLogging = File.Exists (LogFilePath);

		private static bool? _devMachine;
		public static bool DevMachine =>
			_devMachine ?? (_devMachine = File.Exists (Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData), "LINQPad", "devmachine"))).Value;
	}
}
