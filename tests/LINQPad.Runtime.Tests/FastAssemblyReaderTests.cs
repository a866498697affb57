using LINQPad.Reflection;
using Xunit;

namespace LINQPad.Runtime.Tests;

public class FastAssemblyReaderTests
{
	static readonly string Fixture = typeof(EntryPointFixtureMarker).Assembly.Location;

	[Fact]
	public void Reads_references_framework_version_namespaces_types_and_subtypes_of_a_real_assembly()
	{
		var runtime = typeof(FastAssemblyReader).Assembly.Location;

		Assert.Equal(["System.Runtime", "System.Console"], FastAssemblyReader.GetReferences(Fixture).Select(r => r.Name));
		Assert.Equal(".NETCoreApp,Version=v10.0", FastAssemblyReader.GetTargetFramework(runtime));
		Assert.Equal(typeof(FastAssemblyReader).Assembly.GetName().Version, FastAssemblyReader.GetVersion(runtime));
		Assert.Contains("Hyperlinq", FastAssemblyReader.GetNamespaces(runtime));
		// GetNamespaces lists public types only.
		Assert.Equal(["LINQPad.Runtime.Tests"], FastAssemblyReader.GetNamespaces(Fixture));

		using var reader = new FastAssemblyReader(runtime);
		Assert.Contains("LINQPad.Loader.RuntimeAssemblyResolver", reader.GetTypeNames());
		Assert.Contains("LINQPad.GuiAppHost", reader.GetSubtypesOf("LINQPad.AppHost"));
		Assert.False(FastAssemblyReader.HasComTypes(runtime));
	}

	[Fact]
	public void Tells_managed_files_from_native_and_non_PE_files()
	{
		Assert.True(FastAssemblyReader.IsManaged(Fixture));
		var elf = Environment.ProcessPath!;
		Assert.False(FastAssemblyReader.IsManaged(elf));
		Assert.False(FastAssemblyReader.IsNativeWindows(elf, true));
		Assert.False(FastAssemblyReader.IsNativeWindows(Fixture, true));
		var small = Path.GetTempFileName();
		File.WriteAllBytes(small, new byte[100]);
		Assert.False(FastAssemblyReader.IsManaged(small));
		File.Delete(small);
	}
}
