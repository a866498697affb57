/*
 * Prepares Windows Forms and DPI mode, loads the assembly whose path is args[1] into its own load
 * context, and invokes its entry point with the whole args array. When the assembly has no entry
 * point, it falls back to static non-public LINQPad.EntryPoint.Main.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Reflection;

namespace ProcessServer
{
	class ProcessServerProgram
	{
		[STAThread]
		static int Main (string[] args)
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
	        SetHighDpi();
			// Needs at least two arguments; forward slashes become backslashes.
			args [1] = args [1].Replace ('/', '\\');
			var program = new LINQPadRuntimeLoadContext ().LoadFromAssemblyPath (args [1]);
			var entryPoint = program.EntryPoint ?? program.GetType ("LINQPad.EntryPoint")
											  .GetMethod ("Main", BindingFlags.Static | BindingFlags.NonPublic);

			object result = entryPoint.Invoke (null, new object [] {args});
			
			// A null result from a void method, or any non-int result, becomes exit code 0.
			return result is int ? (int)result : 0;
		}

        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool SetHighDpi()
        {
            string pass = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LINQPad", "PerMonitorDPI.txt");
            // Only the file's existence matters, not its contents.
            bool wantHighDpi = File.Exists(pass);
			return Application.SetHighDpiMode(wantHighDpi ? HighDpiMode.PerMonitorV2 : HighDpiMode.SystemAware);
        }
	}

    class LINQPadRuntimeLoadContext : AssemblyLoadContext
	{
		/// <summary>
		/// The false argument makes this context non-collectible.
		/// </summary>
		public LINQPadRuntimeLoadContext () : base ("For LINQPad's internal dependencies.", false) { }

        // We don't handle any cases for which the Default context doesn't work.
        protected override Assembly Load (AssemblyName assemblyName) => null;
	}
}
