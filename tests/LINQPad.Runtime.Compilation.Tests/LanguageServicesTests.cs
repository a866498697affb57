using LINQPad.LanguageServices;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Xunit;

namespace LINQPad.Runtime.Compilation.Tests;

public class LanguageServicesTests
{
	static string RefAssembly (string name) => Path.Combine (FrameworkResolver.Running.ReferenceAssemblyCoreFolder, name + ".dll");

	[Fact]
	public void XmlDocProviderGivesTheDocOfAFrameworkMember ()
	{
		var provider = XmlDocProvider.Get (RefAssembly ("System.Runtime"), FrameworkResolver.Running.MajorMinorString);
		Assert.NotNull (provider);

		var doc = provider.GetDoc ("M:System.String.IsNullOrEmpty(System.String)");
		Assert.StartsWith ("<member name=\"M:System.String.IsNullOrEmpty(System.String)\">", doc);
		Assert.Contains ("<summary>", doc);
		Assert.Equal ("", provider.GetDoc ("M:System.String.NoSuchMethod"));
		// One provider per file.
		Assert.Same (provider, XmlDocProvider.Get (RefAssembly ("System.Runtime"), FrameworkResolver.Running.MajorMinorString));
	}

	[Fact]
	public void XmlDocProviderServesRoslynSymbols ()
	{
		var refs = FrameworkResolver.Running.GetReferenceAssemblies()
			.Select (p => MetadataReference.CreateFromFile (p, documentation: XmlDocProvider.Get (p, FrameworkResolver.Running.MajorMinorString)));
		var compilation = CSharpCompilation.Create ("docs", [CSharpSyntaxTree.ParseText ("class C { }")], refs);
		var symbol = compilation.GetTypeByMetadataName ("System.Linq.Enumerable").GetMembers ("Range").Single();
		Assert.Contains ("<summary>", symbol.GetDocumentationCommentXml());
	}

	[Fact]
	public void SourceGeneratorsFillInGeneratedRegex ()
	{
		var tree = CSharpSyntaxTree.ParseText ("""
			using System.Text.RegularExpressions;
			partial class Patterns
			{
				[GeneratedRegex ("^[a-z]+$")]
				public static partial Regex Word();
			}
			""", new CSharpParseOptions (LanguageVersion.Latest));
		var compilation = CSharpCompilation.Create ("gen", [tree],
			FrameworkResolver.Running.GetReferenceAssemblies().Select (p => MetadataReference.CreateFromFile (p)),
			new CSharpCompilationOptions (OutputKind.DynamicallyLinkedLibrary));

		// Without the generator, the partial method has no implementation (CS8795).
		Assert.Contains (compilation.GetDiagnostics(), d => d.Id == "CS8795");

		var (generated, diagnostics) = SourceGeneratorDriver.Apply (compilation);
		Assert.Empty (diagnostics.Where (d => d.Severity == DiagnosticSeverity.Error));
		Assert.True (generated.SyntaxTrees.Count() > 1);
		Assert.DoesNotContain (generated.GetDiagnostics(), d => d.Severity == DiagnosticSeverity.Error);
	}
}
