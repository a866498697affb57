using LINQPad.ExecutionModel;
using LINQPad.Reflection;
using Xunit;

namespace LINQPad.Runtime.Compilation.Tests;

public class DecompilerTests
{
	static readonly string UriAssembly = typeof (Uri).Assembly.Location;

	[Fact]
	public void DecompilesATypeOfAFrameworkAssembly ()
	{
		using var d = TempFolder.Services.CreateMemberDecompiler();
		var source = d.DecompileType (UriAssembly, typeof (UriBuilder).MetadataToken, signaturesOnly: true);
		Assert.Contains ("public class UriBuilder", source);
		Assert.Contains ("public string Host", source);
		// Signatures only: no method bodies.
		Assert.DoesNotContain ("_host =", source);
	}

	[Fact]
	public void PublicOnlyLeavesOutPrivateMembers ()
	{
		using var d = TempFolder.Services.CreateMemberDecompiler();
		var all = d.DecompileType (UriAssembly, typeof (UriBuilder).MetadataToken, true);
		var pub = d.DecompileType (UriAssembly, typeof (UriBuilder).MetadataToken, true, MemberAccessibility.Public);
		Assert.Contains ("private ", all);
		Assert.DoesNotContain ("private ", pub);
		Assert.Contains ("public string Host", pub);
	}

	[Fact]
	public void DecompilesAMemberFoundByDocumentationId ()
	{
		using var d = TempFolder.Services.CreateMemberDecompiler();
		var tokens = d.ResolveMemberId (UriAssembly, "M:System.Uri.IsHexDigit(System.Char)");
		Assert.NotNull (tokens);
		Assert.Equal (typeof (Uri).MetadataToken, tokens.Value.typeToken);

		var source = d.DecompileMembers (UriAssembly, [tokens.Value.memberToken], signaturesOnly: false);
		Assert.Contains ("public static bool IsHexDigit(char character)", source);
		Assert.DoesNotContain ("IsHexEncoding", source);

		var positioned = d.DecompileTypeWithPosition (UriAssembly, tokens.Value.typeToken, tokens.Value.memberToken);
		Assert.Equal ("System.Uri", positioned.TypeFullName);
		Assert.Contains ("IsHexDigit", positioned.Source.Split ('\n')[positioned.Line]);
	}

	[Fact]
	public async Task DecompilesACompiledQueryMethodToHtmlWithILOffsets ()
	{
		using var tmp = new TempFolder();
		var q = new QueryCore { QueryKind = ScriptLanguage.Program };
		q.SetSource ("void Main() { }\nint Sum (int[] values)\n{\n\tint total = 0;\n\tforeach (var v in values) total += v;\n\treturn total;\n}");
		var result = await TempFolder.Services.CreateQueryCompiler (q, null, null, new QueryCompilationOptions()).CompileAsync();
		Assert.True (result.Successful);

		int token;
		using (var pe = new System.Reflection.PortableExecutable.PEReader (File.OpenRead (result.AssemblyPath)))
		{
			var md = System.Reflection.Metadata.PEReaderExtensions.GetMetadataReader (pe);
			token = System.Reflection.Metadata.Ecma335.MetadataTokens.GetToken (md.MethodDefinitions.Single (h => md.GetString (md.GetMethodDefinition (h).Name) == "Sum"));
		}

		var html = new StringWriter();
		using (var pdb = File.OpenRead (Path.ChangeExtension (result.AssemblyPath, ".pdb")))
		using (var decompiler = TempFolder.Services.CreateDecompiler (result.AssemblyPath, pdb))
			decompiler.Decompile (html, token);

		var text = html.ToString();
		Assert.Contains ($"data-metatoken='{token}'", text);
		Assert.Matches ("data-il='[0-9]+'", text);
		// The local keeps its name from the PDB.
		Assert.Contains (">total<", text);
		Assert.Contains ("return", text);
	}
}
