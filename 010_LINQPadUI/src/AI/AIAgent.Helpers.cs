using LINQPad.AI;
using LINQPad.ExecutionModel;
using LINQPad.LanguageServices;
using LINQPad.Patcher;
using LINQPad.SumTypes;
using QuaneniaSoftware.Text;

namespace LINQPad.UI.AI;

partial class AIAgent
{
	/// <summary>The reply's diff (GetDiffAsync), as one of the answers that the agent gives.</summary>
	async Task<Either<Diff, NewCode, string, ResponseError>> ProcessDiffsBSync (string responseText)
	{
		var result = await GetDiffAsync (responseText);
		if (result.If (out ResponseError error, out var rest)) return error;
		if (rest.If (out Diff diff)) return diff;
		return (string)rest.Value;
	}

	/// <summary>
	/// What is wrong with a patch: the hunks that didn't apply (a diff error), else the compilation errors that its
	/// output has and the script didn't; null when there are none.
	/// </summary>
	async Task<ErrorReport> GetManufacturedErrorsBSync (PatchOutput patch)
	{
		var file = patch.Files[0];
		if (file.Errors.Length > 0)
			return new ErrorReport (string.Join ("\n\n", file.Errors.Select (e =>
				$"{e.Type}{(e.FailedMatch == null ? "" : $" (the hunk at line {e.FailedMatch.DiffLocation.StartLine + 1} of the diff)")}:\n{e.SuggestedFixYaml}")) + "\n",
				file.Errors.Length, true);

		var errors = await GetIntroducedCompilationErrorsBSync (file.OutputFullText);
		return errors == null ? null : new ErrorReport (errors, errors.Count (c => c == '\n'), false);
	}

	/// <summary>
	/// The errors (formatted for the model) that the code has when compiled as the script (same kind, connection,
	/// namespaces, references and packages) and that the script did not have at the start; null when there are none,
	/// or when the script is not C#.
	/// </summary>
	async Task<string> GetIntroducedCompilationErrorsBSync (string code)
	{
		var kind = TargetScriptKind ?? AssumedScriptKind;
		if (!kind.IsCSharp() || string.IsNullOrWhiteSpace (code)) return null;

		var doc = new CodeDocument();
		doc.SetText (code);
		var testQuery = new RunnableQuery
		{
			QueryKind = kind,
			Repository = Query.Repository,
			FrameworkResolver = Query.FrameworkResolver,
			AdditionalNamespaces = Query.AdditionalNamespaces,
			NamespacesToRemove = Query.NamespacesToRemove,
			AdditionalReferences = Query.AdditionalReferences,
			NuGetReferences = Query.NuGetReferences,
			Source = doc.CurrentSnapshot.GetText (LineTerminator.Newline)
		};
		var compiler = testQuery.GetCompiler (false, false);
		if (compiler == null || (await compiler.ParseAsync (CancelToken).CAF()).Program == null) return null;

		var existing = ErrorsAtStart.Select (e => e.Message).ToHashSet();
		var errors = AIUtils.GetCompilationErrors (doc, compiler).Where (e => !existing.Contains (e.Diagnostic.InvariantMessage)).ToArray();
		if (errors.Length == 0) return null;
		Log?.Log ("Compilation errors", errors.Length);
		return AIUtils.FormatErrors (doc.CurrentSnapshot, errors.Select (e => ((TextPosition?)e.Position, e.Diagnostic.InvariantMessage)), kind);
	}

	static bool IsBlockComment (string line) => line.TrimStart().StartsWith ("/*");

	/// <summary>Applies the accessibility fixes (GetAutoFixErrorChanges) to the document.</summary>
	void AutoFixErrors (CSharpQueryCompiler compiler, ICodeDocument doc, (TextPosition start, SourceDiagnostic error)[] errors) =>
		GetAutoFixErrorChanges (compiler, doc, errors)?.Apply();

	/// <summary>What a prompt is being built with (see BuildPrompt).</summary>
	record struct ApplyResult (bool isDiff, bool hasExistingText, bool canEmitCode, SystemPrompt sys);
}
