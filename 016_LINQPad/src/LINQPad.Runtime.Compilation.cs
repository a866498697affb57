using LINQPad;

using LINQPad.ExecutionModel;

using LINQPad.Extensibility.DataContext;

using LINQPad.Interop;

using LINQPad.LanguageServices;

using LINQPad.Reflection;


using static LINQPad.Util;

using Microsoft.CodeAnalysis;

using Microsoft.CodeAnalysis.CSharp;

using System;

using System.Collections.Generic;

using System.IO;

using System.Linq;

using System.Threading.Tasks;



#nullable enable



namespace LINQPad

{

    /// <summary>

    /// Implementation of <see cref="ICompilationServices" />, exposed to other assemblies as LINQPad.CompilationServices.

    /// </summary>

    public class CompilationServices : ICompilationServices

    {

        public static string LINQPadRuntimeCompiledVersionString => "9.11.10";



        /// <exclude />

        QueryCompiler? ICompilationServices.CreateQueryCompiler(QueryCore query, DataContextInfo? dcInfo, QueryCompiler? lastCompiler, QueryCompilationOptions options)

        {

            // Checks run C#, then F#, then VB. lastCompiler is cast with as, so a previous
            // compiler of another language arrives as null and the new one starts without it.
            if (query.QueryKind.IsCSharp())

                return new CSharpQueryCompiler (query, dcInfo, lastCompiler as CSharpQueryCompiler, options);



            if (query.QueryKind.IsFSharp())

                return new FSharpQueryCompiler (query, dcInfo, lastCompiler as FSharpQueryCompiler, options);



            if (query.QueryKind.IsVB())

                return new VBQueryCompiler (query, dcInfo, lastCompiler as VBQueryCompiler, options);



            // A query kind that matches none of the three languages yields no compiler instead of
            // an exception.
            return null;

        }



        /// <exclude />

        Copilot.ICopilot? ICompilationServices.GetCopilot() => CopilotLoader.Load();

        

        /// <exclude />

        LinqReference ICompilationServices.LinqReferenceFromQuery(QueryCore query, int queryIndex)

            => LinqReferenceResolver.FromQuery(query, queryIndex);



        INativeDisassembler ICompilationServices.CreateDisassembler() => new NativeDisassembler();

        ICSharpILDecompiler ICompilationServices.CreateDecompiler(string assemblyFile, Stream? pdbStream) => new CSharpILDecompiler(assemblyFile, pdbStream);

        IMemberDecompiler ICompilationServices.CreateMemberDecompiler() => new MemberDecompiler();

        IMemberDecompiler ICompilationServices.CreateMemberDecompiler(string? mainAssemblyPath, IEnumerable<string>? additionalReferences, string? targetFramework) =>

            new MemberDecompiler(mainAssemblyPath, additionalReferences, targetFramework);



        /// <exclude />

        CompilationOutput ICompilationServices.CompileForDataContext(CompilationInput input)

        {

            var syntaxTrees = input.SourceCode.Select(s => CSharpSyntaxTree.ParseText(s)).ToArray();



            var references = input.FilePathsToReference.Select(p => MetadataReference.CreateFromFile(p));



            // The assembly name is the output file name without its extension; for example, an
            // OutputPath ending in Schema.dll gives an assembly named Schema.
            var compilation = CSharpCompilation.Create(

                Path.GetFileNameWithoutExtension(input.OutputPath),

                syntaxTrees,

                references, 

                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));



            var diagnostics = compilation.GetDiagnosticsEx();



            // Errors are checked before Emit so that a failing build returns without writing
            // OutputPath.
            var errors = diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).Select(e => e.ToString()).ToArray();



			if (errors.Any())

			{

                // Only this error path fills SourceCodeAroundFirstError, built from the location
                // of the first error diagnostic.
                return new CompilationOutput

                {

                    Errors = errors, 

                    Warnings = diagnostics.Where(d => d.Severity == DiagnosticSeverity.Warning).Select(e => e.ToString()).ToArray(),

                    SourceCodeAroundFirstError = GetSurroundingSource (

                                                    diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).First().Location),

                    References = input.FilePathsToReference

                };

            }



            else {

                // Emit writes the library to OutputPath and reports its own diagnostics, which can
                // still contain errors. Successful is true only when none of them is an error.
                var emitResult = compilation.Emit(input.OutputPath);



                errors = emitResult.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).Select(e => e.ToString()).ToArray();

                var warnings = emitResult.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Warning).Select(e => e.ToString()).ToArray();



				return new CompilationOutput { Successful = ! errors.Any(), Errors = errors, Warnings = warnings, References = input.FilePathsToReference };

			}

		}



		static string? GetSurroundingSource (Location location)

		{

			// Errors that have no source location yield null.
			if (location == null || !location.IsInSource)

				return null;



			var src = location.SourceTree!.ToString();



			var line = location.GetMappedLineSpan().StartLinePosition.Line;



			if (line < 0)

				return null;



			// Splitting on newline alone leaves carriage returns from Windows line endings, so
			// each line strips \r and the pieces are rejoined with \r\n.
			var lines = src.Split ('\n');

			var lineStart = Math.Max (0, line - 5);

			var lineEnd = Math.Min (lines.Length - 1, line + 5);



			var linesBefore = string.Concat (lines.Skip (lineStart).Take (line - lineStart).Select (l => l.Replace ("\r", "") + "\r\n"));

			var thisLine = "===>" + lines[line].Replace ("\r", "") + "<===";

			var linesAfter = string.Concat (lines.Skip (line + 1).Take (lineEnd - line).Select (l => "\r\n" + l.Replace ("\r", "")));



			return linesBefore + thisLine + linesAfter;

		}

		

		/// <summary>

		/// Ensure that the given path, which MUST be a user-writable location, is accessible by sandboxed apps.

		/// </summary>

		public bool AssignTempFolderPermissions(string path) => WindowsFileUtil.AssignTempFolderPermissions(path);

        public bool CurrentUserHasFullFolderPermissions(string path) => WindowsFileUtil.CurrentUserHasFullFolderPermissions(path);



		// This is our MSAL entry point.

		internal Task<IAuthenticationToken> GetAccessTokenAsync(MsalRequestParams requestParams) => MSALHelper.GetAccessTokenAsync(requestParams);

		public void RegisterDeadProcess(uint pid) => MSALHelper.RegisterDeadProcess(pid);



        /// <exclude />

        public List<string> SmokeTestCopilot()

        {
            // Load throws if the Copilot assembly, its native runtime or an ICopilot
            // implementation cannot be found, so cli is never null here.
            var cli = CopilotLoader.Load();
            return cli.SmokeTestWriteSessionEventsFile();
        }
    }
}
