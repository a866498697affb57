global using System.Reflection;
using System.Runtime.Loader;
using LINQPad;

// The tests share static state (the My Extensions path, the temp folder), so they run one at a time.
[assembly: Xunit.CollectionBehavior (DisableTestParallelization = true)]

namespace LINQPad.Runtime.Compilation.Tests;

/// <summary>A temp folder per test (with My Extensions pointed into it), deleted afterwards.</summary>
public class TempFolder : IDisposable
{
	public readonly string Path = System.IO.Path.Combine (System.IO.Path.GetTempPath(), "lpc-tests", Guid.NewGuid().ToString ("N"));

	public TempFolder ()
	{
		Directory.CreateDirectory (Path);
		// The queries run as in the GUI.
		AppHost.Instance ??= new GuiAppHost();
		MyExtensionsManager.QueryFilePath = File (System.IO.Path.Combine ("Plugins", "MyExtensions.linq"));
	}

	public string File (string name) => System.IO.Path.Combine (Path, name);

	public string Write (string name, string text)
	{
		var path = File (name);
		Directory.CreateDirectory (System.IO.Path.GetDirectoryName (path));
		System.IO.File.WriteAllText (path, text);
		return path;
	}

	public void Dispose () { try { Directory.Delete (Path, true); } catch { } }

	public static ICompilationServices Services => new CompilationServices();

	/// <summary>Loads an assembly into a collectible context that shares LINQPad.Runtime with the tests.</summary>
	public static QueryCore Open (string path)
	{
		var q = new QueryCore();
		q.Open (path, readOnly: false, reset: true, virtualPath: null, sanitizer: null);
		return q;
	}

	public static Assembly Load (string path) => new AssemblyLoadContext (null, true).LoadFromAssemblyPath (path);
}
