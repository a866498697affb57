/*
 * Builds and runs one AI coding request against a LINQPad script. The constructor captures the
 * editor state: code snapshot, caret, selection, errors and query settings. GetResponseBSync then
 * runs the pipeline and stores its result in Response. For CLR queries the pipeline optionally
 * loads the typed data context and asks the model which sample libraries to include, then builds
 * the main prompt and sends the primary request. The reply goes down one of two paths: diff
 * processing, in diff mode when it is not a full replacement, or new-code extraction with one
 * compile-and-retry round. The prompt is kept in _prompt, and RetryAsync appends follow-up
 * messages to it, so chat-export helpers work only after a response has been requested.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using QuaneniaSoftware.Text;
using LINQPad.AI;
using LINQPad.ExecutionModel;
using LINQPad.LanguageServices;
using LINQPad.NuGetInterop;
using LINQPad.SumTypes;
using LINQPad.Patcher;

namespace LINQPad.UI.AI;

partial class AIAgent
{
    const string Checkmark = "✓";

    /// <summary>
    /// Cache for the general sample summaries; it stays null until the LibrarySummaries getter
    /// first reads the embedded resource.
    /// </summary>
    static string _librarySummaries;

    /// <summary>
    /// Returns all LINQPad sample summaries, excluding UI libraries.
    /// </summary>
    public static string LibrarySummaries
    {
        get
        {
            // After the first read, every call returns the cached string without reopening the
            // resource.
            if (_librarySummaries != null) return _librarySummaries;

            // The resource name is the namespace of LINQPadSampleSummaryManager plus the XML file
            // name, looked up in that type's assembly.
            using var stream = typeof(LINQPadSampleSummaryManager).Assembly
                .GetManifestResourceStream(typeof(LINQPadSampleSummaryManager).Namespace + ".LINQPadSampleSummaries.xml");
            using var reader = new StreamReader(stream);
            return _librarySummaries = reader.ReadToEnd();
        }
    }

    /// <summary>
    /// Cache for the UI-only sample summaries, filled the same way as _librarySummaries.
    /// </summary>
    static string _uiLibrarySummaries;

    /// <summary>
    /// Returns all UI LINQPad sample summaries, i.e. those relevant to using the LINQPad UI.
    /// </summary>
    public static string UILibrarySummaries
    {
        get
        {
            if (_uiLibrarySummaries != null) return _uiLibrarySummaries;

            using var stream = typeof(LINQPadSampleSummaryManager).Assembly
                .GetManifestResourceStream(typeof(LINQPadSampleSummaryManager).Namespace + ".LINQPadUISampleSummaries.xml");
            using var reader = new StreamReader(stream);
            return _uiLibrarySummaries = reader.ReadToEnd();
        }
    }

    static int MaxUnfilteredTypedDataContextLength => 20000;

    /// <summary>
    /// Removes every occurrence of the caret, selection-start and selection-end marker strings,
    /// leaving plain text.
    /// </summary>
    public static string StripSpecialTokens(string diff) => diff.Replace(CaretMarker, "").Replace(SelectionStartMarker, "").Replace(SelectionEndMarker, "");

    public readonly ModelSelectorProps ModelSelectorProps;

    public readonly ITextSnapshot CodeSnapshot;
    public readonly string Instructions;
    public readonly string OriginalCode;
    public readonly string SubmittedErrorsText;
    public readonly int CaretOffset;
    public readonly int? SelectionStart;
    public readonly int? SelectionEnd;
    public readonly int TriviaFreeLength;
    public readonly bool IncludeDataContext;
    public readonly bool WriteUnitTests;
    /// <summary>
    /// Unlike the other captured state this array is writable; it holds only the submitted errors
    /// that carry a range, as start positions.
    /// </summary>
    public (TextPosition Position, string Message)[] ErrorsAtStart;

    public readonly IProgress<MessageProgress> Progress;
    public readonly CancellationToken CancelToken;

    public readonly AILog Log;

    public ScriptLanguage? TargetScriptKind { get; private set; } = null;

    public string CodeWithMarkers { get; private set; } = "";
    public string TypedDataContext { get; private set; } = "";
    public string TypedDataContextInstructions { get; private set; } = "";

    public readonly QueryCore Query;

    /// <summary>
    /// Program queries without a Main method are treated as Statements; ExtractCode uses this kind
    /// to match markdown fence names.
    /// </summary>
    readonly ScriptLanguage AssumedScriptKind;
    /// <summary>
    /// Both are fixed in the constructor and decide the wording of codingPurpose and the arguments
    /// passed to BuildPrompt.
    /// </summary>
    readonly bool InDiffMode, HasExistingText;
    /// <summary>
    /// Built by GetResponseCoreBSync and extended by RetryAsync; GetExtraUserMessageForChat
    /// dereferences it, so calling that first throws a NullReferenceException.
    /// </summary>
    Prompt _prompt;

    HashSet<PackageFamily> _downloadedNuGets = new();
    HashSet<string> _addedNamespaces = new();
    string _externalMarkerPrompt = "";

    public string ThinkingText => "Thinking...";
    public readonly string RespondingText = "Responding...";

    /// <summary>
    /// When set, ApplyCodeFixesBSync runs, and single-file diffs get a blank line inserted before
    /// edits that open with a block comment.
    /// </summary>
    bool _autoFixCodeRequired;
    bool _reportedModelTranslation;
    /// <summary>
    /// Readonly and not assigned in the constructor, so the data-context, library-lookup and
    /// error-fix steps it gates all run.
    /// </summary>
    readonly bool _enableAgent = true;
    public double Temperature = default;

    /// <summary>
    /// Holds exactly one of a diff, new code, plain reply text or an error; GetResponseBSync
    /// assigns it.
    /// </summary>
    public Either<Diff, NewCode, string, ResponseError> Response { get; private set; }

    public IEnumerable<PackageFamily> DownloadedNuGets => _downloadedNuGets;
    public IEnumerable<string> AddedNamespaces => _addedNamespaces;


    public AIAgent(ModelSelectorProps modelSelectorProps, string instructions, ITextSnapshot snapshot, int caretOffset,
        int? selectionStart, int? selectionEnd, bool includeDataContext, bool writeUnitTests,
        QueryCore query, bool hasMainMethod, int triviaFreeLength,
        IEnumerable<(TextSnapshotRange? Range, string Message)> errors, IProgress<MessageProgress> messageProgress,
        CancellationToken cancelToken = default, AILog log = null)
    {
        // A clone is stored rather than the caller's instance.
        ModelSelectorProps = modelSelectorProps.Clone();

        Instructions = instructions;
        CodeSnapshot = snapshot;
        OriginalCode = snapshot.GetText(LineTerminator.Newline);
        CaretOffset = caretOffset;
        SelectionStart = selectionStart;
        SelectionEnd = selectionEnd;

        IncludeDataContext = includeDataContext;
        Query = query;
        TriviaFreeLength = triviaFreeLength;

        // Unit tests are written only for C# queries that are not .cs files, whatever the caller
        // requested.
        WriteUnitTests = writeUnitTests && Query.QueryKind.IsCSharp() && !Query.IsCsFile;

        // Example: a trivia-free length of 150 gives whole-code mode, while 250 gives diff mode.
        InDiffMode = OriginalCode is not null && triviaFreeLength >= 200; // We use diff mode for scripts where the code length is significant.
        HasExistingText = !string.IsNullOrWhiteSpace(OriginalCode);

        AssumedScriptKind = Query.NonQuery ? (ScriptLanguage)999 :
                            Query.QueryKind == ScriptLanguage.Program && !hasMainMethod ? ScriptLanguage.Statements : // Without a Main method, assume statements.
                            Query.QueryKind;

        // SubmittedErrorsText covers all submitted errors, whereas ErrorsAtStart drops those
        // without a range and maps each range's start offset to a position.
        SubmittedErrorsText = ToErrorText(CodeSnapshot, errors);
        ErrorsAtStart = errors.Where(x => x.Range.HasValue).Select(x => (CodeSnapshot.OffsetToPosition(x.Range.Value.StartOffset), x.Message)).ToArray();

        Progress = messageProgress;
        CancelToken = cancelToken;
        Log = log;
    }

    public string GetExtraSystemPromptContentForChat()
    {
        // If _externalMarkerPrompt is empty, the leading blank lines added before the data-context
        // instructions are removed by the final Trim.
        var systemExtra = _externalMarkerPrompt.Trim();

        if (!string.IsNullOrEmpty(TypedDataContextInstructions))
            systemExtra += "\n\n" + TypedDataContextInstructions.Trim();

        return systemExtra.Trim();
    }

    public string GetExtraUserMessageForChat() => _prompt.User.ToStringForChatExport();

    void ReportThinking(string thought, int charsRecieved)
        => Progress?.Report(new MessageProgress(charsRecieved, thought, null));

    /// <summary>
    /// Only the message length is reported, as a character count; the text itself is not passed on.
    /// </summary>
    void ReportMessageText(string msg)
        => Progress?.Report(new MessageProgress(msg.Length, null, null));

    /// <summary>
    /// A step is both shown through Progress and written to the log, and both calls are skipped
    /// when their target is null.
    /// </summary>
    void ReportStep(string step)
    {
        Progress?.Report(new MessageProgress(0, null, step));
        Log?.Log("Progress Step", step);
    }

    public async Task<Either<Diff, NewCode, string, ResponseError>> GetResponseBSync() => Response = await GetResponseCoreBSync();

    async Task<Either<Diff, NewCode, string, ResponseError>> GetResponseCoreBSync()
    {
        string libInfo = null;

        // The typed data context is loaded for CLR queries and for SQL scripts, and a load error
        // ends the request early.
        if ((Query.IsClrQuery || AssumedScriptKind == ScriptLanguage.SQL) && _enableAgent)
        {
            if (await PopulateTypedDataContextAsync() is ResponseError dcError)
                return dcError;
        }

        // The sample-library lookup costs an extra model call and runs only for CLR queries; its
        // error also ends the request.
        if (Query.IsClrQuery && _enableAgent)
        {
            var libsRes = await GetLINQPadLibsAsync();

            if (libsRes.If(out ResponseError libsError, out libInfo))
                return libsError;
        }

        // Example: a source-generated query gets "comment on", an existing or long script gets
        // "make changes to", and an empty one gets "write code for".
        var codingPurpose = "Your purpose is to " + (Query.IsSourceGenerated ? "comment on" : InDiffMode || HasExistingText ? "make changes to" : "write code for") + " a LINQPad script in accordance with the user's instructions, or to briefly answer questions.";

        _prompt = BuildPrompt(InDiffMode, HasExistingText, codingPurpose, !Query.IsSourceGenerated, TypedDataContext, TypedDataContextInstructions);

        // The chosen sample text goes into the user message's Samples section, ahead of the
        // primary request.
        if (!string.IsNullOrWhiteSpace(libInfo))
            _prompt.User.Samples.Chunks.Add("The following LINQPad Samples and LINQPad APIs may be relevant:\n\n" + libInfo.Trim() + "\n\n(End of sample code)");

        ReportStep(ThinkingText);

        string resultText = null;

        if (string.IsNullOrWhiteSpace(resultText))
        {
            // The primary request uses the full prompt; a failed response is returned as the final
            // ResponseError.
            var response = await GetResponseTextAsync(_prompt, false, "Primary request");

            if (response.If(out ResponseError error, out resultText))
                return error;
        }

        // In diff mode a reply with a linqpad fence and no diff fence replaces the whole script,
        // so it goes through the new-code path instead.
        if (InDiffMode && !IsReplacementCode(resultText)) // Diff if not replacing all text.
        {
            var diffResult = await ProcessDiffsBSync(resultText);

            return diffResult.Match(d =>
            {
                if (_autoFixCodeRequired && d.Patch.Files.Length == 1)
                {
                    var origFile = d.Patch.Files[0];

                    if (origFile.Edits.Any(e => e.InsertLines.Any() && IsBlockComment(e.InsertLines[0])))
                    {
                        // All other file data (key, fuzz, input and output text, errors) is
                        // carried into the rebuilt patch as it was.
                        var newPatch = new PatchOutputFile(origFile.Key, origFile.Fuzz, origFile.Edits.Select(e => new Edit(e.LineIndex, e.DeleteLines,
                            e.InsertLines.Any() && IsBlockComment(e.InsertLines[0]) ? e.InsertLines.Prepend("").ToArray() : e.InsertLines)).ToArray(),
                            origFile.InputSelectedText, origFile.InputFullText, origFile.OutputFullText, origFile.Errors);

                        return new Diff(new PatchOutput(new[] { newPatch }), d.Explanation, d.RawDiffs);
                    }
                }

                return d;
            });
        }

        return await ProcessNewCodeBSync(resultText);
    }

    /// <summary>
    /// True only when fences were found, none is tagged diff, and at least one is tagged linqpad; a
    /// reply with both a linqpad and a diff fence counts as a diff.
    /// </summary>
    private static bool IsReplacementCode(string code)
    {
        var extractedFences = FenceUtil.ExtractFencedBlocks(code);

        return extractedFences is not null
               && !extractedFences.Where(f => f.Language == "diff").Any() // If we're doing a diff, even if only one block is submitted, we're diffing the code not replacing it.
               && extractedFences.Where(f => f.Language == "linqpad").Any();
    }

    /// <summary>
    /// Does nothing unless auto-fix is required, the query compiles with the C# compiler and
    /// parsing succeeds; then the editor document's current errors are handed to AutoFixErrors.
    /// </summary>
    public async Task ApplyCodeFixesBSync(QueryEditor editor)
    {
        if (!_autoFixCodeRequired) return;

        if (Query.GetCompiler(false, false) is not CSharpQueryCompiler cc) return;

        if (await cc.ParseAsync() == null) return; // Cannot parse!

        (TextPosition position, SourceDiagnostic diagnostic)[] errors = AIUtils.GetCompilationErrors(editor.Document, cc).ToArray();

        AutoFixErrors(cc, editor.Document, errors);
    }

    /// <summary>
    /// Without extracted code the raw reply is returned as plain text; otherwise the code is
    /// compiled and, if it introduces errors, the model gets one retry round.
    /// </summary>
    async Task<Either<NewCode, string, ResponseError>> ProcessNewCodeBSync(string responseText)
    {
        var extraction = ExtractCode(responseText);

        if (string.IsNullOrEmpty(extraction.Code))
            return responseText;

        var newErrors = await GetIntroducedCompilationErrorsBSync(extraction.Code);

        if (!string.IsNullOrWhiteSpace(newErrors) && _enableAgent)
        {
            ReportStep("Fixing errors...");

            // Replies over 3000 characters are asked for a unified diff against the first
            // submission rather than a full resubmission.
            bool fixWithDiff = responseText.Length > 3000;

            string errorExplanation =
                $"The code you wrote would generate the following compilation errors (the position of an error is denoted by the special marker {AIUtils.ErrorMarker}):";

            string fixWithoutDiffPrompt = "Please resubmit new code, or output an empty response if you can't fix it.";

            string fixWithDiffPrompt =
                "To correct your earlier submission, please submit a machine-parsable *Unified Diff*, wrapped in a diff fence (```diff). Take care to structure your diff correctly, because if LINQPad is unable to parse it, the operation will fail.";

            var retryResponse = await RetryAsync(_prompt, responseText, newErrors, errorExplanation, fixWithDiff ? fixWithDiffPrompt : fixWithoutDiffPrompt);

            if (retryResponse.If(out var retryError, out var secondTryText))
                return retryError;

            if (fixWithDiff)
            {
                // The diff is applied to the model's first code, not to OriginalCode, and it keeps
                // the first reply's explanation.
                var diffExtraction = ExtractDiffs(secondTryText, extraction.Code) with { Explanation = extraction.Explanation };

                if (diffExtraction?.Patch is not null && diffExtraction.Patch.Files[0].Errors.None()) // The patch output was OK. Check unfixed errors.
                {
                    // Ensure edit doesn't produce *more* errors.
                    var errorsFromDiffFix = await GetIntroducedCompilationErrorsBSync(diffExtraction.Patch.Files[0].OutputFullText);

                    if (errorsFromDiffFix is null)
                    {
                        ReportStep("Successfully fixed errors via patch.");
                        return new NewCode(diffExtraction.Patch.Files[0].OutputFullText, extraction.Explanation);
                    }

                    // Errors are compared by counting newline characters. Example: 4 before and 2
                    // after accepts the patch, 4 and 4 keeps the first code, and 4 and 6 falls
                    // through to a full-code retry.
                    var priorErrorCount = newErrors.Count(c => c == '\n');
                    var errorsAfterDiffFix = errorsFromDiffFix.Count(c => c == '\n');

                    if (errorsAfterDiffFix < priorErrorCount)
                    {
                        Log?.Log("Reduced errors via patch", $"{priorErrorCount} -> {errorsAfterDiffFix}");
                        return new NewCode(diffExtraction.Patch.Files[0].OutputFullText, extraction.Explanation);
                    }
                    else if (errorsAfterDiffFix == priorErrorCount)
                    {
                        Log?.Log("No improvement via patch", $"{priorErrorCount} -> {errorsAfterDiffFix}");
                        return extraction;
                    }
                    else
                    {
                        Log?.Log("Increased errors via patch", $"{priorErrorCount} -> {errorsAfterDiffFix} - will retry");
                    }
                }

                // RetryAsync appends two more follow-up messages, so the prompt now holds both
                // retry exchanges plus the same first reply again.
                retryResponse = await RetryAsync(_prompt, responseText, newErrors, errorExplanation, fixWithoutDiffPrompt);

                if (retryResponse.If(out retryError, out secondTryText))
                    return retryError;
            }

            // The second code wins only if it has no introduced errors or fewer newline-counted
            // errors; otherwise the first extraction is returned.
            var secondExtraction = ExtractCode(secondTryText) with { Explanation = extraction.Explanation };

            if (!string.IsNullOrEmpty(secondExtraction.Code))
            {
                var newErrors2 = await GetIntroducedCompilationErrorsBSync(secondExtraction.Code);

                if (newErrors2 is null || newErrors2.Count(c => c == '\n') < newErrors.Count(c => c == '\n'))
                {
                    if (newErrors2 is null)
                        ReportStep("Errors successfully fixed.");

                    return secondExtraction;
                }
            }
        }

        return extraction;
    }

    /// <summary>
    /// Builds a Diff from a reply; when the reply has no diff fences, the result has a null patch
    /// and the whole reply as its explanation.
    /// </summary>
    Diff ExtractDiffs(string text, string source)
    {
        // Fences inside the source, or fence lines added or removed in the diff, make the fence
        // parser treat fences as nestable so code fences inside diffs are not cut short.
        var hasDiffsInSource = Regex.IsMatch(source, "^\\s*```(?!`)", RegexOptions.Multiline) || Regex.IsMatch(text, "^[+-]\\s*```(?!`)", RegexOptions.Multiline);

        var extractedFences = FenceUtil.ExtractFencedBlocks(text, hasDiffsInSource, true);

        var diffsOnly = extractedFences.Where(f => f.Language == "diff").ToArray();

        if (!diffsOnly.Any())
            return new Diff(null, text, null);

        // Unlike new code blocks, we don't try to fix non-"diff" markdown as we HAVE to be sure the patch output is valid.
        var di = string.Join("\n", diffsOnly.Select((f, i) => i == 0 ? f.Code : RemoveThroughFirstHunk(f.Code)));

        // A non-empty diff with no line starting, after whitespace, with @@, + or - gets this
        // message as the Diff's fourth value.
        var ri = di.Length > 0 && !Regex.IsMatch(di, @"^\s*(@@|\+|\-)", RegexOptions.Multiline) ? "That's not a Unified Diff!" : null;

        // The source is passed as both arguments; when the result has no files the Diff's patch is
        // null, and the explanation is the reply text outside the diff fences.
        var po = DiffUtil.ApplyPatch(di, source, source);

        return new Diff(po.Files.Any() ? po : null, GetContentOutsideMatches(text, diffsOnly.Select(f => (f.Index, f.Length))), new[] { di }, ri);
    }

    /// <summary>
    /// Prefers all linqpad fences, joined; failing that, it accepts exactly one fence named after
    /// the assumed language's markdown name, provided it has at least 5 lines.
    /// </summary>
    NewCode ExtractCode(string text)
    {
        var allowIncompleteScript = true;

        // First let's try to find a script with the exact language raw name
        var extractedFences = FenceUtil.ExtractFencedBlocks(text);

        var scriptsOnly = extractedFences
            .Where(f => f.Language == "linqpad")
            .ToArray();

        if (!scriptsOnly.Any())
        {
            // Now let's try to find a script with the exact language markdown name - e.g., "C#"
            scriptsOnly = extractedFences
                .Where(f => AssumedScriptKind.MarkdownLanguageName().EqualsNoCaseOrdinal(f.Language))
                .ToArray();

            if (scriptsOnly.Length != 1)
                return new NewCode(null, text);

            // The line count is newlines plus one; for example, a block with 3 newlines has 4
            // lines and is rejected below.
            var si = scriptsOnly[0].Code.Count(c => c == '\n') + 1;

            // Let's do a sanity check here because we're now open to taking any old file - e.g., SQL or JSON. It can't be
            // less than 5 lines:
            if (si < 5) return new NewCode(null, text);

            // For a 7-line fallback block the code is kept, but the returned text still contains
            // the fence, because it is stripped only when this flag is true.
            allowIncompleteScript = si > 10;
        }

        var code = string.Join("\n", scriptsOnly.Select(f => f.Code));

        if (allowIncompleteScript)
            text = GetContentOutsideMatches(text, scriptsOnly.Select(f => (f.Index, f.Length)));

        return new NewCode(code, text);
    }

    /// <summary>
    /// Changes the given prompt itself: the model's earlier reply becomes an assistant message,
    /// followed by a user message that puts the error list between the two instructions.
    /// </summary>
    async Task<Either<string, ResponseError>> RetryAsync(Prompt prompt, string modelReply, string newErrors, string messageBefore, string messageAfter)
    {
        prompt.Followup.Add(new ChatMessage(RoleKind.Assistant, modelReply));
        prompt.Followup.Add(new ChatMessage(RoleKind.User, $"{messageBefore}\n\n{newErrors}\n{messageAfter}"));

        return await GetResponseTextAsync(prompt, false, "Retry after errors").CAF();
    }

    /// <summary>
    /// Asks the model, with a separate prompt listing the library summaries, which sample libraries
    /// apply. It returns null for an empty or NONE answer, and otherwise the input built from the
    /// named libraries.
    /// </summary>
    async Task<Either<string, ResponseError>> GetLINQPadLibsAsync()
    {
        var apiPurpose = "You are in a special mode whereby your sole purpose is to determine which LINQPad Sample Libraries (if any) would help you in correctly responding to the user. The sample libraries are described in the following XML:\n\n" + LibrarySummaries + "\n\nThe following additional libraries are related to using the LINQPad UI only. Do not request them unless the user seeks assistance on the LINQPad UI itself.\n\n" + UILibrarySummaries + "\n\n";

        var metaPrompt = BuildPrompt(InDiffMode, HasExistingText, apiPurpose, false, null, null);
        metaPrompt.System.Output.Chunks.Add("Your output must consist solely of a list of LINQPad Sample Library names (one per line). Choose up to 5. If no libraries are relevant to the user's question or instruction, output NONE. Do not output anything other than a list on library names or the word NONE.");
        metaPrompt.User.FinalMessage.Chunks.Add("[Remember not to output anything than library names (one per line) or the word NONE.]");

        var metaResponse = await GetResponseTextAsync(metaPrompt, true, "LINQPad Resources").CAF();

        if (metaResponse.If(out ResponseError metaError, out string libNames))
            return metaError;

        if (string.IsNullOrWhiteSpace(libNames) || libNames.Trim().EqualsNoCaseOrdinal("NONE"))
            return (string)null;

        // Each non-blank trimmed line counts as one library name; the "up to 5" limit is asked of
        // the model, not enforced here.
        var libs = libNames.Split("\n").Select(l => l.Trim()).Where(l => !string.IsNullOrWhiteSpace(l)).ToArray();

        if (!libs.Any())
            return (string)null;

        // Only names under 80 characters that do not start with '<' are listed, with backslashes
        // turned into slashes and a few long titles shortened for display.
        ReportStep("Researched these topics: " + libs.Where(l => l.Length < 80 && !l.TrimStart().StartsWith('<')).StringJoin(", ").Replace("\\", "/").Replace("All about Dump", "Dump").Replace("Cool things you can Dump", "Advanced").Replace("Charting with Chart()", "Charting"));

        return LINQPadSampleSummaryManager.GetInputForSampleLibs(libs);
    }
}
