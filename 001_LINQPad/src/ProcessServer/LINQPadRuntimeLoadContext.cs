/*
 * Loads the runtime assembly at the given path into its own non-collectible load context and sends
 * every managed and native dependency lookup in that context through RuntimeAssemblyResolver,
 * which is configured with the loaded assembly.
 */
using System.Runtime.Loader;
using System.Reflection;
using System;
using LINQPad.Loader;

namespace LINQPad.ProcessServer;

class LINQPadRuntimeLoadContext : AssemblyLoadContext
{
	public readonly Assembly LINQPadRuntimeAssembly;

	public LINQPadRuntimeLoadContext(string linqPadRuntimePath) : base("For LINQPad's internal dependencies.", false)
	{
		RuntimeAssemblyResolver.Configure(LINQPadRuntimeAssembly = LoadFromAssemblyPath(linqPadRuntimePath), null);
	}

	protected override Assembly Load(AssemblyName assemblyName) =>
		RuntimeAssemblyResolver.ResolveAssembly(this, assemblyName.Name, assemblyName.Version);

	protected override IntPtr LoadUnmanagedDll(string unmanagedDllName) =>
		RuntimeAssemblyResolver.ResolveUnmanaged(unmanagedDllName);
}
