/*
 * Converts a SQL query into a LINQPad LINQ query by chaining several chat requests to a language
 * model. A first request asks which tables the SQL uses and how hard it is to convert, and only
 * those tables' typed data context goes into the main prompt. The conversion reply must hold
 * exactly one code fence. Its code is compiled against the repository, and if that introduces
 * errors the model gets one chance to fix them. When the model supports reasoning hints and
 * several effort levels, a fast draft is posted first and may be returned early; otherwise a
 * reasoning pass follows. Each returned query gets a self-evaluation score that starts in the
 * background and is exposed through ScoreAsync.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Text.Implementation;
using LINQPad.AI;
using LINQPad.ExecutionModel;
using LINQPad.Extensibility.DataContext;
using LINQPad.SumTypes;

namespace LINQPad.UI.AI;

/// <summary>
/// Constructor parameters are captured into readonly fields. The members set during a run (schema,
/// Response, ScoreAsync, DatabaseDescription, FollowupUserChatMessage, AssumedScriptKind) are
/// overwritten by each call to GetResponseBSync.
/// </summary>
class SqlToLinqAgent(ModelSelectorProps modelSelectorProps, string sql, string instructions, bool allowShapedData, 
	Repository repository, 
	SqlToLinqAgent.OperationProgress progress,
	CancellationToken cancelToken = default,
	AILog log = null)
{
	/// <summary>
	/// Effort starts at Mid. When the selected model can reason, SetReasoningEffort replaces it
	/// before the main conversion request. ReasoningEffortActual of this object is used for every
	/// request that is not forced to think faster.
	/// </summary>
	public readonly ModelSelectorProps ModelSelectorProps = CloneWithMidEffort(modelSelectorProps);
	public readonly Repository Repository = repository;
	public readonly string SQL = sql;
	public readonly string UserInstructions = instructions;
	public readonly bool AllowShapedData = allowShapedData;
	public readonly OperationProgress Progress = progress;
	public readonly CancellationToken CancelToken = cancelToken;
	public readonly AILog Log = log;
	/// <summary>
	/// Filled by PopulateSchemaBSync at the start of each run. GetPreliminaryDataAsync and the
	/// typed data context filter read it, so it must be set before they run.
	/// </summary>
	IEnumerable<ExplorerItem> _schema;
	/// <summary>
	/// Passed as the think-faster flag to the compile-error fix request only, so setting it true
	/// sends that retry to the non-reasoning model at lowest effort.
	/// </summary>
	public bool KillReasoning = false;
	/// <summary>
	/// Ensures the message about using a different model for preliminary steps is reported at most
	/// once per instance.
	/// </summary>
	bool _reportedModelTranslation = false;
	/// <summary>
	/// Updated by GetNewCompilationErrorsBSync when the parser suggests switching between
	/// expression and statement syntax. Later compiles and error formatting then start from the
	/// kind the last code compiled as.
	/// </summary>
	public ScriptLanguage AssumedScriptKind = default;

	static ModelSelectorProps CloneWithMidEffort(ModelSelectorProps props)
	{
		var clone = props.Clone();
		clone.VariableReasoningEffort = ReasoningEffort.Mid;
		return clone;
	}

	// Minimum size after which the LLM context just becomes too big to be useful
	static int MaxUnfilteredTypedDataContextLength
		=> 20_000;

	/// <summary>
	/// Accuracy and quality are each 0–10 as parsed from the model's reply; Text is a markdown
	/// summary line.
	/// </summary>
	public record ScoreResult(int accuracy, int quality, string Text);
	/// <summary>
	/// Set by ScoreResponse to a task that is already running, or to a completed task holding null
	/// when no score applies; callers await it after the response returns.
	/// </summary>
	public Task<ScoreResult> ScoreAsync { get; private set; }
	public string DatabaseDescription { get; private set; }
	/// <summary>
	/// Holds the UserChat prompt, which has the task, guidelines, schema and SQL but not the
	/// fenced-output rules.
	/// </summary>
	public string FollowupUserChatMessage { get; private set; }

	// GetResponseBSync result
	public Either<string, ResponseError> Response { get; private set; }
	/// <summary>
	/// Stores the result in Response before returning it, so the last outcome can be read back
	/// later without awaiting again.
	/// </summary>
	public async Task<Either<string, ResponseError>> GetResponseBSync()
	{
		var result = await GetResponseCoreBSync();
		return (Response = result);
	}

	/// <summary>
	/// Progress itself may be null; of its members, only DraftResult is checked for null before
	/// use.
	/// </summary>
	public record OperationProgress(IProgress<int> CharsReceived, IProgress<string> Thinking, IProgress<string> Status,
		IProgress<string> NewStep, IProgress<string> DraftResult);

	void ReportThinking(string thought, int charsReceived)
	{
		Progress?.Thinking.Report(thought);
		// Counts are reported only when positive, because thoughts that did not come from the
		// model pass zero.
		if (charsReceived > 0) Progress?.CharsReceived.Report(charsReceived);
	}
	
	void ReportCharsReceived(int charCount) 
		=> Progress?.CharsReceived.Report(charCount);
	
	void ReportStep(string step)
	{
		Progress?.NewStep.Report(step);
		Log?.Log("Progress Step", step);
	}

	/// <summary>
	/// Once cancellation is requested, status updates stop, so the last status shown is the one
	/// from before the cancel.
	/// </summary>
	void ReportStatus(string status)
	{
		if (CancelToken.IsCancellationRequested) return;
		Progress?.Status.Report(status); 
		Log?.Log("Status", status);
	}

	async Task PopulateSchemaBSync()
	{
		// Dynamic-schema repositories take the schema from the data context info, which may be
		// null and then leaves _schema null; other repositories use the static schema explorer
		// items.
		if (Repository.DynamicSchema)
		{
			var dcm = DataContextManager.Get(Repository);
			var dcInfo = await dcm.GetDataContextInfo();
			_schema = dcInfo?.Schema;
		}
		else _schema = await Data.StaticDataContextManager.GetStaticSchemaExplorerItemsAsync(Repository);
	}

	/// <summary>
	/// Runs the stages in order: schema, preliminary analysis, prompt building, optional fast
	/// draft, main conversion, then scoring. Failures before the main conversion come back as
	/// ResponseError. After it, a usable draft is preferred over a failed or erroneous main reply.
	/// </summary>
	async Task<Either<string, ResponseError>> GetResponseCoreBSync()
	{
		await PopulateSchemaBSync();
		if (_schema == null) return new ResponseError("Unable to retrieve Data Context.");

		var prelimResponse = await GetPreliminaryDataAsync();
		// GetPreliminaryDataAsync returns null for a blank or lineless reply, and that arrives
		// here as a null result.
		if (prelimResponse == null) return new ResponseError("Unable to access database schema");
		if (prelimResponse.If(out var prelimError, out var prelimResults))
			return prelimError;
		if (prelimResults == null) return new ResponseError("Unable to access database schema");

		string difficultyMessage = prelimResults.Difficulty > 0 ? $"Reported conversion difficulty: **{prelimResults.Difficulty}/10**. " : "";
		// For example, difficulty 6 with tables Orders and Customers gives "Reported conversion
		// difficulty: **6/10**. Requested schema for **Orders**, **Customers**". A difficulty of 0
		// (none parsed) omits the first sentence.
		ReportStep(difficultyMessage + "Requested schema for " + string.Join(", ", prelimResults.TablesRequired.Select(t => $"**{t}**")));
		
		// Only the tables named in the preliminary reply are described to the model. They are
		// matched case-insensitively through the HashSet's comparer.
		var typedDataContext = AIUtils.GetTypedDataContextForLLM(_schema, true, e => prelimResults.TablesRequired.Contains(e.LLMMapsTo));
		
		DatabaseDescription = AIUtils.GetRepositoryDescriptionForLLM(Repository);
		if (DatabaseDescription != null) DatabaseDescription = "The script uses " + DatabaseDescription + ".";

		Prompt prompt = CreatePrompt(DatabaseDescription, AIUtils.IsEFCore(Repository), typedDataContext);
		
		FollowupUserChatMessage = prompt.UserChat;

		// canThinkFast means the provider offers more than one effort level for this model, which
		// is what allows a low-effort draft before the reasoning pass.
		bool canReason = ModelSelectorProps.SelectedModel.SupportsReasoningHints;
		bool canThinkFast = ModelSelectorProps.SelectedProvider.KnownProvider.GetSupportedEffortLevels(ModelSelectorProps.SelectedModel).IsMulti;
		bool postedDraft = false;
		string draftLinq = null;

		bool struggling = false;

		#region Reasoning and thinking logic
		if (canReason && canThinkFast)
		{
			// If we an write a draft with instant mode, serve it up immediately while we
			// figure out the better full reasoning response
			var draftConversionResponse = await PerformConversionBSync(prompt, true, "Writing first draft");
			if (draftConversionResponse.If(out var draft))
			{
				// Struggled is true whenever the draft needed a fix round, even if the fix worked,
				// and it later pushes effort to at least .75 in SetReasoningEffort.
				struggling = draft.Struggled;
				if (!draft.HasErrors)
				{
					Progress?.DraftResult?.Report("// SQL to LINQ conversion - FIRST DRAFT (" + ModelSelectorProps.SelectedModel.Name + "):\n\n" + draft.Linq);
					postedDraft = true; // so we can do the typing-thru effect to edit this into a better version
					draftLinq = draft.Linq;

					// Potentially return this right away if it's good enough
					if (prelimResults.Difficulty < 3)
					{
						// For easy queries (difficulty 0–2, including when no difficulty was
						// parsed) the draft is scored at low effort. It is returned if both scores
						// reach 9, and ScoreAsync then already holds that finished score.
						ScoreResponse(prompt, draft.Linq, true);
						var score = await ScoreAsync;
						Log?.Log("First draft score", score?.Text);
						if (score != null && score.accuracy >= 9 && score.quality >= 9)
							return draft.Linq;
					}
				}
			}
		}
		else if (!canReason && prelimResults.Difficulty >= 4)
		{
			// Without reasoning support there is no draft stage, and this warning appears only for
			// difficulty 4 or more.
			ReportStep("Reasoning options unavailable with this model. You might get suboptimal results.");
		}

		// Reached whether or not a draft was made, unless the early return above has already ended
		// the run.
		if (canReason)
		{
			// Now move to full reasoning mode
			SetReasoningEffort(prelimResults.Difficulty, struggling);
			ReportStep((postedDraft ? "Completed first draft. Refining response... " : "") + "Setting reasoning effort to " +
					   ModelSelectorProps.EffortDescription);
		}
		#endregion

		// Send the prompt + user message to the client and get the response
		var mainConversionResponse = await PerformConversionBSync(prompt, false, canReason ? "Refining response" : "Writing LINQ query");
		// If the main request fails outright, a posted draft is scored and returned in place of
		// the error.
		if (mainConversionResponse.If(out var mainError, out var mainReply))
		{
			if (draftLinq != null)
				return ScoreResponse(prompt, draftLinq);

			return mainError;
		}

		// The main reply still has compile errors after its fix round, so a draft that compiled
		// without introduced errors takes precedence. Without a draft, the erroneous code is
		// returned unscored and ScoreAsync completes with null.
		if (mainReply.HasErrors)
		{
			if (draftLinq != null)
				return ScoreResponse(prompt, draftLinq);

			ScoreAsync = Task.FromResult<ScoreResult>(null);
			return mainReply.Linq;
		}

		// Reached only when the main reply compiled without introduced errors, possibly after its
		// fix round.
		return ScoreResponse(prompt, mainReply.Linq);
	}

	/// <summary>
	/// Examples: difficulty 8 or more gives .9, difficulty 5–7 gives .75, difficulty 3 after a
	/// struggle gives .75, and difficulty 3 without one gives .5. A struggle never lowers effort
	/// below what difficulty alone gives.
	/// </summary>
	void SetReasoningEffort(int difficulty, bool previouslyScrewedUp)
	{
		if (difficulty >= 8)
			ModelSelectorProps.VariableReasoningEffort = new ReasoningEffort(.9);

		else if (difficulty >= 5 || previouslyScrewedUp)
			ModelSelectorProps.VariableReasoningEffort = new ReasoningEffort(.75);

		else ModelSelectorProps.VariableReasoningEffort = new ReasoningEffort(.5);
	}

	/// <summary>
	/// HasErrors is true when the returned code still has introduced compile errors; Struggled is
	/// true whenever a fix round was needed.
	/// </summary>
	record struct ConversionResult(string Linq, bool HasErrors, bool Struggled);
	/// <summary>
	/// Sends the system and user prompts, extracts the single fenced block and compiles it. If
	/// errors are introduced, the conversation plus the error list is sent once more. The fix is
	/// kept only if it compiles or has fewer error lines; otherwise the first reply returns marked
	/// with errors. A first reply without exactly one fence becomes a ResponseError carrying the
	/// model's text.
	/// </summary>
	async Task<Either<ConversionResult, ResponseError>> PerformConversionBSync(Prompt prompt, bool noReasoning, string taskDescription)
	{
		var primaryReply = default(string);
		if (primaryReply == null)
		{
			var primaryResponse = await GetResponseTextAsync(
			[
				new (RoleKind.System, prompt.System),
				new (RoleKind.User, prompt.User)
			], noReasoning, taskDescription);
			if (primaryResponse.If(out var primaryError, out primaryReply))
				return primaryError;
		}

		primaryReply = ExtractCode(primaryReply, out var isError);
		if (isError) return new ResponseError("The model was unable to perform the conversion:\n\n" + primaryReply);

		var errors = await GetIntroducedCompilationErrorsBSync(primaryReply);
		// Null or empty means no introduced errors, which also covers the case where no compiler
		// or parse result was available.
		if (string.IsNullOrEmpty(errors)) return new ConversionResult(primaryReply, false, false);

		// try once again
		string errorExplanation = "The code you wrote would generate the following compilation errors (the position of an error is denoted by the special marker " + AIUtils.ErrorMarker + "):";
		const string fixPrompt = "Please resubmit new code, or output an empty response if you can't fix it.";

		var errorFixResponse = await GetResponseTextAsync(
		[
			new(RoleKind.System, prompt.System),
			new(RoleKind.User, prompt.User),
			new(RoleKind.Assistant, primaryReply),
			new(RoleKind.User, errorExplanation + "\n\n" + errors + "\n\n" + fixPrompt)
		], KillReasoning, "Fixing errors");
		
		// If there was an error, return the previously built one (that at least compiles) 
		if (errorFixResponse.If(out var errorFixError, out var errorFixReply) || string.IsNullOrWhiteSpace(errorFixReply))
			return new ConversionResult(primaryReply, true, true);

		errorFixReply = ExtractCode(errorFixReply, out isError);
		if (isError) return new ConversionResult(primaryReply, true, true);
		
		var errors2 = await GetIntroducedCompilationErrorsBSync(errorFixReply);
		// Newline counts stand in for error counts. For example, a first error list with 3
		// newlines and a second with 1 accepts the fix, still flagged HasErrors. An equal or
		// larger count keeps the original reply.
		if (errors2 == null || errors2.Count(c => c == '\n') < errors.Count(c => c == '\n'))
		{
			if (errors2 == null) ReportStep("Errors successfully fixed.");
			return new ConversionResult(errorFixReply, errors2 != null, true);
		}

		return new ConversionResult(primaryReply, true, true);
	}

	/// <summary>
	/// Trims the reply and looks for fenced blocks. Exactly one block yields its code. Zero or
	/// several blocks mean the whole trimmed reply is treated as the model's explanation, and
	/// isError is set.
	/// </summary>
	string ExtractCode(string reply, out bool isError)
	{
		reply = reply.Trim();

		// Exactly one fenced block is expected; anything else is treated as an explanation from the model
		var blocks = FenceUtil.ExtractFencedBlocks(reply).ToArray();

		if (blocks.Length == 1)
		{
			isError = false;
			return blocks[0].Code;
		}

		isError = true;
		return reply;
	}

	public static readonly string ErrorMarker = "/*⟪Error⟫*/";

	/// <summary>
	/// Starts the scoring request right away and returns linq unchanged, so callers can return the
	/// query while the score arrives later through the ScoreAsync property. The local function
	/// shadows that property, hence the this.ScoreAsync assignment below.
	/// </summary>
	string ScoreResponse(Prompt prompt, string linq, bool noReasoning = false)
	{
		async Task<ScoreResult> ScoreAsync()
		{
			string guidelines = 
				"Your purpose is to help with translating SQL to LINQ.\r\n\r\n" + 
				/* language=markdown */ $"{DatabaseDescription}\r\n\r\n" +
				/* language=markdown */ $"You will be given the following:\r\n\r\n- Default Guidelines\r\n- User Guidelines\r\n- A Typed DataContext in C#\r\n- The SQL to translate\r\n\r\nUser Guidelines override Default Guidelines.\t\t\t";

			// The scoring conversation replays the UserChat task as the request, presents linq as
			// the assistant's answer, then asks for two scores and a one-sentence summary.
			var messages = new[]
			{
				/* language=markdown */ new ChatMessage(RoleKind.User, guidelines + "\n\n" + prompt.UserChat),
				/* language=markdown */ new ChatMessage(RoleKind.Assistant, linq),
				/* language=markdown */ new ChatMessage(RoleKind.User, "I want you to output two lines. On the first line, output two numbers separated by commas. The first number is a score out of 10 on how well this LINQ query matches the behavior of the SQL query. The second number is a score out of 10 on the quality of the LINQ query and how well it conforms to the guidelines provided for writing LINQ queries. On the second line, output one sentence summarizing the overall quality of the query. Be impartial: the LINQ may have been written by yourself or another model.")
			};

			// This request uses the noReasoning flag passed in, so a first draft is scored on the
			// faster path while the final reply uses the current effort.
			var response = await GetResponseTextAsync(messages, noReasoning, "Conversion complete. Performing self-evaluation.").CAF();
			
			// Any error response maps to null, and a reply without a newline cannot hold the two
			// required lines; both give a null score.
			var newmsg = response.Match(error => null);
			if (string.IsNullOrEmpty(newmsg) || !newmsg.Contains('\n')) return null;

			var lines = newmsg.Split('\n', StringSplitOptions.RemoveEmptyEntries); 
			if (lines.Length < 2) return null;

			// For example, the reply "9,8\nReads clearly." gives [9,8] and the text
			// "**Self-evaluation**: Reads clearly. **9/10** for accuracy and **8/10** for style.".
			// A first line of "9", "9,x" or "11,8" yields null, because there must be exactly two
			// numbers, each parsing within 0–10.
			var scoreScores = lines[0].Trim().Split(',').Select(x => int.TryParse(x.Trim(), out var r) ? r : -1).ToArray();
			if (scoreScores.Length != 2 || scoreScores.Any(s => s < 0 || s > 10)) return null;

			return new ScoreResult(
				scoreScores[0], scoreScores[1],
				$"**Self-evaluation**: {newmsg.Substring(newmsg.IndexOf('\n') + 1).Trim()} **{scoreScores[0]}/10** for accuracy and **{scoreScores[1]}/10** for style.");
		}
		this.ScoreAsync = ScoreAsync();
		return linq;
	}

	/// <summary>
	/// System holds the role and the output-format rules. User holds the guidelines, schema and SQL
	/// plus a fence reminder. UserChat holds the same guidelines under a task heading, for scoring
	/// and follow-up chat.
	/// </summary>
	record Prompt(string System, string User, string UserChat);
	
	/// <summary>
	/// The EF Core GroupBy note is added to the default guidelines only when isEFCore is true.
	/// AllowShapedData chooses between asking for shaped or flat results.
	/// </summary>
	Prompt CreatePrompt(string dbName, bool isEFCore, string typedDataContext)
	{
		string efFix = isEFCore ?
@"

EF Core GroupBy Limitation: After group ... by ... into g, do NOT use let to pre-compute aggregates on the group (e.g., let total = g.Sum(...)). EF Core cannot translate this. Instead, place all aggregates directly in the select clause. If you need to reuse an aggregate value for ordering, project into an intermediate result first:

// ❌ WRONG - causes translation error
group x by x.Key into g
let total = g.Sum(y => y.Amount)
orderby total descending
select new { total, Count = g.Count() }

// ✓ CORRECT - all aggregates in select, then reorder via 'into'
group x by x.Key into g
select new { Total = g.Sum(y => y.Amount), Count = g.Count() } into result
orderby result.Total descending
select result"
		: "";

		string defaultGuidelinesSection =
/* language=markdown */ $@"# Default Guidelines

LINQ offers abstraction opportunities not present in SQL, often allowing for simpler and more intuitive queries. Be sure to leverage these opportunities, emitting a LINQ query that's as simple and elegant as the abstraction allows, while maintaining correctness. Favor a *deep conversion* over a *transliteration*. A good strategy in achieving this is to ask what the SQL query is trying to accomplish, then translate those requirements into LINQ.
		
In particular, *DO NOT MANUALLY JOIN* tables when association properties exist - always use the association properties where possible!

Ensure that your LINQ query does not contain unnecessary moving parts or repetition; where permitted, utilize constructs such as the `let` keyword to avoid repeating non-trivial expressions.

Your LINQ query should output the same results as the SQL query, but it can (and usually should) be structured differently, for optimal clarity and simplicity.

Where necessary, use `EF.Functions` (in EF Core) or `SqlMethods` (in LINQ-to-SQL) to ensure correct behavior, and consider the nuances of case-sensitivity.

Where query syntax and method syntax will both do an equally good job, favor query syntax except with simple single-operator queries, or queries that are nicely expressed on a single line. Mixing the two syntaxes is fine.

Take care to honor C#'s restrictions with expression trees; *do not use the null-propagating operator* in a database query. {efFix}

Should it simplify the query to use .AsEnumerable() to perform part of the query locally, this is a perfectly valid approach if it doesn't result in fetching extra data from the server. Include a comment to justify your use of .AsEnumerable() in this scenario.

Avoid excessive round-tripping; in particular, do not emit LINQ that makes a round-trip per row.

{(AllowShapedData ? "Where appropriate, emit shaped data, including collections in your final projection." : "The user has indicated that they want flat result sets, to match what SQL outputs.")}

If the query cannot be translated to LINQ, emit a **C# comment** explaining why, and with suggestions on what they could do (for instance, creating a view or table-valued function).

Where appropriate, include C# comments to make your query easier for the user to understand.";
		
		string userStructure = 
$@"# User Guidelines

{UserInstructions}

# Typed DataContext

The LINQPad script subclasses `TypedDataContext`, so members of `TypedDataContext` can be accessed directly in the LINQPad script.

{typedDataContext}

# SQL

```sql
{SQL}
```

Please translate the SQL to LINQ.";

		// User and UserChat both embed this text, so scoring sees the same guidelines the
		// conversion used.
		string guidelinesAndUserStructure = defaultGuidelinesSection + "\r\n\r\n" + userStructure;

		return new Prompt(
			System: $"Your purpose is to translate SQL to LINQ, suitable for execution in LINQPad.\r\n\r\n" +
					/* language=markdown */ $"{dbName}\r\n\r\n" +
					$"You will be given the following:\r\n\r\n- Default Guidelines\r\n- User Guidelines\r\n- A Typed DataContext in C#\r\n- The SQL to translate\r\n\r\nUser Guidelines override Default Guidelines.\r\n\r\nYou must output either:\r\n- a C# LINQ query in a ```csharp code fence with no other text or content, OR:\r\n- a message (with no fence) explaining why you cannot write the LINQ query.\r\n\r\nWhen writing the C# LINQ query, you have two options:\r\n\r\nOption 1: (LINQPad Expression mode) Write the LINQ query as a single *C# expression* (with no trailing semicolon or variable assignments or calls to Dump).\t\t\t\r\nOption 2: (LINQPad Statements mode) Write a series of C# statements (*each* ending in a semicolon), calling Dump() on anything you wish to output.\r\n\r\nIn most simple scenarios, use Option 1. Use Option 2 when separate statements are necessary or desirable (for instance, to avoid repetition or add clarity). With Option 2, your script will end up looking similar to a C# top-level program; remember that C# is not JavaScript; DO NOT structure your script as a series of statements ending in an expression. It must be either one expression or all statements!",
			User: guidelinesAndUserStructure + " Remember not to output anything other than a C# expression or C# statement(s) in a ```csharp fence (or an error message).",
			UserChat: "# Task\n\nYour task is to translate SQL to LINQ, suitable for execution in LINQPad.\n\n" + guidelinesAndUserStructure);
	}

	/// <summary>
	/// TablesRequired is case-insensitive, and Difficulty is 0 when the reply carried no trailing
	/// number.
	/// </summary>
	record PreliminaryData(HashSet<string> TablesRequired, int Difficulty);
	/// <summary>
	/// Gives the model every mapped collection table and asks which ones the SQL uses, plus a
	/// difficulty out of 10. Returns null for a blank or lineless reply. Returns a ResponseError,
	/// holding the reply after its first character, when the reply starts with an asterisk after
	/// leading whitespace.
	/// </summary>
	async Task<Either<PreliminaryData, ResponseError>> GetPreliminaryDataAsync()
	{
		// Descend walks the schema tree through Children; only items that have both a collection
		// property name and a mapped SQL name are offered.
		var tableNames = _schema.Descend(x => x.Children).Where(x => x.LLMCollectionPropertyName != null && !string.IsNullOrEmpty(x.LLMMapsTo))
			.Select(x => x.LLMMapsTo).ToArray();

		// Naive approach: use the LLM itself to determine which tables are required for the SQL. We'll look up only those!

		string systemPrompt = @"You will be asked a question regarding a SQL query. Respond by listing only table/view names, one per line, followed at the end by a number. If you are unable to answer the question, output an asterisk followed by a one-sentence explanation of what went wrong. Do not output anything else.";
		
		string message = 
@$"I have a database which contains the following tables and views:

```
{String.Join("\n", tableNames)}
```

Given the following SQL query:

```sql
{SQL}
```

Which tables/views does the SQL query use? List only table/view names, one per line. At the very end, output a number indicating how difficult it would be, out of 10, to convert this query into LINQ. If you are unable to answer the question, output an asterisk followed by a one-sentence explanation of what went wrong.";

		// The table-listing request always runs on the faster, lowest-effort path.
		var response = await GetResponseTextAsync(
		[
			new ChatMessage(RoleKind.System, systemPrompt),
			new ChatMessage(RoleKind.User, message)
		], true, "Fetching database schema").CAF();
		
		if (response.If(out var tablesError, out var reply))
			return tablesError;

		if (string.IsNullOrWhiteSpace(reply))
		{
			return null;
		}

		// If we get an error (prefixed by a '*'), return it
		if (reply.TrimStart().StartsWith('*'))
			return new ResponseError(reply[1..]);

		var lines = reply.Split("\n", StringSplitOptions.RemoveEmptyEntries);
		if (lines.Length == 0) return null;
		
		int difficulty = 0;
		// For example, "Orders\nCustomers\n4" has the all-digit last line "4", giving difficulty 4
		// and tables {Orders, Customers}. If the last line is not all digits, difficulty stays 0
		// and every line counts as a table.
		bool hasDifficulty = lines.Last().All(Char.IsDigit);
		if (hasDifficulty) int.TryParse(lines.Last(), out difficulty);

		return new PreliminaryData(
			TablesRequired: lines[..(hasDifficulty ? ^1 : ^0)].Select(l => l.Trim()).Where(l=>!string.IsNullOrWhiteSpace(l)).ToHashSet(StringComparer.OrdinalIgnoreCase), 
			Difficulty: difficulty);
	}

	/// <summary>
	/// Produces XML listing each mapped table with its SQL name. It can also list the table's
	/// related parent, child and one-to-one tables and its .NET type name.
	/// </summary>
	public string GetDatabaseOutlineForLLM(IEnumerable<ExplorerItem> schema, bool includeRelations, bool includeDotNetMappings)
	{
		var collectionProperties = schema.Descend(x => x.Children)
			.Where(x => x.LLMCollectionPropertyName != null && x.LLMMapsTo != null);

		// LINQ to XML skips null content, so absent relations or disabled options add no
		// attribute. ParentTables come from ManyToOne icons, and ChildTables from OneToMany and
		// ManyToMany icons.
		var rootNodes = new XElement("DatabaseTables",
			from q in collectionProperties
			let relatedTo = q.Children.Where(c => !string.IsNullOrEmpty(c.HyperlinkTarget?.LLMTypeName) && !string.IsNullOrEmpty(c?.HyperlinkTarget.LLMMapsTo)).ToArray()
			let parents = relatedTo.Where(c => c.Icon == ExplorerIcon.ManyToOne).ToArray()
			let children = relatedTo.Where(c => c.Icon == ExplorerIcon.OneToMany || c.Icon == ExplorerIcon.ManyToMany).ToArray()
			let oneToOnes = relatedTo.Where(c => c.Icon == ExplorerIcon.OneToOne).ToArray()
			select new XElement("Table",
				new XAttribute("SqlName", q.LLMMapsTo),
				includeRelations && children.Any() ? new XAttribute("ChildTables", string.Join(",", children.Select(x => x.HyperlinkTarget.LLMMapsTo))) : null,
				includeRelations && parents.Any() ? new XAttribute("ParentTables", string.Join(",", parents.Select(x => x.HyperlinkTarget.LLMMapsTo))) : null,
				includeRelations && oneToOnes.Any() ? new XAttribute("OneToOneTables", string.Join(",", oneToOnes.Select(x => x.HyperlinkTarget.LLMMapsTo))) : null,
				includeDotNetMappings ? new XAttribute("DotNetTypeName", q.LLMTypeName) : null));

		return rootNodes.ToString();
	}
	
	/// <summary>
	/// Wraps the code in a fresh document so error positions can be formatted against its snapshot.
	/// Returns null when there are no errors or no compiler result. Otherwise it returns an error
	/// list formatted with AssumedScriptKind, which GetNewCompilationErrorsBSync may just have
	/// changed.
	/// </summary>
	async Task<string> GetIntroducedCompilationErrorsBSync(string newCode)
	{
		var newDoc = new CodeDocument();
		newDoc.AppendText(QuaneniaSoftware.Text.TextChangeTypes.Custom, newCode);

		var newErrors = await GetNewCompilationErrorsBSync(newDoc);
		if (newErrors == null || !newErrors.Any()) return null;

		return AIUtils.FormatErrors(newDoc.CurrentSnapshot, newErrors.Select(e => ((TextPosition?)e.Item1, e.Item2)), AssumedScriptKind);
	}
	
	/// <summary>
	/// Returns null when no compiler, parse result or program is obtained, and callers treat that
	/// as no errors.
	/// </summary>
	async Task<(TextPosition, string)[]> GetNewCompilationErrorsBSync(ICodeDocument newDoc)
	{
		// Compiled as the kind assumed so far, so that the kind stays the one the code last compiled as.
		var testQuery = new RunnableQuery { Repository = Repository, QueryKind = AssumedScriptKind };

		// The text is taken with CRLF line endings and used as the query source.
		var newCode = newDoc.CurrentSnapshot.GetText(LineTerminator.CarriageReturnNewline);
		testQuery.Source = newCode;

		var compiler = testQuery.GetCompiler(false, false);
		if (compiler == null) return null;
		
		var parseResults = await compiler.ParseAsync(default);
		if (parseResults == null) return null;
		
		if (parseResults?.Program == null) return null;
		
		// Switch to expression or statement syntax to meet model expectations
		if (parseResults.SuggestedLanguageChange is {} newKind)
		{
			testQuery.QueryKind = AssumedScriptKind = newKind;
			compiler = testQuery.GetCompiler(false, false);
			if (compiler == null) return null;
		
			parseResults = await compiler.ParseAsync(default);
			if (parseResults == null) return null;
			
			if (parseResults?.Program == null) return null;
		}
		
		// Errors are read from the compiler that parsed last, which is the one for the switched
		// kind when a change was suggested.
		var errors = AIUtils.GetCompilationErrors(newDoc, compiler).ToArray();

		return errors.Select(e => (e.Item1, e.Item2.InvariantMessage)).ToArray();
	}

	/// <summary>
	/// Sends the messages and gathers the streamed reply into one string, reporting status,
	/// thinking and received chars along the way. With forceThinkFaster, the provider's
	/// non-reasoning counterpart runs at lowest effort. Otherwise the selected model runs at the
	/// effort currently set on ModelSelectorProps.
	/// </summary>
	async Task<Either<ResponseError, string>> GetResponseTextAsync(IList<ChatMessage> messages, bool forceThinkFaster, string taskDescription)
	{
		ReportStatus(taskDescription);
		var model = ModelSelectorProps.SelectedModel;
		if (forceThinkFaster)
		{
			var oldModel = model;
			model = AIUtils.ToNonReasoningModel(ModelSelectorProps.SelectedProvider, model);
			if (model != oldModel && !_reportedModelTranslation)
			{
				ReportStep("Using " + model.Name + " for preliminary steps");
				_reportedModelTranslation = true;
			}
		}

		var client = ModelSelectorProps.SelectedProvider.GetChatClient();
		
		var input = new ChatInput(Messages: messages,
			ReasoningEffort: forceThinkFaster ? ReasoningEffort.Lowest : ModelSelectorProps.ReasoningEffortActual);

		var reportedThinkingStatus = false;

		// The thinking callback is created only when Progress is set. Its first call switches the
		// status to "(thinking...)", and its text counts toward received chars only when it came
		// from the model.
		Progress<ThinkingProgress> thinking = null;
		if (this.Progress != null)
			thinking = new Progress<ThinkingProgress>(p =>
			{
				if (!reportedThinkingStatus)
					ReportStatus(taskDescription + " (thinking...)");
				reportedThinkingStatus = true;
				ReportThinking(p.Text, p.FromModel ? p.Text.Length : 0);
			});
		
		var sw = Stopwatch.StartNew();
		var response = client.GetChatStream(model, input, CancelToken, thinking, Log);
		var sb = new StringBuilder();
		bool gotMsg = false;
		await foreach (var responseLine in response.CAF())  
		{
			// We actually have a message so we're basically just responding. No need to keep reporting we're thinking
			if (!gotMsg)
			{
				ReportStatus(taskDescription + " (responding...)");
				gotMsg = true;
			}
			
			// Cancellation is checked on each streamed chunk and surfaces as an
			// OperationCanceledException from this method, not as a ResponseError.
			CancelToken.ThrowIfCancellationRequested();
			// A chunk carrying an error ends the stream. The sent messages are logged without a
			// reply, and the error is returned while any partial text is dropped.
			if (responseLine.If(out var error, out var chatMsg))
			{
				if (Log != null)
					LogMessages(messages);
				Log?.Log("Response Error", error.Message);
				return error;
			}
			
			ReportCharsReceived(chatMsg.Text.Length);
			sb.Append(chatMsg.Text);
		}
		var reply = sb.ToString();
		
		// On success, the log records the conversation with the reply appended as the assistant
		// turn.
		if (Log != null)
			LogMessages(messages.Append(new (RoleKind.Assistant, reply)));
		
		return reply;

		// Each log entry includes the effective model, the reasoning effort and the time elapsed
		// since the request started.
		void LogMessages(IEnumerable<ChatMessage> messages)
			=> AIUtils.LogMessages("Messages - " + taskDescription, ModelSelectorProps.SelectedProvider, model, input.ReasoningEffort,
				sw.Elapsed, messages, Log);
	}
}
