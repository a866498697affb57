using LINQPad.Extensibility.DataContext;
using Xunit;

namespace LINQPad.Runtime.Compilation.Tests;

public class CompileForDataContextTests
{
	static string[] FrameworkRefs => FrameworkResolver.Running.GetReferenceAssemblies();

	[Fact]
	public void GoodSourceGivesLoadableAssembly ()
	{
		using var tmp = new TempFolder();
		var output = TempFolder.Services.CompileForDataContext (new CompilationInput
		{
			SourceCode = ["namespace Demo { public class Customer { public string Name { get; set; } } }",
			              "namespace Demo { public class TypedDataContext { public System.Collections.Generic.List<Customer> Customers { get; } = new() { new Customer { Name = \"Ann\" } }; } }"],
			FilePathsToReference = FrameworkRefs,
			OutputPath = tmp.File ("DemoContext.dll"),
		});

		Assert.True (output.Successful, output.ToString());
		var asm = TempFolder.Load (tmp.File ("DemoContext.dll"));
		Assert.Equal ("DemoContext", asm.GetName().Name);
		dynamic ctx = Activator.CreateInstance (asm.GetType ("Demo.TypedDataContext"));
		Assert.Equal ("Ann", (string)ctx.Customers[0].Name);
	}

	[Fact]
	public void ErrorGivesMessagesAndMarkedSourceAndNoFile ()
	{
		using var tmp = new TempFolder();
		var source = string.Join ("\n", Enumerable.Range (1, 20).Select (i => i == 12 ? "class Broken { int X => undefinedName; }" : $"// line {i}"));
		var output = TempFolder.Services.CompileForDataContext (new CompilationInput
		{
			SourceCode = [source],
			FilePathsToReference = FrameworkRefs,
			OutputPath = tmp.File ("Broken.dll"),
		});

		Assert.False (output.Successful);
		Assert.Contains (output.Errors, e => e.Contains ("CS0103") && e.Contains ("undefinedName"));
		// Five lines either side of the error line, which is marked.
		var lines = output.SourceCodeAroundFirstError.Split ("\r\n");
		Assert.Equal (11, lines.Length);
		Assert.Equal ("===>class Broken { int X => undefinedName; }<===", lines[5]);
		Assert.Equal ("// line 7", lines[0]);
		Assert.False (File.Exists (tmp.File ("Broken.dll")));
	}
}
