using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using FSharp.Compiler;
using FSharp.Compiler.CodeAnalysis;
using FSharp.Compiler.Diagnostics;
using FSharp.Compiler.Text;
using Microsoft.CodeAnalysis;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
#pragma warning disable CS1998

namespace LINQPad.LanguageServices;

/// <summary>
/// Parse results for one snippet, plus the checker and options that a later snippet may reuse.
/// </summary>
class FSharpParseData : InstanceTrackedObject
{
	public readonly FSharpParseFileResults ParseResults;
	public readonly Lazy<FSharpCheckFileAnswer> CheckAnswer;
	public readonly FSharpParsingOptions ParsingOptions;
	public readonly FSharpProjectOptions ProjectOptions;
	public readonly FSharpChecker Checker;
	public readonly string FakeSourceCodePathForFSharp;
	/// <summary>
	/// Gives each new checker its own temp subfolder. It is static and incremented without
	/// synchronization.
	/// </summary>
	static int _invalidationCount;

	public static Task<FSharpParseData> Parse (FSharpProgram program, CancellationToken cancelToken)
	{
		return Task.Run (() => ParseCore (program, cancelToken));
	}

	static FSharpParseData ParseCore (FSharpProgram program, CancellationToken cancelToken)
	{
		var folder = Path.GetDirectoryName (program.InputFilePath);

		if (! Directory.Exists (folder))
			Directory.CreateDirectory (folder);

		// The parent's checker is reused only when the target type, optimization and the reference
		// set all match. References are compared case-insensitively and without regard to order.
		var areFSharpVersionsCompatible = program.Parent?.RawParseData?.Checker != null
		       && program.Parent?.RawParseData?.ParsingOptions != null && program.Parent?.RawParseData?.ProjectOptions != null
		       && program.Input.IsExe == program.Parent.Input.IsExe
		       && program.Input.Optimize == program.Parent.Input.Optimize
		       && program.Input.References.Select (r => r.ToUpperInvariant ()).OrderBy (r => r).SequenceEqual (program.Parent.Input.References.Select (r => r.ToUpperInvariant ()).OrderBy (r => r));
		
		FSharpParsingOptions parsingOptions;
		FSharpProjectOptions projectOptions;
		FSharpChecker checker;
		string sourcePathForFSharp;

		if (areFSharpVersionsCompatible)
		{
			// This uses the cached service from the last snippet to make it faster. However, we
			// need to use the same filename as we did before in order to have sane error locations.
			parsingOptions = program.Parent.RawParseData.ParsingOptions;
			projectOptions = program.Parent.RawParseData.ProjectOptions;
			checker = program.Parent.RawParseData.Checker;
			sourcePathForFSharp = program.Parent.RawParseData.FakeSourceCodePathForFSharp;
		} else
		{
			// Create a new FSharpChecker. We need a unique filename to give to the checker, for two reasons:
			//
			//     1. It's a key to use for source code and compilations that are stored internally
			//     It's a key to use when storing intellisense resolution information internally
			//
			// Otherwise stale intellisense is give for:
			//
			//     let x = 1   // gives intellisense for x
			//     // << new line here gives stale intellisense for x >>
			//     let y = x
			var fakeFSharpSubfolder = Path.Combine (Settings.TempFolderBase, "FSharp", (_invalidationCount++).ToString ());
			var fsharpFileName = Path.Combine (fakeFSharpSubfolder, "LINQPadQuery.fs");

			// The language version follows the same user option that adds --langversion:preview to
			// the compile flags.
			var languageVersion = UserOptionsLive.Instance.UseLatestRoslynFeatures ? "PREVIEW" : "LATEST";
			var otherFSharpOptions = program.GetCommonCompilationFlags ().Concat (program.GetAllReferencesForInternalCompiler ()).ToArray ();
			sourcePathForFSharp = fsharpFileName;

			parsingOptions = new (new[] { sourcePathForFSharp },
			                                     false, FSharpList<string>.Empty, FSharpDiagnosticOptions.Default, languageVersion, false,
			                                     Microsoft.FSharp.Core.FSharpOption<bool>.Some (true), null, false, program.Input.IsExe);

			projectOptions = new (
				projectFileName: "query.fsproj",
				projectId: null,
				sourceFiles: new[] { sourcePathForFSharp },
				otherOptions: otherFSharpOptions,
				referencedProjects: Array.Empty<FSharpReferencedProject>(),
				isIncompleteTypeCheckEnvironment: false,
				useScriptResolutionRules: false,
				loadTime: DateTime.Now,
				unresolvedReferences: null,
				originalLoadReferences: FSharpList<Tuple<FSharp.Compiler.Text.Range, string, string>>.Empty,
				stamp: null
			);
				
			checker = FSharpChecker.Create (
				null,
				Microsoft.FSharp.Core.FSharpOption<bool>.Some (true),
				Microsoft.FSharp.Core.FSharpOption<bool>.Some (true),
				null,
				null,
				Microsoft.FSharp.Core.FSharpOption<bool>.Some (true),
				null,
				null,
				null,
				Microsoft.FSharp.Core.FSharpOption<bool>.Some (true),
				null,
				null,
				null);
		}

		var filename = sourcePathForFSharp;
		var source = SourceText.ofString (program.Input.Source);
		// The parse is given the same full path as the type check below.
		// Both must match the source file named in the options.
		var parseResults = FSharpAsync.RunSynchronously (checker.ParseFile (filename, source, parsingOptions, null, null), null, null);

		// Type checking is deferred until CheckAnswer is first read, and the Lazy is thread-safe,
		// so concurrent readers share one check.
		var checkAnswer = new Lazy<FSharpCheckFileAnswer> (() => FSharpAsync.RunSynchronously (checker.CheckFileInProject (parseResults, sourcePathForFSharp, 0, source, projectOptions, null), null, null), true);

		return new FSharpParseData (parsingOptions, projectOptions, checker, parseResults, checkAnswer, sourcePathForFSharp);
	}

	FSharpParseData (FSharpParsingOptions parseOptions, FSharpProjectOptions projectOptions, FSharpChecker checker, FSharpParseFileResults parseResults, Lazy<FSharpCheckFileAnswer> checkAnswer, string fakeSourceCodePathForFSharp)
	{
		ParsingOptions = parseOptions;
		ProjectOptions = projectOptions;
		Checker = checker;
		ParseResults = parseResults;
		CheckAnswer = checkAnswer;
		FakeSourceCodePathForFSharp = fakeSourceCodePathForFSharp;
	}
}
