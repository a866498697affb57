/*
 * Runs a fixed set of C# source generators, taken from the running framework's SDK pack, over
 * compilations so that generated code appears as it would in the editor's language service. A
 * background task starts when the type is first initialised; it locates and loads the generator
 * assemblies and builds one shared driver. Apply blocks until that task ends, and if no driver was
 * built it returns the compilation untouched. Warmup pushes a tiny program through Apply on a pool
 * thread, so loading and first-run work happen before a real call.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace LINQPad.LanguageServices;

// The Roslyn Executor project provides a set of features that is a subset
// of what IntelliSense can do. For example, dotnet_diagnostic options in 
// .editorconfig files don't seem to have any effect.
// For parity with IntelliSense when running intellisense code, we run the same
// source generators that the VS language server runs.

static class SourceGeneratorDriver
{
	/// <summary>
	/// Built once by InitSourceGenerators. It stays null when initialisation failed, which makes
	/// Apply a no-op.
	/// </summary>
	static CSharpGeneratorDriver _driver;

	/// <summary>
	/// Null on success; otherwise it holds the message returned by InitSourceGenerators, which
	/// InitCore also logs.
	/// </summary>
	static string _error;

	// These are generators shipped in the .NET SDK that is referenced by the MS LSP server.
	// These don't appear to be available anywhere else, hence we load them from there.

	static Task _initComplete = Task.Run (InitCore);

	/// <summary>
	/// Fire-and-forget: it awaits initialisation, then runs Warmup_Core on a pool thread, and calls
	/// LogCore.BreakIfDev when the error check on that second step yields true.
	/// </summary>
	public static async void Warmup ()
	{
		if (await _initComplete.OnAnyError (true).CAF()) return;
		if (await Task.Run (Warmup_Core).OnAnyError (true).CAF())
			LogCore.BreakIfDev();
	}

	public static (CSharpCompilation, IEnumerable<Diagnostic>) Apply (CSharpCompilation compilation)
	{
		// Every caller blocks here until the static init task finishes, so _driver is never read
		// half-built.
		_initComplete.WaitEx();
		
		if (_driver == null) return (compilation, []);

		// Generated trees are parsed with the options of the first input tree, so their language
		// version and preprocessor symbols match. A compilation with no trees falls back to the
		// default options.
		var parseOptions = compilation.SyntaxTrees.FirstOrDefault()?.Options as CSharpParseOptions ?? CSharpParseOptions.Default;

		_driver.WithUpdatedParseOptions (parseOptions).RunGeneratorsAndUpdateCompilation (compilation, out var updated, out var diags);
		
		// The driver returned by the update-and-run chain is discarded, so _driver keeps its
		// initial state and concurrent calls share nothing mutable. A result that isn't a
		// CSharpCompilation falls back to the input.
		return (updated as CSharpCompilation ?? compilation, diags);
	}

	static void InitCore ()
	{
		_error = InitSourceGenerators();

		if (_error != null)
		{
			LogCore.Write (_error);
			LogCore.BreakIfDev();
		}
	}

	internal static void Warmup_Core()
	{
		// A minimal console program compiled against the running framework's reference assemblies.
		// GetDiagnostics forces binding before the generators run.
		var tree = CSharpSyntaxTree.ParseText ("""
			class Program 
			{
				static void Main() => System.Console.WriteLine ("Hello");
			}
			""");

		var extraRefs = FrameworkResolver.Running.GetReferenceAssemblies ()
			.Select (path => MetadataReference.CreateFromFile (path));
			
		var c = CSharpCompilation.Create ("test")
			.WithOptions (new CSharpCompilationOptions (OutputKind.ConsoleApplication))
			.AddSyntaxTrees (tree)
			.AddReferences (extraRefs);

		var diags = c.GetDiagnostics();

		Apply (c);
	}

	internal static string InitSourceGenerators ()
	{
		// We could maybe load drivers from nuget.org or whatever, but the simplest  
		// thing to do is to use the SDK folder for the currently running framework. 
		// Ref assembly dir looks like e.g. %ProgramFiles%\dotnet\packs\Microsoft.NETCore.App.Ref\8.0.12\ref\net8.0
		
		var runningFW = FrameworkResolver.Running;

		if (runningFW.ReferenceAssemblyCoreFolder is null || !Directory.Exists (runningFW.ReferenceAssemblyCoreFolder))
			return $"'{runningFW.ReferenceAssemblyCoreFolder}' does not exist.";
		
		// Two levels up from the ref folder is the pack's version folder:
		// ...\Microsoft.NETCore.App.Ref\<version>\ref\net8.0 becomes
		// ...\Microsoft.NETCore.App.Ref\<version>, and its analyzers\dotnet\cs subfolder holds the
		// C# generators.
		var runtimeFolder = new DirectoryInfo (runningFW.ReferenceAssemblyCoreFolder).Parent.Parent.FullName;
		
		var driverFolder = Path.Combine (runtimeFolder, "analyzers", "dotnet", "cs");

		if (!Directory.Exists (driverFolder))
			return $"'{driverFolder}' does not exist.";
		
		// Microsoft.Interop.SourceGeneration.dll defines the LibraryImport source generator

		var dll = Path.Combine (driverFolder, "Microsoft.Interop.SourceGeneration.dll");
		if (!File.Exists (dll))
			return $"'{dll}' does not exist.";

		// Missing generator DLLs are skipped, and setup fails only when none of them exist.
		var generatorDlls = new[] {
			"Microsoft.Interop.LibraryImportGenerator.dll",
			"System.Text.RegularExpressions.Generator.dll",
			"System.Text.Json.SourceGeneration.dll"
		}
			.Select (n => Path.Combine (driverFolder, n))
			.Where (File.Exists)
			.ToArray();

		if (generatorDlls.Length == 0)
			return $"No generators found in '{driverFolder}'.";
		
		// Loading into the context that holds this assembly lets the generators bind to the same
		// Roslyn assemblies, so the IIncrementalGenerator test and cast below see a single type.
		var alc = System.Runtime.Loader.AssemblyLoadContext.GetLoadContext (typeof (SourceGeneratorDriver).Assembly);

		try
		{
			// Load Microsoft.Interop.SourceGeneration.dll too, as LibraryImportAttribute isn't in the BCL.
			alc.LoadFromAssemblyPath (dll);

			// The query is lazy, so the assembly loads and Activator calls actually run inside
			// ToArray below, within this try. Each exported IIncrementalGenerator type needs a
			// public parameterless constructor.
			var gens =
				from path in generatorDlls 
				let a = (path: path, assem: alc.LoadFromAssemblyPath (path))
				from genType in a.assem.ExportedTypes.Where (t => typeof (IIncrementalGenerator).IsAssignableFrom (t))
				select (IIncrementalGenerator) Activator.CreateInstance (genType);

			_driver = CSharpGeneratorDriver.Create (gens.ToArray());
			
			return null;
		}
		catch (Exception ex)
		{
			// Any load or construction failure becomes the error text and leaves _driver null.
			return ex.GetExceptionInfo();
		}
	}
}
