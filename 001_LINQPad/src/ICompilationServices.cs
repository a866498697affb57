using LINQPad.ExecutionModel;
using LINQPad.Extensibility.DataContext;
using LINQPad.LanguageServices;
using LINQPad.Reflection;

namespace LINQPad;

/// <summary>
/// The services of LINQPad.Runtime.Compilation (implemented there by LINQPad.CompilationServices).
/// </summary>
public interface ICompilationServices
{
	CompilationOutput CompileForDataContext(CompilationInput input);

	/// <summary>A compiler for the query's language (null for a kind none handles); lastCompiler may be reused when it's of the same language.</summary>
	QueryCompiler CreateQueryCompiler(QueryCore query, DataContextInfo dcInfo, QueryCompiler lastCompiler, QueryCompilationOptions options);

	/// <summary>The Copilot assembly's entry object.</summary>
	Copilot.ICopilot GetCopilot();

	/// <summary>A #load-ed query as the source to inject, imports and hook methods; queryIndex numbers its hook methods.</summary>
	LinqReference LinqReferenceFromQuery(QueryCore query, int queryIndex);

	INativeDisassembler CreateDisassembler();
	ICSharpILDecompiler CreateDecompiler(string assemblyFile, Stream pdbStream);
	IMemberDecompiler CreateMemberDecompiler();
	IMemberDecompiler CreateMemberDecompiler(string mainAssemblyPath, IEnumerable<string> additionalReferences, string targetFramework);

	/// <summary>Lets sandboxed processes use the folder (which must be one the user can write to).</summary>
	bool AssignTempFolderPermissions(string path);
	bool CurrentUserHasFullFolderPermissions(string path);

	/// <summary>Runs the Copilot assembly's offline session-file check and returns the violations found.</summary>
	List<string> SmokeTestCopilot();
}
