using LINQPad.ExecutionModel;
using LINQPad.Extensibility.DataContext;
using LINQPad.LanguageServices;
using LINQPad.Reflection;
using LINQPad.UI;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Util;
using TS = LINQPad.TypedStrings;

namespace LINQPad
{
	public class CompilationServices : ICompilationServices
	{
		QueryCompiler ICompilationServices.CreateQueryCompiler(QueryCore query, DataContextInfo dcInfo, QueryCompiler lastCompiler, QueryCompilationOptions options)
		{
			// The kinds are tried in the order C#, F#, VB. The previous compiler is reused only
			// when it is the same type, because the `as` cast otherwise yields null. Any other
			// kind returns null.
			if (query.QueryKind.IsCSharp())
				return new CSharpQueryCompiler(query, dcInfo, lastCompiler as CSharpQueryCompiler, options);
			if (query.QueryKind.IsFSharp())
				return new FSharpQueryCompiler(query, dcInfo, lastCompiler as FSharpQueryCompiler, options);
			if (query.QueryKind.IsVB())
				return new VBQueryCompiler(query, dcInfo, lastCompiler as VBQueryCompiler, options);

			return null;
		}
		
		LinqReference ICompilationServices.LinqReferenceFromQuery(QueryCore query, int queryIndex)
		{
			return LinqReferenceResolver.FromQuery(query, queryIndex);
		}

		INativeDisassembler ICompilationServices.CreateDisassembler() => new NativeDisassembler();

		ICSharpILDecompiler ICompilationServices.CreateDecompiler(string assemblyFile, Stream pdbStream) => new CSharpILDecompiler(assemblyFile, pdbStream);

		CompilationOutput ICompilationServices.CompileForDataContext(CompilationInput input)
		{
			// Each string in SourceCode is parsed with default options into its own syntax tree.
			var st = input.SourceCode.Select(s => CSharpSyntaxTree.ParseText(s)).ToArray();
			
			var refs = input.FilePathsToReference.Select(p => MetadataReference.CreateFromFile(p));
			// The assembly name is the output file name without its extension, so "C:\tmp\Ctx.dll"
			// gives "Ctx".
			var compilation = CSharpCompilation.Create(Path.GetFileNameWithoutExtension(input.OutputPath), st, refs, new CSharpCompilationOptions(
				Microsoft.CodeAnalysis.OutputKind.DynamicallyLinkedLibrary,
				usings: null,
				optimizationLevel: OptimizationLevel.Debug,
				allowUnsafe: true,
				warningLevel: 4
			));

			// Errors are checked before Emit, so no output file is written when there are any. In
			// that case Successful keeps its default value.
			var compileDiagnostics = compilation.GetDiagnostics();
			var errs = compileDiagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).Select(e => e.ToString()).ToArray();
			if (errs.Any())
			{
				return new CompilationOutput
				{
					Errors = errs,
					Warnings = compileDiagnostics.Where(d => d.Severity == DiagnosticSeverity.Warning).Select(e => e.ToString()).ToArray(),
					SourceCodeAroundFirstError = GetSurroundingSource(compileDiagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).First().Location),
					References = input.FilePathsToReference,
				};
			}
			else
			{
				var result = compilation.Emit(input.OutputPath);
				
				// Emit can add diagnostics of its own, so Successful depends on these results and
				// not on the earlier check.
				errs = result.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).Select(e => e.ToString()).ToArray();
				var warnings = result.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Warning).Select(e => e.ToString()).ToArray();

				return new CompilationOutput
				{
					Successful = !errs.Any(),
					Errors = errs,
					Warnings = warnings,
					References = input.FilePathsToReference,
				};
			}
		}

		private static string GetSurroundingSource(Location location)
		{
			if (location == null || !location.IsInSource)
				return null;
				
			string source = location.SourceTree.ToString();
			
			int line = location.GetMappedLineSpan().StartLinePosition.Line;
			
			if (line < 0)
				return null;
				
			// The text is split on \n and each \r is removed, so the excerpt always uses \r\n.
			var lines = source.Split('\n');
			
			int start = Math.Max(0, line - 5);
			// end is clamped to the last line, so part3 is shorter near the end of the file.
			int end = Math.Min(lines.Length - 1, line + 5);

			var part1 = string.Concat(lines.Skip(start).Take(line - start).Select(l => l.Replace("\r", "") + "\r\n"));
			var part2 = "===>" + lines[line].Replace("\r", "") + "<===";
			var part3 = string.Concat(lines.Skip(line + 1).Take(end - line).Select(l => "\r\n" + l.Replace("\r", "")));
			
			return part1 + part2 + part3;
		}
		
		/// <summary>
		/// AssignTempFolderPermissions, CurrentUserHasFullFolderPermissions, GetAccessTokenAsync
		/// and RegisterDeadProcess pass their arguments straight to WindowsFileUtil and MSALHelper.
		/// </summary>
		public bool AssignTempFolderPermissions(string path) => WindowsFileUtil.AssignTempFolderPermissions(path);

		public bool CurrentUserHasFullFolderPermissions(string path) => WindowsFileUtil.CurrentUserHasFullFolderPermissions(path);
		public Task<IAuthenticationToken> GetAccessTokenAsync(LINQPad.Interop.MsalRequestParams requestParams) => LINQPad.Interop.MSALHelper.GetAccessTokenAsync(requestParams);

		public void RegisterDeadProcess(uint pid) => LINQPad.Interop.MSALHelper.RegisterDeadProcess(pid);
	}
}
