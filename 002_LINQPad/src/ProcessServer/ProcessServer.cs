/*
 * Process entry point: sets up WinForms visual styles and DPI mode, then loads the runtime
 * assembly from the sixth argument into a dedicated load context and invokes its entry point with
 * the full argument array. That context sends every managed and native resolution request to
 * RuntimeAssemblyResolver. Its constructor configures the resolver with the loaded assembly, so
 * later lookups of LINQPad.Runtime return this same instance. Any exception prints the base
 * exception's message and stack trace to standard error and exits with code 1.
 */
using System;
using System.IO;
using LINQPad.Loader;
using LINQPad.ProcessServer;
using Microsoft.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Windows.Forms;

// ReSharper disable once CheckNamespace
namespace LINQPad.ProcessServer
{
	internal class LINQPadRuntimeLoadContext : AssemblyLoadContext
	{
		public readonly Assembly LINQPadRuntimeAssembly;

		public LINQPadRuntimeLoadContext(string linqPadRuntimePath) : base("For LINQPad's internal dependencies.")
		{
			// Configure runs during construction, before any Load callback can ask the resolver
			// for the runtime assembly.
			RuntimeAssemblyResolver.Configure(LINQPadRuntimeAssembly = LoadFromAssemblyPath(linqPadRuntimePath));
		}

		protected override Assembly? Load(AssemblyName assemblyName) =>
			RuntimeAssemblyResolver.ResolveAssembly(this, assemblyName.Name!, assemblyName.Version!);

		protected override nint LoadUnmanagedDll(string unmanagedDllName) =>
			RuntimeAssemblyResolver.ResolveUnmanaged(unmanagedDllName);
	}

    internal class ProcessServerProgram
	{
		internal static string LogFilePath          = Path.Combine(Path.GetTempPath(), "LINQPad8", "AssemblyLogRelease.txt");
		internal static readonly bool EnableLogging = File.Exists(LogFilePath);

		private static bool? _devMachine;

		/// <summary>
		/// Checked once and cached. On Unix the marker is .LINQPad/devmachine under the user
		/// profile; elsewhere it is LINQPad/devmachine under local application data.
		/// </summary>
		public static bool DevMachine =>
			_devMachine ??= File.Exists(Path.Combine(Environment.GetFolderPath(GlobalConstants.IsUnix ? Environment.SpecialFolder.UserProfile : Environment.SpecialFolder.LocalApplicationData),
			                                         (GlobalConstants.IsUnix ? "." : "") + "LINQPad", "devmachine"));

		[STAThread]
		static int Main(string[] args)
		{
			try
			{
				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);
				SetHighDpi();

				// Fewer than six arguments throws here and exits with code 1 through the catch.
				args[5] = args[5].Replace('/', GlobalConstants.DirSep); // For Linux parameter coming from Windows clients

				var rtp = new LINQPadRuntimeLoadContext(args[5]);
				var m = rtp.LINQPadRuntimeAssembly;
				// Falls back to a non-public static Main on LINQPad.EntryPoint when the assembly
				// declares no entry point.
				var entryPoint = m.EntryPoint ?? m.GetType("LINQPad.EntryPoint")!.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)!;
				// A null or non-int return from the entry point yields exit code 0.
				return (entryPoint.Invoke(null, new object[] { args }) as int?) ?? 0;
			}
			catch (Exception ex)
			{
				var baseException = ex.GetBaseException();
				Console.Error.WriteLine(baseException.Message + baseException.StackTrace);
				return 1;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		static bool SetHighDpi()
		{
			// A PerMonitorDPI.txt file under local application data selects per-monitor V2
			// scaling; otherwise system-aware scaling is used.
			return Application.SetHighDpiMode(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LINQPad", "PerMonitorDPI.txt"))
				                                  ? HighDpiMode.PerMonitorV2
				                                  : HighDpiMode.SystemAware);
		}
	}
}

namespace Microsoft.CodeAnalysis
{
	internal sealed class EmbeddedAttribute : Attribute
	{
		public EmbeddedAttribute()
		{
		}
	}
}
