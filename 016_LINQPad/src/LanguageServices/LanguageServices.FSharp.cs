/*
 * Parses, type-checks and compiles F# snippets, turning compiler diagnostics into editor-relative
 * SourceDiagnostic values. FSharpProgram wraps one snippet and lazily builds an FSharpParseData on
 * first request; the parse data holds a checker, parsing and project options, parse results and a
 * deferred full type check. When the previous program's parse data is finished and its settings
 * and references match, the checker and options are reused instead of being rebuilt. EmitAsync
 * writes the source to disk, then compiles either in-process through the checker or by running an
 * external compiler whose error text is parsed with a regular expression.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using FSharp.Compiler;
using FSharp.Compiler.CodeAnalysis;
using FSharp.Compiler.Diagnostics;
using FSharp.Compiler.Symbols;
using FSharp.Compiler.Text;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using static LINQPad.GlobalConstants;

namespace LINQPad.LanguageServices
{
	internal class FSharpProgram : UserProgram
	{
		public static Version FSharpServicesAssemblyVersion => typeof(CompilerEnvironment).Assembly.GetName().Version;

		/// <summary>
		/// Runs FSharpParseData.Parse at most once, on the first GetParseData call;
		/// IsSemanticDataReady and RawParseData read its state without starting it.
		/// </summary>
		readonly LazyTask<FSharpParseData>? _parseData;

		XmlDocProvider[]? _docCache;

		internal FSharpProgram? Parent { get; private set; }
		public readonly string InputFilePath;
		
		public FSharpProgram(ProgramInput input, FSharpProgram? parent, HashSet<string>? lastCompiledAssemblyRefNames, bool isInteractive) : base(input)
		{
			InputFilePath = QuerySourcePath;
			_parseData    = new LazyTask<FSharpParseData>(ct => FSharpParseData.Parse(this, ct));

			// Only interactive programs get one doc provider per reference, in reference order.
			if (isInteractive) _docCache = input.References.Select(x => XmlDocProvider.Get(x, input.RuntimeVersion)).ToArray();

			Parent = parent;
			
			// Clearing the parent's own Parent keeps just one level of ancestry, so older programs
			// are not reachable through this chain.
			if (Parent != null)
				Parent.Parent = null;
			
			LastCompiledAssemblyRefNames = lastCompiledAssemblyRefNames;
		}


		/// <summary>
		/// Returns default until the parse has finished, so callers never block here; once ready,
		/// GetResult reads an already completed task.
		/// </summary>
		public FSharpParseData? RawParseData => IsSemanticDataReady ? _parseData!.GetValue(CancellationToken.None).GetResult() : default;
		Task<FSharpParseData>                      GetParseData(CancellationToken cancelToken) => _parseData!.GetValue(cancelToken);

		public override async Task<SourceDiagnostic[]> ParseAsync(CancellationToken cancelToken)
		{
			var parseInfo = await GetParseData(cancelToken).CAF();

			return parseInfo.ParseResults.Diagnostics.Select(e => ToSourceDiagnostic(e, false)).ToArray();
		}

		SourceDiagnostic ToSourceDiagnostic(FSharpDiagnostic diag, bool addSourceMsg)
		{
			var msg      = diag.Message;
			var range    = diag.Range;

			// Line numbers are shifted from the compiled text to the editor, e.g. StartLine 12
			// with EditorStartLine 5 gives 12 - 5 - 1 = 6. A start line outside 0..60000 yields
			// line -1 and column 0. The length is set only for single-line ranges and is null
			// otherwise.
			var loc = new ProgramLocation(
				range.FileName, 
				range.StartLine is <= 60000 and >= 0 ? range.StartLine - Input.EditorStartLine - 1 : -1, 
				range.StartLine is <= 60000 and >= 0 ? Math.Max(0, range.StartColumn - Input.IndentationOffset) : 0, 
				range.EndLine != range.StartLine ? null : range.EndColumn - range.StartColumn);

			return new SourceDiagnostic(loc, diag.Severity.IsWarning, diag.Subcategory, false, false, false, 
				                            () => msg, () => msg, () => msg, null);
		}

		public override bool IsSemanticDataReady => _parseData!.HasValue;


		public override string SourceFileExtension => ".fs";

		public override async Task<SourceDiagnostic[]> EmitAsync(string outputPath, CancellationToken cancelToken)
		{
			// Both compiler paths read the snippet from InputFilePath, so the source must be on
			// disk before either runs.
			Directory.CreateDirectory(Path.GetDirectoryName(InputFilePath)!);
			File.WriteAllText(InputFilePath, Input.Source);

			TraceListener[]? oldListeners = null;
			
			try
			{
				// A configured external compiler path takes priority, and the internal checker is
				// not used for emitting.
				if (FSharpUtil.FscPath != null) 
					return await Task.Run(() => EmitWithExternalCompiler(outputPath)).CAF();

				var refs = GetAllReferencesForInternalCompiler();

				// The argument array is laid out like a command line: compiler name, output and
				// pdb paths, shared flags, references, and the source file last.
				var compilationOptions = new[] { "fsc.exe", "--out:" + outputPath, "--pdb:" + Path.ChangeExtension(outputPath, ".pdb") }
				                         .Concat(GetCommonCompilationFlags())
				                         .Concat(refs)
				                         .Append(InputFilePath)
				                         .ToArray();

				// Outside the UI, trace listeners are detached during the in-process compile, and
				// the finally block puts the saved ones back.
				if (!Program.InUI)
				{
					oldListeners = Trace.Listeners.OfType<TraceListener>().ToArray();
					Trace.Listeners.Clear();
				}

				return await Task.Run(() => EmitWithInternalCompiler(compilationOptions)).CAF();
			}
			finally
			{
				if (oldListeners != null)
				{
					Trace.Listeners.Clear();
					Trace.Listeners.AddRange(oldListeners);
				}
				
				// The temporary source file (and its folder) is kept when the snippet contains "Debugger.Launch"
				// and removed otherwise, with any delete failure passed to Util.Try.
				if (!Input.Source.Contains("Debugger.Launch")) 
					Util.Try(() => { File.Delete(InputFilePath); Directory.Delete(Path.GetDirectoryName(InputFilePath)!); });
			}
		}
		
		public HashSet<string>? LastCompiledAssemblyRefNames { get; private set; }
		
		SourceDiagnostic[] EmitWithInternalCompiler(string[] compilationOptions)
		{
			// Blocks until the shared parse data exists because emitting goes through that parse
			// data's checker.
			var parseData = GetParseData(CancellationToken.None).GetResult();
			
			var emit   = parseData.Checker.Compile(compilationOptions, null);
			var result = FSharpAsync.RunSynchronously(emit, null, null);
			
			return result.Item1.Select((d, n) => ToSourceDiagnostic(d, n == 0)).ToArray();
		}

		SourceDiagnostic[] EmitWithExternalCompiler(string outputPath)
		{
			var fscPath = FSharpUtil.FscPath;

			var refs = Input.References;

			// Prefixing DirSep lets a bare "FSharp.Core.dll" match as well as a full path ending
			// in it, compared case-insensitively.
			var anyFsharpCoreRefs = refs.Any(r => (DirSep + r).ToLowerInvariant().EndsWith($"{DirSep}fsharp.core.dll"));

			// With no FSharp.Core reference, mscorlib references are dropped and --noframework is
			// left off.
			if (!anyFsharpCoreRefs)
				refs = refs.Where(r => !r.ToLowerInvariant().EndsWith($"{DirSep}mscorlib.dll"));

			var optLevel = Input.Optimize ? "--optimize+" : "--optimize-";
			var args = new[] {
				$"--out:\"{outputPath}\"",
				"--debug:full",
				"--utf8output",
				TargetTypeFlag,
				anyFsharpCoreRefs ? "--noframework" : null,
				FSharpUtil.NoCopyFSharpCoreParamRequired ? "--nocopyfsharpcore" : null,
				optLevel,
				"--define:DEBUG"
			}
				.Concat(refs.Select(r => $"--reference:\"{r}\""))
				.Append($"\"{InputFilePath}\"")
				.Where(o => o != null!);

			var arguments = string.Join(" ", args);

			var psi = new ProcessStartInfo
			{
				FileName               = fscPath,
				Arguments              = arguments,
				RedirectStandardError  = true,
				UseShellExecute        = false,
				CreateNoWindow         = true,
				StandardErrorEncoding  = Encoding.UTF8,
			};

			var sw = Stopwatch.StartNew();
			
			using var proc = Process.Start(psi)!;
			
			// Only standard error is redirected and read; standard output is not captured.
			var errors = proc.StandardError.ReadToEnd();
			proc.WaitForExit();
			
			sw.Stop();

			bool Succeeded() => proc.ExitCode == 0;

			// Empty error output means success when the exit code is 0, and a single generic error
			// otherwise.
			if (string.IsNullOrEmpty(errors))
				return Succeeded() ? [] : [new SourceDiagnostic(false, "Error compiling code snippet.")];

			return ParseErrors(errors, !Succeeded()).ToArray();
		}

		IEnumerable<SourceDiagnostic> ParseErrors(string errors, bool compilationFailed)
		{
			// Messages are split on blank lines, each block flattened onto one line and exact
			// duplicates removed. The pattern expects text such as "(10,8): error FS0001:
			// message", capturing line, column, severity, error code and message.
			var matches = errors.Trim().Split(["\r\n\r\n", "\n\n"], StringSplitOptions.RemoveEmptyEntries)
			                    .Select(s => s.Trim().Replace("\r\n", " ").Replace("\n", " ")).Distinct()
			                    .Select(s => Regex.Match(s, @"
					\(
						(\d+) \s* , \s* (\d+)
					\)
					\s* : \s* (error|warning) \s+ (.+?): \s+ (.*)", RegexOptions.IgnorePatternWhitespace))
			                    .Where(m => m.Success).ToArray();

			// When no blocks remain, the whole trimmed output becomes one diagnostic without a
			// location.
			if (!matches.Any())
			{
				yield return new SourceDiagnostic(false, errors.Trim());

				yield break;
			}

			foreach (var match in matches)
			{
				var line = 0;
				var column = 0;
				try
				{
					var sourceLine = int.Parse(match.Groups[1].Value);
					line = Math.Max(0,       sourceLine > 60000 ? -1 : sourceLine - Input.EditorStartLine - 1);
					column = Math.Max(0, sourceLine > 60000 ? 0 : int.Parse(match.Groups[2].Value) - Input.IndentationOffset);
				}
				catch {}

				var isWarning = match.Groups[3].Value == "warning";
				var errorNumber = match.Groups[4].Value;
				var errorMessage = match.Groups[5].Value;

				// Only the first diagnostic carries the note about the external compiler.
				if (match == matches[0]) errorMessage += " (using external F# compiler)";

				yield return new SourceDiagnostic(new ProgramLocation(true, line, column), isWarning, errorNumber, false, false, false, () => errorMessage);
			}
		}

		/// <summary>
		/// References under the Windows desktop runtime folder are skipped, and an optional set of
		/// simple file names limits the rest. When no FSharp.Core is referenced, the runtime path
		/// for the internal compiler is put first. With asFlags false the raw paths are returned.
		/// </summary>
		public IEnumerable<string> GetAllReferencesForInternalCompiler(HashSet<string>? simpleNamesToInclude = null, bool asFlags = true) => 
			Input.References
			     .Where(r => !r.ToLowerInvariant().Contains($"{DirSep}microsoft.windowsdesktop.app{DirSep}"))
			     .Where(r => simpleNamesToInclude == null || simpleNamesToInclude.Contains(Path.GetFileNameWithoutExtension(r)))
			     .Prepend(Input.References.Any(r => (DirSep + r).ToLowerInvariant().EndsWith($"{DirSep}fsharp.core.dll")) ? null : FSharpUtil.RuntimePathForInternalCompiler)
			     .Where(r => r != null)
			     .Select(r => asFlags ? "--reference:" + r : r);

		public string TargetTypeFlag => "--target:" + (Input.IsExe ? "exe" : "library");

		/// <summary>
		/// Used both for in-process emitting and for the checker's project options, so parsing and
		/// compiling see the same flags.
		/// </summary>
		public IEnumerable<string> GetCommonCompilationFlags() => new[] {
			"--debug:full",
			"--define:DEBUG",
			TargetTypeFlag,
			"--simpleresolution",
			"--noframework",
			"--targetprofile:netcore",
			"--nowin32manifest",
			Input.Optimize ? "--optimize+" : "--optimize-",
			UserOptionsLive.Instance.UseLatestRoslynFeatures ? "--langversion:preview" : null
		}.Where(x => x != null!);

		/// <summary>
		/// Split with no separator, so the string is cut on whitespace.
		/// </summary>
		public static readonly string[] Keywords = "abstract and as assert base begin class default delegate do done downcast downto elif else end exception extern FALSE finally for fun function global if in inherit inline interface internal lazy let let! match member module mutable namespace new not null of open or override private public rec return return! select static struct then to TRUE try type upcast use use! val void when while with yield yield!".Split();

		public override string[] GetKeywords() => Keywords;
		
		public override string[] GetContextualKeywords() => Array.Empty<string>();
	}

	class FSharpParseData : InstanceTrackedObject
	{
		public readonly FSharpParseFileResults ParseResults;
		/// <summary>
		/// The full type check is deferred until first read and runs at most once.
		/// </summary>
		public readonly Lazy<FSharpCheckFileAnswer> CheckAnswer;
		public readonly FSharpParsingOptions ParsingOptions;
		public readonly FSharpProjectOptions ProjectOptions;
		public readonly FSharpChecker Checker;
		/// <summary>
		/// Every program that reuses its parent's checker also takes over this path.
		/// </summary>
		public readonly string FakeSourceCodePathForFSharp;

		public static Task<FSharpParseData> Parse(FSharpProgram program, CancellationToken cancelToken)
		{
			return Task.Run(() => ParseCore(program, cancelToken));
		}
		
		static int _invalidationCount;
		
		static FSharpParseData ParseCore(FSharpProgram program, CancellationToken cancelToken)
		{
			FSharpChecker checker;
			FSharpParsingOptions parsingOptions;
			FSharpProjectOptions projectOptions;
			string sourcePathForFSharp;
			
			// Reuse needs the parent's parse data to be already complete and its exe/library kind,
			// optimize setting and references to match. References are compared case-insensitively
			// and regardless of order.
			if (program.Parent?.RawParseData?.Checker != null &&
				program.Parent?.RawParseData?.ParsingOptions != null &&
				program.Parent?.RawParseData?.ProjectOptions != null &&
				program.Input.IsExe == program.Parent.Input.IsExe &&
				program.Input.Optimize == program.Parent.Input.Optimize &&
				program.Input.References.Select(r => r.ToUpperInvariant()).OrderBy(r => r).SequenceEqual(program.Parent.Input.References.Select(r => r.ToUpperInvariant()).OrderBy(r => r)))
			{
				parsingOptions = program.Parent.RawParseData.ParsingOptions;
				projectOptions = program.Parent.RawParseData.ProjectOptions;
				checker = program.Parent.RawParseData.Checker;
				
				sourcePathForFSharp = program.Parent.RawParseData.FakeSourceCodePathForFSharp;
			}
			else
			{
				var commonCompilationFlags = program.GetCommonCompilationFlags();
				var refs = program.GetAllReferencesForInternalCompiler();

				var compileArgs = commonCompilationFlags.Concat(refs).ToArray();

				// we need to do this since the folder name is part of the namespace
				// (otherwise, we'd have to remove namespace conflicts when code is namespaceless)
				
				sourcePathForFSharp = Path.Combine(Settings.TempFolderBase, "FSharp", (_invalidationCount++).ToString(), "LINQPadQuery.fs");

				parsingOptions = new FSharpParsingOptions([sourcePathForFSharp], false, ListModule.Empty<string>(), FSharpDiagnosticOptions.Default,
				                                          UserOptionsLive.Instance.UseLatestRoslynFeatures ? "PREVIEW" : "LATEST", false, true, null, false, program.Input.IsExe);

				projectOptions = new FSharpProjectOptions("query.fsproj", null, [sourcePathForFSharp], compileArgs,
				                                          [],
				                                          false, false, DateTime.Now, null, ListModule.Empty<Tuple<FSharp.Compiler.Text.Range, string, string>>(), null);
				
				// A new checker is created only when options change, so reused programs share one
				// checker instance.
				checker = FSharpChecker.Create(null, true, true, null, null, true, null, null, null, true, null, null, null, null);
			}

			ISourceText source = SourceText.ofString(program.Input.Source);

			// Parsing and the type check are given the full path, which the parsing options list as the
			// (last) source file, so top-level code needs no module declaration; the call blocks the
			// worker thread started by Parse.
			var parseResults = FSharpAsync.RunSynchronously(checker.ParseFile(sourcePathForFSharp, source, parsingOptions, null, null), null, null);
			// The isThreadSafe flag set to true makes concurrent readers share one type-check run.
			var checkAnswer = new Lazy<FSharpCheckFileAnswer>(() => FSharpAsync.RunSynchronously(checker.CheckFileInProject(parseResults, sourcePathForFSharp, 0, source, projectOptions, null), null, null), true);

			return new FSharpParseData(parsingOptions, projectOptions, checker, parseResults, checkAnswer, sourcePathForFSharp);
		}

		FSharpParseData(FSharpParsingOptions parseOptions, FSharpProjectOptions projectOptions, FSharpChecker checker, FSharpParseFileResults parseResults, Lazy<FSharpCheckFileAnswer> checkAnswer, string fakeSourceCodePathForFSharp)
		{
			ParsingOptions = parseOptions;
			ProjectOptions = projectOptions;
			Checker = checker;
			ParseResults = parseResults;
			CheckAnswer = checkAnswer;
			FakeSourceCodePathForFSharp = fakeSourceCodePathForFSharp;
		}
	}
}
