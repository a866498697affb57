/*
 * Loads the Copilot assembly and its NuGet dependencies into a separate, named
 * AssemblyLoadContext, created lazily once per process. Creating it first runs the resolver, which
 * must report the SDK package and both native tools present, or construction throws. Later
 * dependency requests are answered from a name-to-path map built once in the constructor, and
 * shared host assemblies are delegated to the parent context.
 */
using LINQPad.NuGetInterop;
using static LINQPad.Util;
using System.Reflection;
using System.Runtime.Loader;

namespace LINQPad;

class CopilotLoadContext : AssemblyLoadContext, ICopilotLoadContext
{
    static CopilotLoadContext? _instance;

    readonly CopilotResolver _resolver;
    readonly AssemblyLoadContext _parent;
    readonly Dictionary<string, string> _assemblyMap;

    public static CopilotLoadContext Instance => _instance ??= GetInstanceCore();

    static CopilotLoadContext GetInstanceCore()
    {
        var resolver = new CopilotResolver();

        // The exception's flag is true only when a NuGet or native-tool restore could fix the
        // problem. A missing folder or an unreadable props file leaves it false.
        if (!resolver.IsValid)
            throw new CopilotResolverException("Unable to create Copilot ALC: " + (resolver.ErrorMessage ?? "invalid resolver"), resolver.NeedsNuGetRestore || resolver.NeedsCopilotRuntimeRestore);

        Settings.CopilotResolvedCliVersion = resolver.NativeRuntimeVersion;

        // Where we're parenting off of.

        var parent = TypeUtil.ALC(typeof(CopilotLoader).Assembly);

        return new CopilotLoadContext(parent, resolver);
    }

    Assembly? _copilotAssembly;

    /// <summary>
    /// The Copilot assembly is loaded from an in-memory stream into this context and cached after
    /// the first access.
    /// </summary>
    public Assembly CopilotAssembly => _copilotAssembly ??= LoadFromStream (new MemoryStream (
        Loader.InternalAssemblyExtractor.DeflateAssembly ("LINQPad.Copilot", false)));

    public string CliRuntimePath => _resolver.Cli.NativeRuntimePath;
    public string LspRuntimePath => _resolver.Lsp.NativeRuntimePath;

    internal CopilotLoadContext(AssemblyLoadContext parent, CopilotResolver resolver) : base("Copilot")
    {
        _parent = parent;
        _resolver = resolver;

        // When two packages ship a DLL with the same file name, ignoring case, the first package
        // listed wins.
        var reducer = new NuGet.Frameworks.FrameworkReducer();

        // Build { logicalName -> physical path } once; Load(name) is then an O(1) dict hit
        // instead of hundreds of File.Exists probes per uncached assembly load.
        _assemblyMap = _resolver.NuGetPackages
            .SelectMany(p => GetNearestLibAssemblies(p, _resolver.NuGetFramework, reducer))
            .GroupBy(Path.GetFileNameWithoutExtension, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
    }

    static IEnumerable<string> GetNearestLibAssemblies(PackageInfo package, NuGet.Frameworks.NuGetFramework target, NuGet.Frameworks.FrameworkReducer reducer)
    {
        var lib = Path.Combine(package.Folder, "lib");
        if (!Directory.Exists(lib)) return [];

        // Folder names are parsed as target frameworks, and non-specific ones are dropped. For
        // example, with a net8.0 target and folders lib/net6.0 and lib/netstandard2.0, GetNearest
        // picks net6.0; with no compatible folder, the package contributes nothing.
        var folders = Directory.GetDirectories(lib)
            .Select(folder => new { folder, fw = NuGet.Frameworks.NuGetFramework.ParseFolder(Path.GetFileName(folder)) })
            .Where(a => a.fw.IsSpecificFramework)
            .Select(a => (a.folder, a.fw))
            .ToArray();

        var nearest = reducer.GetNearest(target, folders.Select(t => t.fw));

        if (nearest == null) return [];

        return Directory.GetFiles(folders.First(t => t.fw.Equals(nearest)).folder, "*.dll");
    }

    protected override Assembly? Load(AssemblyName name)
    {
        if (name.CultureName.IsNotEmpty())
            return null; // Satellite (resource) assemblies – let LINQPad handle them

        // The order matters. Mapped package DLLs win over the host. The runtime and the listed
        // host dependencies come from the parent, so they are not loaded a second time. Other
        // names outside TPA.Fx also go to the parent, and null sends the rest to the default
        // context.
        if (_assemblyMap.TryGetValue(name.Name!, out var path) && LoadFromAssemblyPath(path) is { } asm)
            return asm;

        if (name.Name!.EqualsNoCaseOrdinal("LINQPad.Runtime") ||
            Loader.RuntimeAssemblyResolver.NonNuGetLINQPadDependenciesSet.Contains(name.Name + ".dll"))
        {
            return _parent.LoadFromAssemblyName(name);
        }

        if (!TPA.Fx.ContainsKey(name.Name))
            return _parent.LoadFromAssemblyName(name);

        return null;
    }

    protected override nint LoadUnmanagedDll(string name)
    {
        return Loader.RuntimeAssemblyResolver.ResolveUnmanaged(name);
    }
}
