/*
 * Builds and compiles an F# snippet: parsing runs lazily through FSharpParseData, whose checker,
 * options and file path can be reused from the Parent program, and emitting either launches an
 * external fsc process when FSharpUtil.FscPath is set or calls the parsed checker's Compile
 * in-process. Both compile paths read the source from InputFilePath, so EmitAsync writes it first
 * and deletes it afterwards. Compiler positions are mapped back to editor coordinates by
 * subtracting EditorStartLine plus one from the line and IndentationOffset from the column.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;
using LINQPad.Threading;
using Microsoft.CodeAnalysis;
#pragma warning disable CS1998

namespace LINQPad.LanguageServices;

class FSharpProgram : UserProgram
{
	public static Version FSharpServicesAssemblyVersion => typeof (FSharp.Compiler.CompilerEnvironment).Assembly.GetName ().Version;
	readonly LazyTask<FSharpParseData> _parseData;
	internal FSharpProgram Parent { get; private set; }
	public readonly string InputFilePath;
	XmlDocProvider[] _docCache;

	public FSharpProgram (ProgramInput input, FSharpProgram parent, HashSet<string> lastCompiledAssemblyRefNames, bool isInteractive)
		: base (input)
	{
		InputFilePath = Path.ChangeExtension (input.AssemblyPath, ".fs");
		// The parse does not start here; it runs on the first GetValue call, from ParseAsync,
		// RawParseData or the in-process emit.
		_parseData = new LazyTask<FSharpParseData> (ct => FSharpParseData.Parse (this, ct));

		if (isInteractive)
			_docCache = input.References.Select (x => XmlDocProvider.Get (x, input.RuntimeVersion)).ToArray ();

		Parent = parent;

		// The parent's own Parent is cleared, so the chain of earlier programs stays one link long
		// and older programs are not kept reachable through it.
		if (Parent != null)
			Parent.Parent = null;

		LastCompiledAssemblyRefNames = lastCompiledAssemblyRefNames;
	}

	/// <summary>
	/// Returns null until the parse task has a value; FSharpParseData reads this on the parent to
	/// decide whether it can reuse the previous checker.
	/// </summary>
	public FSharpParseData RawParseData => IsSemanticDataReady ? _parseData.GetValue (CancellationToken.None).GetResult () : null;
	Task<FSharpParseData> GetParseData (CancellationToken cancelToken) => _parseData.GetValue (cancelToken);

	public override async Task<SourceDiagnostic[]> ParseAsync (CancellationToken cancelToken)
	{
		var parseInfo = await GetParseData (cancelToken).CAF ();

		return parseInfo.ParseResults.Diagnostics.Select (e => ToSourceDiagnostic (e, false)).ToArray ();
	}

	SourceDiagnostic ToSourceDiagnostic (FSharp.Compiler.Diagnostics.FSharpDiagnostic diag, bool addSourceMsg)
	{
		var msg = diag.Message;

		var rng = diag.Range;
		var f = rng.FileName;
		int? l = rng.StartLine is <= 60000 and >= 0 ? rng.StartLine - Input.EditorStartLine - 1 : -1;
		int? c = rng.StartLine is <= 60000 and >= 0 ? Math.Max (0, rng.StartColumn - Input.IndentationOffset) : 0;
		// A length is given only for single-line ranges; multi-line ranges leave it null.
		int? len = rng.EndLine == rng.StartLine ? rng.EndColumn - rng.StartColumn : null;

		var pl = new ProgramLocation (f, l, c, len, 0, false);

		return new SourceDiagnostic (pl, diag.Severity.IsWarning, diag.Subcategory, false, false, () => msg, () => msg, () => msg);
	}

	public override bool IsSemanticDataReady => _parseData.HasValue;

	public override string SourceFileExtension => ".fs";

	public override async Task<SourceDiagnostic[]> EmitAsync (string outputPath, CancellationToken cancelToken)
	{
		// Both compile paths take the source from this file, so it must be written before either
		// runs.
		File.WriteAllText (InputFilePath, Input.Source);

		try
		{
			// A configured external fsc path takes precedence over the in-process compiler.
			if (FSharpUtil.FscPath != null)
				return await Task.Run (() => EmitWithExternalCompiler (outputPath)).CAF ();

			var refs = GetAllReferencesForInternalCompiler ();

			var compilationOptions = new[] {"fsc.exe", "--out:" + outputPath, "--pdb:" + Path.ChangeExtension (outputPath, ".pdb")}
				.Concat (GetCommonCompilationFlags ())
				.Concat (refs)
				.Append (InputFilePath)
				.ToArray ();

			// Trace listeners are detached while the in-process compiler runs and restored
			// afterwards, even if the compile throws.
			var listeners = new TraceListener [Trace.Listeners.Count];
			Trace.Listeners.CopyTo (listeners, 0);
			Trace.Listeners.Clear ();

			try
			{
				var result = await Task.Run (() => EmitWithInternalCompiler (compilationOptions)).CAF ();
				return result;
			}
			finally
			{
				Trace.Listeners.AddRange (listeners);
			}
		}
		finally
		{
			// Don't delete the temp file if it's a .fsx snippet that calls Debugger.Launch; separating
			// the file allows the debugger to give us a better stack trace.
			if (! Input.Source.Contains ("Debugger.Launch"))
				Util.Try (() => File.Delete (InputFilePath));
		}
	}

	public HashSet<string> LastCompiledAssemblyRefNames { get; private set; }

	SourceDiagnostic[] EmitWithInternalCompiler (string[] compilationOptions)
	{
		// Blocks until the parse finishes, because compiling uses the checker created during
		// parsing.
		var parseInfo = GetParseData (CancellationToken.None).GetResult ();
		var check2 = parseInfo.Checker.Compile (compilationOptions, null);
		var (errors, _) = Microsoft.FSharp.Control.FSharpAsync.RunSynchronously (check2, null, null);

		return errors.Select ((d, n) => ToSourceDiagnostic (d, n == 0)).ToArray ();
	}

	// The F# compiler is actually a standard command-line executable. Rather than emulate this exactly,
	// we call fsc.exe directly.

	SourceDiagnostic[] EmitWithExternalCompiler (string outputPath)
	{
		var exe = FSharpUtil.FscPath;
		var refs = Input.References;

		// Prefixing the separator lets a bare "FSharp.Core.dll" match as well as a full path.
		var anyRefsToFSharpCore = refs.Any (r => (GlobalConstants.DirSep + r).ToLowerInvariant ().EndsWith ($"{GlobalConstants.DirSep}fsharp.core.dll"));

		// Without an FSharp.Core reference, mscorlib references are dropped and --noframework is
		// left out below, so fsc falls back to its default framework references.
		if (! anyRefsToFSharpCore)
			refs = refs.Where (r => ! r.ToLowerInvariant ().EndsWith ($"{GlobalConstants.DirSep}mscorlib.dll"));

		var options = new[] {"--out:" + outputPath, "--debug:full", "--utf8output", TargetTypeFlag}
			.Concat (new[] {anyRefsToFSharpCore ? "--noframework" : null})
			.Concat (new[] {FSharpUtil.NoCopyFSharpCoreParamRequired ? "--nocopyfsharpcore" : null})
			.Concat (new[] {Input.Optimize ? "--optimize+" : "--optimize-"})
			.Concat (new[] {"--define:DEBUG"})
			.Concat (refs.Select (r => "--reference:" + r))
			.Append (InputFilePath)
			.Where (o => o != null);

		var psi = new ProcessStartInfo {
			FileName = exe,
			RedirectStandardError = true,
			UseShellExecute = false,
			CreateNoWindow = true,
			StandardErrorEncoding = Encoding.UTF8
		};

		foreach (var option in options)
			psi.ArgumentList.Add (option);

		var sw = Stopwatch.StartNew ();
		using var process = Process.Start (psi);
		// Standard error is read to the end before waiting for exit, since it is the only
		// redirected stream.
		var err = process.StandardError.ReadToEnd ();
		process.WaitForExit ();
		sw.Stop ();

		var success = process.ExitCode == 0;

		// When stderr is empty, success yields no diagnostics and failure yields one generic
		// error.
		if (string.IsNullOrEmpty (err))
			return success ? new SourceDiagnostic[0] : new[] {new SourceDiagnostic (false, "Error compiling code snippet.")};

		return ParseErrors (err, ! success).ToArray ();
	}

	IEnumerable<SourceDiagnostic> ParseErrors (string errors, bool compilationFailed)
	{
		// Messages are split on blank lines, each block is flattened to a single line, and
		// repeated blocks are removed.
		var lines = errors
			.Trim ()
			.Split (new[]{"\r\n\r\n", "\n\n"}, StringSplitOptions.RemoveEmptyEntries)
			.Select (s => s.Trim ().Replace ("\r\n", " ").Replace ("\n", " "))
			.Distinct ();

		// Matches text such as "(12,5): error FS0039: message", capturing line, column, severity,
		// error code and message.
		var matches = lines
			.Select (s => Regex.Match (s,
				@"
					\(
						(\d+) \s* , \s* (\d+)
					\)
					\s* : \s* (error|warning) \s+ (.+?): \s+ (.*)", RegexOptions.IgnorePatternWhitespace))
			.Where (m => m.Success)
			.ToArray ();

		// If no block fits the pattern, the whole stderr text is reported as one diagnostic
		// without a location.
		if (! matches.Any ())
		{
			yield return new SourceDiagnostic (false, errors.Trim ());
			yield break;
		}

		foreach (var match in matches)
		{
			var line = 0;
			var column = 0;

			try
			{
				var sourceLine = int.Parse (match.Groups[1].Value);
				line = Math.Max (0, sourceLine > 60000 ? -1 : sourceLine - Input.EditorStartLine - 1);
				column = Math.Max (0, sourceLine > 60000 ? 0 : int.Parse (match.Groups[2].Value) - Input.IndentationOffset);
			} catch
			{
			}

			var isWarning = match.Groups[3].Value == "warning";
			var errorNumber = match.Groups[4].Value;
			var errorMessage = match.Groups[5].Value;

			// Only the first diagnostic notes that the external compiler produced it.
			if (match == matches[0])
				errorMessage += " (using external F# compiler)";

			yield return new SourceDiagnostic (new ProgramLocation (true, line, column),
			                                   isWarning, errorNumber, false, false, () => errorMessage);
		}
	}

	public IEnumerable<string> GetAllReferencesForInternalCompiler (HashSet<string> simpleNamesToInclude = null, bool asFlags = true)
	{
		// References inside the Windows desktop framework folder are always excluded, and
		// simpleNamesToInclude, when given, keeps only files whose name without extension is in
		// the set.
		return Input.References
			.Where (r => ! r.ToLowerInvariant ().Contains ($"{GlobalConstants.DirSep}microsoft.windowsdesktop.app{GlobalConstants.DirSep}"))
			.Where (r => simpleNamesToInclude == null || simpleNamesToInclude.Contains (Path.GetFileNameWithoutExtension (r)))
			.Prepend (Input.References.Any (r => (GlobalConstants.DirSep + r).ToLowerInvariant ().EndsWith ($"{GlobalConstants.DirSep}fsharp.core.dll")) ? null : FSharpUtil.RuntimePathForInternalCompiler, true)
			.Select (r => asFlags ? "--reference:" + r : r);
	}

	public string TargetTypeFlag => "--target:" + (Input.IsExe ? "exe" : "library");

	public IEnumerable<string> GetCommonCompilationFlags ()
	{
		// These flags are shared by the in-process emit and by the checker options built in
		// FSharpParseData; the preview language flag appears only when the user enables latest
		// features.
		return new[] {
			"--debug:full",
			"--define:DEBUG",
			TargetTypeFlag,
			"--simpleresolution",
			"--noframework",
			"--targetprofile:netcore",
			"--nowin32manifest",
			Input.Optimize ? "--optimize+" : "--optimize-",
			UserOptionsLive.Instance.UseLatestRoslynFeatures ? "--langversion:preview" : null
		}
		.Where (x => x != null);
	}

	/// <summary>
	/// Splitting on whitespace yields one entry per keyword, including the bang forms such as let!
	/// and yield!.
	/// </summary>
	public static readonly string[] Keywords = "abstract and as assert base begin class default delegate do done downcast downto elif else end exception extern FALSE finally for fun function global if in inherit inline interface internal lazy let let! match member module mutable namespace new not null of open or override private public rec return return! select static struct then to TRUE try type upcast use use! val void when while with yield yield!".Split ().ToArray ();
	public override string[] GetKeywords ()
	{
		return Keywords;
	}

	public override string[] GetContextualKeywords ()
	{
		return new string[0];
	}
}
