using System.Reflection;
using System.Runtime.Loader;
using LINQPad.Loader;

namespace LINQPad;

/// <summary>
/// Load context for hosted code that resolves LINQPad's own assemblies to the host's copies.
/// </summary>
class HostLoadContext : AssemblyLoadContext
{
	static Assembly? _guiAssembly;

	public static AssemblyLoadContext Instance { get; set; } = null!;

	/// <summary>Milliseconds spent in Load, in all host contexts; null before the first load.</summary>
	public static double? TimeSpentLoadingAssemblies { get; private set; }

	public HostLoadContext ()
	{
		Instance = this;
	}

	protected override IntPtr LoadUnmanagedDll (string name) => RuntimeAssemblyResolver.ResolveUnmanaged(name);

	protected override Assembly? Load (AssemblyName assemblyName)
	{
		var sw = System.Diagnostics.Stopwatch.StartNew();
		try { return LoadCore(assemblyName); }
		finally { TimeSpentLoadingAssemblies = (TimeSpentLoadingAssemblies ?? 0) + sw.Elapsed.TotalMilliseconds; }
	}

	Assembly? LoadCore (AssemblyName assemblyName)
	{
		var name = assemblyName.Name!;

		if (name.EqualsNoCaseOrdinal("LINQPad.Runtime"))
			return LoadFromAssemblyPath(Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location)!, "LINQPad.Runtime.dll"));

		if (name.EqualsNoCaseOrdinal("LINQPad.GUI"))
			return _guiAssembly!;
		
		return ResolveAssembly(this, name);
	}

	public static Assembly? ResolveAssembly (AssemblyLoadContext alc, string simpleName)
	{
		if (simpleName.EqualsNoCaseOrdinal("LINQPad.GUI.resources"))
			return null;

		// If LINQPad (the client) happens to have the assembly already loaded in a shared AssemblyLoadContext, use it.
		var asm = alc.Assemblies.FirstOrDefault(a => a.GetName().Name!.EqualsNoCaseOrdinal(simpleName));

		if (asm != null) return asm;

		// FSharp assemblies go to Default when the embedded FSharp.Core's major version is at most
		// the runtime's, e.g. 5 on runtime 6.
		if (simpleName.StartsWith("FSharp."))
		{
			var fsass_version = InternalAssemblyExtractor.GetInternalAssemblyVersion("FSharp.Core");

			// We prefer LINQPads' version unless the embedded one targets a newer runtime.
			if (fsass_version == null || Version.Parse(fsass_version).Major <= Environment.Version.Major)
				alc = Default;
		}

		return InternalAssemblyExtractor.GetAssembly(alc, simpleName, trySubDir: true);
	}


	internal void Configure (Assembly guiAssembly)
	{
		_guiAssembly = guiAssembly;
		// Whichever context is configured last becomes Instance.
		Instance = this;
		RuntimeAssemblyResolver.RuntimeLoadContext = this;

		InternalAssemblyExtractor.Configure(guiAssembly);
	}

	internal static void ConfigureLocal (AssemblyLoadContext alc, Assembly guiAssembly)
	{
		Instance = alc;
		RuntimeAssemblyResolver.RuntimeLoadContext = alc;

		InternalAssemblyExtractor.Configure(guiAssembly);
	}
}
