/*
 * Builds the prompts that LINQPad's AI assistant sends to a chat model, and streams back the
 * replies. PopulateTypedDataContextAsync loads the repository schema and passes it to
 * GetFilteredDCAsync. When the schema is large, GetFilteredDCAsync first asks the model which
 * tables or types it needs, then keeps only those. The resulting text is stored in
 * TypedDataContext and TypedDataContextInstructions. BuildPrompt assembles the system and user
 * sections from the script kind, diff mode, existing code, errors and namespaces, and accepts
 * schema text through its typedDC parameters. GetResponseTextAsync flattens a Prompt into chat
 * messages, streams the reply while reporting progress, and records the exchange in the AI log.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using LINQPad.AI;
using LINQPad.Extensibility.DataContext;
using LINQPad.ExecutionModel;
using LINQPad.SumTypes;

namespace LINQPad.UI.AI;

partial class AIAgent
{
	/// <summary>
	/// Returns null both on success and when there is nothing to add. A ResponseError is returned
	/// only when the schema-filtering model call fails, and in that case neither TypedDataContext
	/// field is set.
	/// </summary>
	async Task<ResponseError?> PopulateTypedDataContextAsync()
	{
		if (!IncludeDataContext || Query.Repository == null) return null;

		IEnumerable<ExplorerItem>? schema;

		// A dynamic schema is read from the data context manager, and a static one from the static
		// manager. If either source yields null, the method returns early and leaves both fields
		// untouched.
		if (Query.Repository.DynamicSchema)
		{
			var dcInfo = await DataContextManager.Get(Query.Repository).GetDataContextInfo().CAF();
			schema = dcInfo?.Schema;
		}
		else
		{
			schema = await Data.StaticDataContextManager.GetStaticSchemaExplorerItemsAsync(Query.Repository).CAF();
		}

		if (schema == null) return null;	

		// Filtering may itself call the model, so its error is passed straight back to the caller.
		if ((await GetFilteredDCAsync(schema).CAF()).If(out var dcError, out var code))
			return dcError;

		// Blank schema text leaves both fields unset rather than adding an empty section.
		if (string.IsNullOrWhiteSpace(code)) return null;

		var sb = new StringBuilder();
		if (AssumedScriptKind == ScriptLanguage.SQL)
		{
			// For SQL scripts the schema is framed as simplified SQL, and the dialect, when known,
			// goes into the separate instructions field.
			TypedDataContext = "The schema of the database follows. Note that this is simplified SQL (the syntax may not be strictly correct for the SQL dialect in actual use):\n\n" + code;

			var db = Query.Repository?.GetDialect();
			// PostgreSQL gets an extra note because its quoting rules for mixed-case identifiers
			// differ from the other dialects.
			if (db == "PostgreSQL") db += ". This means you must follow the rules for Postgres, including quoting non-lowercase identifiers";

			if (!db.IsEmpty())
				TypedDataContextInstructions = "The database uses " + db + ".";
		}
		else
		{
			// For C# scripts the schema is presented as the TypedDataContext type definition,
			// followed by fixed LINQ guidance.
			TypedDataContext = "The script subclasses TypedDataContext, a typed data context in LINQPad. Its members can be used without qualification. Following is its type definition. All members are public.\n\n" + code.Trim() + "\n\n(End of typed data context)";
			TypedDataContextInstructions = @"When writing LINQ queries, remember that LINQ is not SQL! So unless asked otherwise, *use association properties* where available, avoid joining where possible, and don't be afraid to emit shaped data. Take care to honor C#'s restrictions with expression trees; *do not use the null-propagating operator* in a database query.";

			// The repository description is appended only when it is non-empty.
			var repoDescription = AIUtils.GetRepositoryDescriptionForLLM(Query.Repository);
			if (!string.IsNullOrEmpty(repoDescription))
				TypedDataContextInstructions += " The script uses " + repoDescription + ".";
		}

		return null;
	}
	
	/// <summary>
	/// Either returns the whole schema, or makes a preliminary model round trip to pick which parts
	/// to keep. It falls back to the bare outline when the model selects nothing.
	/// </summary>
	public async Task<Either<string, ResponseError>> GetFilteredDCAsync(IEnumerable<ExplorerItem> schema)
	{
		var isSql = AssumedScriptKind == ScriptLanguage.SQL;

		// If the DC length is reasonable, we'll just pass the full thing
		
		if (GetFullTypedDataContextLength(schema) < MaxUnfilteredTypedDataContextLength)
		{
			return isSql
				? AIUtils.GetSqlDatabaseForLLM(schema)
				: AIUtils.GetTypedDataContextForLLM(schema);
		}

		// Otherwise, let's get the full outline so we can extract which types we'll be sending to the LLM

		var dcPurpose = $"You are in a special mode whereby your sole purpose is to determine which tables/views {(isSql ? "" : "in an OR/M ")}(if any) would help you in correctly responding to the user. {(isSql ? "The tables/views in the database are as follows" : "The tables are captured in the types returned by the properties in the following TypedDataContext")}:\n\n";
		// The outline is the compact listing shown to the model for selection. It is also the
		// fallback result when the model answers NONE.
		var outline = isSql ? AIUtils.GetSqlTablesOutlineForLLM(schema) : AIUtils.GetTypedDataContextOutlineForLLM(schema);

		// Reuses BuildPrompt with canEmitCode false, which skips every code-output instruction,
		// and passes no schema text, so the model sees only the outline.
		var dcPrompt = this.BuildPrompt(InDiffMode, HasExistingText, purpose: dcPurpose + outline, canEmitCode: false);

		dcPrompt.System.Output.Chunks.Add($"Your output must consist solely of a list of {(isSql ? "table/view names" : "type names from the TypedDataContext")} (one per line). Choose up to 15. If you don't need any {(isSql ? "tables/views" : "types")} to respond to the user's question or instruction, output NONE. Do not output anything other than a list of names, or the word NONE.");

		dcPrompt.User.FinalMessage.Chunks.Add($"Remember not to output anything other than {(isSql ? "table/view" : "type")} names (one per line) or the word NONE.");

		// forceThinkFaster switches to a non-reasoning model at the lowest effort, and the log
		// entry is headed "Filter Schema".
		var dcResponse = await GetResponseTextAsync(dcPrompt, true, "Filter Schema").CAF();
		if (dcResponse.If(out var dcError, out var tableNames))
			return dcError;

		// A blank reply or NONE (after trimming, in any case) means no filtering was chosen.
		if (!String.IsNullOrWhiteSpace(tableNames) && !tableNames.Trim().EqualsNoCaseOrdinal("NONE"))
		{
			// Example: the reply "Customer\r\n orders \n\n" splits on \n, trims away the \r and
			// spaces, and drops the blank line, giving {Customer, orders}. Because the set ignores
			// case, "orders" still matches a schema item named "Orders".
			var tableSet = tableNames.Split("\n")
									 .Select(l => l.Trim())
									 .Where(l => !String.IsNullOrWhiteSpace(l))
									 .ToHashSet(StringComparer.OrdinalIgnoreCase);

			// Names containing spaces are left out of the progress report only; they stay in the
			// set.
			ReportStep("Requested schema for " + string.Join(", ", tableSet.Where(t => !t.Contains(' '))));

			// SQL items match on LLMMapsTo. C# items match on either their type name or their
			// collection property name, so the model may answer with either form.
			return isSql ? AIUtils.GetSqlDatabaseForLLM(schema, e => tableSet.Contains(e.LLMMapsTo))
			             : AIUtils.GetTypedDataContextForLLM(schema, false, e => tableSet.Contains(e.LLMTypeName) || tableSet.Contains(e.LLMCollectionPropertyName));
		}

		return outline;
    }

	/// <summary>
	/// Walks the whole explorer tree through Children and sums the lengths of every
	/// LLMTypeDeclaration; items without one add nothing. The caller sends the full schema only
	/// when this total is strictly below MaxUnfilteredTypedDataContextLength.
	/// </summary>
	int GetFullTypedDataContextLength(IEnumerable<ExplorerItem> schema)
	{
		return schema.Descend(x => x.Children)
					 .Where(x => x.LLMTypeDeclaration != null)
					 .Sum(e => e.LLMTypeDeclaration!.Length);
	}

	Prompt BuildPrompt(bool isDiff, bool hasExistingText, string? purpose,
		bool canEmitCode, string? typedDC = null, string? typedDCInstructions = null)
	{
		// The Prompt is told whether the script is SQL.
		var prompt = new Prompt(AssumedScriptKind == ScriptLanguage.SQL);

		var sys = prompt.System;
		var user = prompt.User;

		sys.Intro.Chunks.Add("You are a LINQPad coding assistant.");
		sys.Intro.Chunks.Add(purpose);

		appendMessageToUser();

		// The input description is chosen by script kind: SQL, a CLR query (with or without
		// existing code), or anything else treated as plain text.
		if (this.AssumedScriptKind == ScriptLanguage.SQL)
		{
			var db = Query.Repository?.GetDialect();
			// With no dialect, db stays null and interpolates as nothing, so the dialect clause is
			// simply omitted.
			if (db != null) db = " and the underlying database is " + db;

			sys.Input.Chunks.Add($"The script type is *SQL Query* (not a C# script){db}. Any code that you output must be SQL, not C#.");
		}
		else if (Query.IsClrQuery)
		{
			if (isDiff || hasExistingText)
				sys.Input.Chunks.Add(@"You will be given the following:
  - The existing LINQPad script, in a code fence.
  - A list of namespaces and/or NuGet packages that the script implicitly imports (NOT part of the script text itself).
  - The user's instructions.");
			else
			{
				sys.Input.Chunks.Add(@"You will be given a list of namespaces and/or NuGet packages that the script implicitly imports, and the user's instructions. The namespaces are NOT part of the script text itself.");
			}
		}
		else
			sys.Input.Chunks.Add("This script is not an ordinary LINQPad C# script; treat it as a plain text file.");

		// Adds runtime, operating-system and local-time context. The compiler and runtime clause
		// is included only for C# script kinds.
		sys.Intro.Chunks.Add("The user is running LINQPad 9.6.6" + (this.AssumedScriptKind.IsCSharp() ? " with a feature-complete C# 14 compiler with .NET " + Query.ConstrainedRuntimeVersion : "") + (", under " + (GlobalConstants.IsMac ? "macOS" : GlobalConstants.IsUnix ? "Linux" : "Windows") + ".") + " The current local date/time is " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ".");

		// These flags are computed once and used twice: in the output checklist and in the
		// namespace-list warning further down.
		bool needsAsyncNamespace = !Query.AdditionalNamespaces.Contains("System.Threading.Tasks"),
			 needsHttpClientNamespace = !Query.AdditionalNamespaces.Contains("System.Net.Http");

		// Everything in this block is skipped when canEmitCode is false, as in the schema-filter
		// prompt.
		if (canEmitCode)
		{
			if (isDiff)
				sys.Output.Chunks.Add("If the user gives a " + (Query.IsClrQuery ? "coding " : "") + "instruction, output a machine-parsable *Unified Diff*, wrapped in a diff fence (```diff) with minimal edits. Preserve indentation & code style unless requested otherwise. Take care to structure your diff correctly, because if LINQPad is unable to parse it, the operation will fail. Any content outside the diff fence will be displayed as explanatory text.");
			else
			{
				sys.Output.Chunks.Add("**Any code that you want to output into LINQPad must be wrapped in a ```linqpad fence**. Output at most one ```linqpad fence, and ensure that the code inside it is valid and runnable. Content within any other kind of fence - such as a ```" + AssumedScriptKind.MarkdownLanguageName() + " fence - will be displayed as explanatory text.");

				if (hasExistingText)
					sys.Output.Chunks.Add("Any code that you write will replace the existing code entirely. Output the complete script - not a diff. When restating existing code, DO NOT make unnecessary changes to indentation, formatting and style!");
			}

			// A non-empty Expression script lets the model answer in either Expression or
			// Statements form. An empty one falls through to the switch below.
			if (AssumedScriptKind == ScriptLanguage.Expression && TriviaFreeLength > 0)
			{
				sys.Output.Chunks.Add(@"The script must either:
	- Evaluate to a C# *expression* with no trailing semicolon (LINQPad 'Expression' mode), or
	- Comprise of top-level statements with trailing semicolons (LINQPad 'Statements' mode).
	
In 'Expression' mode, the expression is automatically dumped.
	
In 'Statements mode', you must explicitly call .Dump() on anything you want to output. Keep in mind that any type declarations that you wish to introduce must come *after* top-level statements, in accordance with C# rules.");
			}
			else
			{
				switch (AssumedScriptKind)
				{
					case ScriptLanguage.Expression or ScriptLanguage.Statements:
					{
						// Side effect on agent state: Expression or Statements scripts set
						// TargetScriptKind to Statements whenever this branch is reached.
						TargetScriptKind = ScriptLanguage.Statements;
						sys.Output.Chunks.Add($"The script is {(Query.IsCsFile ? "a C# file, so normal C# rules apply." : " of type 'Statements', so you can emit statements, methods and classes directly, similar to a C# program with top-level statements")}. *Top-level statements must precede type declarations*. So if you're writing classes and want to include test/demo code, {(Query.IsCsFile ? "you must" : "you have two options")}:\r\n{(Query.IsCsFile ? "*" : "1.")} Write your test/demo code as top-level statements *before* your type declarations\r\n{(Query.IsCsFile ? "" : "2. Write your test/demo code wherever you like, but wrap it inside a Main() method, i.e., `void Main()` or `async Task Main()` *without a static modifier*. LINQPad will then call Main() directly.")}");
						break;
					}
					case ScriptLanguage.CSharpProgram:
					{
						sys.Output.Chunks.Add($"The script is of type 'Program', so the entry point is the top-level instance method `void Main` or `async Task Main()`. Outside of this method, you can define constructs such as methods, properties, fields, types and namespaces, in any order. (Internally, LINQPad compiles this by creating a wrapping class called UserQuery, and putting everything inside it except for namespace declarations, `using` directives and static classes that define extension methods.)");
						break;
					}
				}
			}

			// Only Statements scripts need the reminder to move top-level statements, because
			// xunit and benchmark support both require a Main method.
			string addTopLevelStatementsToMainHint = AssumedScriptKind == ScriptLanguage.Statements ? " You will also need to move any top-level statements (if present) into the Main method." : "";

			// .cs files get neither #load hint.
			if (AssumedScriptKind.IsCSharp() && !Query.IsCsFile)
			{
				sys.Output.Chunks.Add("If you need xunit test support, insert the following directive at the *VERY TOP* of the script: `#load \"xunit\"`, and **emit a Main() method** (if not already present) that calls `RunTests();`." + addTopLevelStatementsToMainHint + " You can then add [Fact] attributes to methods in the script. You'll also need to import the `Xunit` namespace if not already present. Do not reference the xunit NuGet package: this happens automatically by virtue of `#load`-ing the xunit script. Note that top-level statements are incompatible with xunit.");
				sys.Output.Chunks.Add("If you need BencharkDotNet support, insert the following directive at the *VERY TOP* of the script: `#load \"BenchmarkDotNet\"`, and emit a Main() method (if not already present) that calls `RunBenchmark();`." + addTopLevelStatementsToMainHint + " You can then add [Benchmark] attributes to methods in the script (also add `[Arguments]` attributes if necessary). You may also need to import the `BenchmarkDotNet.Attributes` namespace if not already present. ");
			}

			if (AssumedScriptKind.IsCSharp())
			{
				sys.Output.Chunks.Add("In LINQPad, `using` directives must appear at the top of the script, but *after* any `#load`, `#define` or `#LINQPad` directives.");
				
				sys.Checklist.Chunks.Add("✓ `#load`, `#define`, `#LINQPad` directives go FIRST (very top), followed by `using` directives, then code");
			}

			if (Query.IsClrQuery)
			{
				var asyncNsHint = needsAsyncNamespace ? " You must add `using System.Threading.Tasks;` if you emit async code." : "";
				
				sys.Checklist.Chunks.Add("✓ `using` directives added as necessary");
				if (needsAsyncNamespace) sys.Checklist.Chunks.Add("✓ If emitting async code → add `using System.Threading.Tasks;`");
				if (needsHttpClientNamespace) sys.Checklist.Chunks.Add("✓ If using HttpClient → add `using System.Net.Http;`");

				// NuGet directive syntax differs between .cs files and ordinary scripts.
				var nugetDirHint = Query.IsCsFile ? "`#:package package@version` directives, where version is mandatory but can include wildcards; for example, `#:package System.Reactive@*` picks the latest version of System.Reactive." : "`#r \"nuget: <package>\"` directives; for example, `#r \"nuget: System.Reactive\"`.";

				sys.Output.Chunks.Add($"To import additional namespaces, {(isDiff ? "work these into your diff by inserting" : "insert")} `using` directives at the start of the script.{asyncNsHint} To add NuGet packages, insert {nugetDirHint} to import the System.Reactive NuGet package. Don't specify a version unless the user requests it.\r\n\r\n{(Query.IsCsFile ? "" : "Unless asked otherwise, favor Dump() over Console.WriteLine for output, and use LINQPad features such as Util.GetPassword if appropriate.")} When dumping enumerables, keep in mind that calling ToString on a numeric value makes LINQPad treat its column as text, disabling numeric operations such as sorting and graphing. Use modern C# features where appropriate. For multiline string literals, favor raw string literals over verbatim strings.");
			}
			
			// Schema instructions go into the system output section, while the schema text itself
			// goes into the user section below.
			if (!String.IsNullOrWhiteSpace(typedDCInstructions))
				sys.Output.Chunks.Add(typedDCInstructions);

			var doExampleHint = "If the user asks a question, keep the answer brief unless requested otherwise, use markdown as appropriate, and should a simple diagram help, use ASCII art (in a fence).";

			// Outside diff mode, Expression and Statements scripts get an extra reminder about
			// ordering. In diff mode, an example is invited into the script only when the code is
			// short: TriviaFreeLength 150 adds the hint, while 250 adds nothing.
			if (!isDiff)
			{
				switch (AssumedScriptKind)
				{
					case not (ScriptLanguage.Expression or ScriptLanguage.Statements):
						doExampleHint += " If it makes sense to, give a working example (in a ```linqpad fence).";
						break;

					default:
						doExampleHint += " If it makes sense to, give a working example (in a ```linqpad fence), remembering that to put any top-level statements **before** any type declarations.";
						break;
				}
			}
			else if (TriviaFreeLength < 200)
			{
				doExampleHint += " If it makes sense to give an example, emit *real runnable code* into the user's script (as a machine-parsable Unified Diff in a ```diff fence), unless your example interferes with the intention of the existing script.";
			}

			sys.Output.Chunks.Add(doExampleHint);

			// The final output instruction asks for a diff, a fenced text block for non-query
			// documents, or fenced code, to match the earlier format rules.
			sys.Output.Chunks.Add("If the user gives an instruction, output " + (isDiff ? "a machine-parsable Unified Diff in a ```diff fence, as previously instructed" : Query.NonQuery ? "text in a ```linqpad fence" : "code in a ```linqpad fence") + ", followed by a brief reply to the user, answering their question or explaining what you did.");
		}

		// Schema text is attached only for CLR or SQL scripts, and only when the caller supplied
		// it.
		if (Query.IsClrQuery || AssumedScriptKind == ScriptLanguage.SQL)
			if (typedDC != null)
				user.TypedDataContext.Chunks.Add(typedDC);

		if (Query.IsClrQuery)
		{
			// Collects the commonly needed namespaces that are not imported, so the model is
			// warned that they are absent from the list.
			IEnumerable<string> additionalNamespaces = [];
			if (needsAsyncNamespace) additionalNamespaces = additionalNamespaces.Append("`System.Threading.Tasks`");
			if (needsHttpClientNamespace) additionalNamespaces = additionalNamespaces.Append("`System.Net.Http`");

			var namespaceHint = additionalNamespaces.Any() ? ". (Note that " + string.Join(" and ", additionalNamespaces) +	" DO NOT APPEAR IN THIS LIST!)" : "";

			user.NamespaceImports.Chunks.Add($"The script implicitly imports the following namespaces. If you need any more, you must add them by inserting `using` directives *at the top* of the script {namespaceHint}:");
			// Prefers the compiler's actual imported namespaces, falling back to the defaults plus
			// the query's additional namespaces.
			user.NamespaceImports.Chunks.Add(string.Join("\n", Query.GetCompiler(false, false)?.ImportedNamespaces ?? Query.DefaultNamespaces().Concat(Query.AdditionalNamespaces)));

			if (Query.NuGetReferences.Any()) user.NuGetPackages.Chunks.AddRange(Query.NuGetReferences.Select(n => n.ID));
		}

		// This check uses Query.QueryKind rather than AssumedScriptKind.
		if ((Query.IsClrQuery || Query.QueryKind == ScriptLanguage.SQL) && !String.IsNullOrWhiteSpace(SubmittedErrorsText))
			user.Errors.Chunks.Add("The script currently has the following errors. Ignore these if they're not relevant to the question or instruction. Errors may be due to incomplete code. " + AIUtils.ErrorMarker + " denotes the position of an error.\n\n" + SubmittedErrorsText);

		if (isDiff || hasExistingText)
		{
            // The marked-up code is also stored in CodeWithMarkers, as well as being placed in the
            // prompt.
            CodeWithMarkers = GetCodeWithMarkers();

			prompt.User.Code.Chunks.Add($"```{this.AssumedScriptKind.MarkdownLanguageName()}\n{CodeWithMarkers}\n```");
		}

		user.UserInstructions.Chunks.Add(Instructions);

		if (WriteUnitTests && canEmitCode)
		{
			// The extra reminder about keeping tests current applies only in diff mode, for
			// scripts over 100 trivia-free characters whose code already contains "xunit" in
			// quotes.
			var hintInDiff = InDiffMode && TriviaFreeLength > 100 && OriginalCode.Contains("\"xunit\"") ? " And when making changes, be sure to keep any existing unit tests up-to-date." : "";
			user.SpecialNotes.Chunks.Add("When writing new code, *also write unit tests - using the xunit library* if it makes sense to do so. " + hintInDiff);
		}

		return prompt;

		void appendMessageToUser()
		{
			
		}
	}

	private string GetCodeWithMarkers()
	{
		// Uses selection markers when both ends are set, and otherwise a single caret marker.
		var markersWithPositions = SelectionStart is int s && SelectionEnd is int e
										? [(SelectionStartMarker, s), (SelectionEndMarker, e)]
										: new[] { (CaretMarker, CaretOffset) };

		var text = OriginalCode;

		// Markers are inserted from the highest offset down, so each insertion leaves the lower
		// offsets valid. For a selection from 5 to 12, the end marker goes in at 12 first; if the
		// start marker went first, its length would shift position 12.
		foreach (var (st, offset) in markersWithPositions.OrderByDescending(t => t.Item2))
			text = text.Insert(offset, st);

		return text.TrimEnd();
	}

	async Task<Either<ResponseError, string>> GetResponseTextAsync(Prompt prompt, bool forceThinkFaster, string logHeading)
	{
		// Both sections are normalised to LF line endings and trimmed before sending.
		var systemPrompt = prompt.System.ToString().Replace("\r\n", "\n").Trim();
		var msg = prompt.User.ToString().Replace("\r\n", "\n").Trim();

        var model = ModelSelectorProps.SelectedModel;

        // Preliminary calls may use a cheaper non-reasoning model. _reportedModelTranslation makes
        // the switch get reported only once per agent.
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

		// Messages go in the order system, user, then any follow-up messages the prompt carries.
		var messages = (new ChatMessage[] { })
					   .Append(new ChatMessage(RoleKind.System, systemPrompt))
					   .Append(new ChatMessage(RoleKind.User, msg))
					   .Concat(prompt.Followup)
					   .ToList();

		var client = ModelSelectorProps.SelectedProvider.GetChatClient();

		var input = new ChatInput(messages, forceThinkFaster ? ReasoningEffort.Lowest : ModelSelectorProps.ReasoningEffortActual, Temperature);

		// Thinking updates are forwarded only when a progress sink exists, with the current
		// thinking used as both the update and the delta.
		var thinking = Progress != null ? new Progress<ThinkingProgress>(t =>
		{
			Progress.Report(new ReasoningProgress
			{
				CurrentUpdate = t.CurrentThinking,
				PromptDelta = t.CurrentThinking,
			});
		}) : null;
		
		// Times the request from start until the stream ends or fails, for the log entry.
		var sw = Stopwatch.StartNew();

		var response = client.GetChatStream(model, input, CancelToken, thinking, this.Log);

		var sb = new StringBuilder();
		bool gotMsg = false;

		await foreach (var responseLine in response.CAF())
		{
			// The first streamed chunk triggers "Responding..." only for main requests, not for
			// preliminary ones.
			if (!gotMsg)
			{
				if (!forceThinkFaster)
					ReportStep("Responding...");
				gotMsg = true;
			}

			// Cancellation is checked per chunk and surfaces as an exception, not as a
			// ResponseError.
			CancelToken.ThrowIfCancellationRequested();

			// An error chunk ends the stream: it is logged and returned, and any text gathered so
			// far is discarded.
			if (responseLine.If(out var error, out var chatMsg))
			{
				StopLog();
				Log?.Log("Response Error", error.Message);
				return error;
			}

			ReportMessageText(chatMsg.Text);
			sb.Append(chatMsg.Text);
		}

		// Special tokens are stripped from the full concatenated reply, not from each chunk.
		var reply = StripSpecialTokens(sb.ToString());

		if (Log != null)
		{
			// Adds the reply to the message list so the log entry holds the whole exchange; this
			// happens only when logging is on.
			messages.Add(new ChatMessage(RoleKind.Assistant, reply));
			StopLog();
		}
		return reply;

		void StopLog()
		{
			if (Log is { } log)
			{
				string modelString = model.Name;

				sw!.Stop();

				// The elapsed time is added to the model label only when it exceeds half a second.
				if (sw.Elapsed.TotalSeconds > 0.5)
					modelString += string.Format(" in " + AIUtils.SmartFormat(sw.Elapsed));

				log.LastSave = DateTime.Now;

				log.Add(new AILogItem(modelString, logHeading, messages));
				// MainForm.Instance may be null, in which case the on-screen log is not refreshed.
				MainForm.Instance?.UpdateAILog(log);
			}
		}
	}
}
