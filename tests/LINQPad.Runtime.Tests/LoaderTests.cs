using System.Runtime.Loader;
using LINQPad.Loader;
using Xunit;

namespace LINQPad.Runtime.Tests;

public class LoaderTests
{
	[Fact]
	public void ResolveAssembly_gives_the_configured_runtime_no_satellites_and_leaves_framework_assemblies_to_the_default_context()
	{
		var runtime = typeof(RuntimeAssemblyResolver).Assembly;
		RuntimeAssemblyResolver.Configure(runtime, null);
		var alc = new AssemblyLoadContext("test", true);

		Assert.Same(runtime, RuntimeAssemblyResolver.ResolveAssembly(alc, "LINQPad.Runtime", null));
		Assert.Null(RuntimeAssemblyResolver.ResolveAssembly(alc, "LINQPad.Runtime.resources", null));
		// Not embedded in the runtime: null, so the default context loads the framework copy.
		Assert.Null(RuntimeAssemblyResolver.ResolveAssembly(alc, "System.Text.Json", new Version(10, 0)));
		Assert.Equal(0, RuntimeAssemblyResolver.ResolveUnmanaged("no_such_native_library"));
	}

	[Fact]
	public void An_assembly_already_in_the_context_is_shared()
	{
		var alc = new AssemblyLoadContext("test", true);
		var loaded = alc.LoadFromAssemblyPath(typeof(EntryPointFixtureMarker).Assembly.Location);
		Assert.Same(loaded, RuntimeAssemblyResolver.ResolveAssembly(alc, "entrypointfixture", null));
	}
}
