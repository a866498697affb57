using System.Net;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using LINQPad.ExecutionModel;
using LINQPad.LanguageServices;
using LINQPad.Reflection;
using Microsoft.CodeAnalysis;

namespace LINQPad.UI;

/// <summary>
/// What the results panels besides Results show of the query: the IL panel (the methods of the last run's assembly,
/// decompiled with its PDB, each part linked to its IL offset; or their native code) and the Syntax panel (the Roslyn
/// syntax tree of the query's text). Touches no WPF.
/// </summary>
partial class QueryRunner
{
	/// <summary>The compiler and compile of the last run (null before the first run).</summary>
	public (QueryCompiler Compiler, QueryCompiler.CompileResult Result)? LastCompile { get; private set; }

	/// <summary>The query's methods as the IL panel shows them (HTML), or a message saying why there are none.</summary>
	public string GetILHtml()
	{
		if (GetRunAssembly (out var message) is not { } path) return message;
		var html = new StringWriter();
		using var pdb = File.OpenRead (Path.ChangeExtension (path, ".pdb"));
		using var decompiler = QueryCore.CompilationServices.CreateDecompiler (path, pdb);
		foreach (var (name, token) in GetQueryMethods (path))
		{
			html.Write ("<h4>" + WebUtility.HtmlEncode (name) + "</h4><div class='il'>");
			decompiler.Decompile (html, token);
			html.WriteLine ("</div>");
		}
		return html.ToString();
	}

	/// <summary>The native code of the query's methods, JIT-compiled in this process (HTML), or why there is none.</summary>
	public string GetNativeDisassemblyHtml()
	{
		if (GetRunAssembly (out var message) is not { } path) return message;
		var probingSet = new AssemblyProbingSet();
		foreach (var reference in LastCompile.Value.Compiler.Program.Input.References)
			probingSet.RuntimePathsBySimpleName[Path.GetFileNameWithoutExtension (reference)] = reference;
		var context = new UserLoadContext (probingSet, "Disassembly");
		try
		{
			var module = context.LoadFromAssemblyPath (path).ManifestModule;
			var html = new StringWriter();
			using var disassembler = QueryCore.CompilationServices.CreateDisassembler();
			foreach (var (name, token) in GetQueryMethods (path))
				html.WriteLine ("<h4>" + WebUtility.HtmlEncode (name) + "</h4><table>" + disassembler.Disassemble (module.ResolveMethod (token), new ILStyler()) + "</table>");
			return html.ToString();
		}
		finally
		{
			context.Unload();
		}
	}

	/// <summary>The assembly of the last run, or null with the reason: no run yet, or the query did not compile.</summary>
	string GetRunAssembly (out string message)
	{
		message = LastCompile is not { } last ? "<p>Run the query to see its IL.</p>"
			: last.Result.Successful ? null : "<p>The query did not compile, so it has no IL.</p>";
		return message == null ? LastCompile.Value.Result.AssemblyPath : null;
	}

	/// <summary>The methods of the query's code (those with source lines in the PDB), by type and name, with their tokens.</summary>
	static List<(string Name, int Token)> GetQueryMethods (string assemblyPath)
	{
		using var pe = new PEReader (File.OpenRead (assemblyPath));
		using var pdbProvider = MetadataReaderProvider.FromPortablePdbStream (File.OpenRead (Path.ChangeExtension (assemblyPath, ".pdb")));
		var md = pe.GetMetadataReader();
		var pdb = pdbProvider.GetMetadataReader();
		var methods = new List<(string, int)>();
		foreach (var typeHandle in md.TypeDefinitions)
		{
			var type = md.GetTypeDefinition (typeHandle);
			var typeName = md.GetString (type.Name);
			if (typeName.StartsWith ('<')) continue;
			foreach (var methodHandle in type.GetMethods())
			{
				var name = md.GetString (md.GetMethodDefinition (methodHandle).Name);
				if (!name.StartsWith ('<') && !pdb.GetMethodDebugInformation (methodHandle).SequencePointsBlob.IsNil)
					methods.Add ((typeName + "." + name, MetadataTokens.GetToken (methodHandle)));
			}
		}
		return methods;
	}

	/// <summary>The Roslyn syntax tree of the query's text, as the Syntax panel shows it (null for a language that Roslyn doesn't parse).</summary>
	public async Task<SyntaxNode> GetSyntaxRootAsync()
		=> _query.GetCompiler (true, false)?.Program is RoslynProgram program ? (await program.GetSemanticDataAsync()).MainTree.GetRoot() : null;
}
