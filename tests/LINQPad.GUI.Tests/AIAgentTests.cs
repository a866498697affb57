using System.Reflection;
using System.Text.Json.Nodes;
using LINQPad.AI;
using LINQPad.UI.AI;
using QuaneniaSoftware.Text;

namespace LINQPad.GUI.Tests;

/// <summary>
/// The AI agents, called directly: the commands that reach them need a Premium edition, which no one has here. The
/// model is the stand-in server (stubs/ModelServer) on 127.0.0.1, which answers with the fenced block of the last user
/// message in the language that the system prompt asks for (else its first block, else the message).
/// </summary>
[CollectionDefinition (nameof (AIAgentTests), DisableParallelization = true)]
[Collection (nameof (AIAgentTests))]
public class AIAgentTests : IDisposable
{
	readonly ModelServer.ModelServer _server = new (ModelServer.ModelServer.FreePort());
	readonly AIProvider _provider;
	readonly List<string> _steps = new();

	public AIAgentTests ()
	{
		_provider = new AIProvider (AIKnownProvider.OpenAI.Instance) { ApiKey = "key", CustomEndpoint = _server.BaseAddress + "v1" };
		AISettings.Instance = new AISettings { Providers = { _provider } };
	}

	public void Dispose ()
	{
		AISettings.Instance = null;
		_server.Dispose();
	}

	/// <summary>The provider and model chosen (in the window's model selector; its setters' handlers need WPF).</summary>
	ModelSelectorProps Props (string modelID = null)
	{
		var props = new ModelSelectorProps (new ModelSelectorDefault());
		void Set (string field, object value) => typeof (ModelSelectorProps).GetField (field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue (props, value);
		Set ("_selectedProvider", _provider);
		Set ("_selectedModel", modelID == null ? _provider.ChatModel : _provider.Models.Single (m => m.ID == modelID));
		return props;
	}

	const string Script = """
		var names = new[] { "Ann", "Bob", "Cy" };
		foreach (var name in names)
			Greet (name);

		void Greet (string name)
		{
			// Writes a greeting for each person in the list
			Console.WriteLine ("Hello, " + name);
		}
		""";

	AIAgent EditorAgent (QueryCore query, string instructions)
	{
		var doc = new CodeDocument();
		doc.SetText (query.Source);
		return new AIAgent (Props(), instructions, doc.CurrentSnapshot, 0, null, null, false, false, query, false, query.Source.Length,
			[], new Collector<AIAgent.MessageProgress> (p => { if (p.NewStep != null) _steps.Add (p.NewStep); }));
	}

	/// <summary>Job 3: the model's reply holds a fenced patch, which the agent applies to the query's text (and compiles).</summary>
	[Fact]
	public async Task Editor_agent_applies_the_fenced_patch_of_the_reply ()
	{
		var query = new QueryCore { QueryKind = ScriptLanguage.Statements };
		query.SetSource (Script);
		var diff = """
			```diff
			@@ -5,4 +5,4 @@
			 void Greet (string name)
			 {
			-    // Writes a greeting for each person in the list
			-    Console.WriteLine ("Hello, " + name);
			+    // Writes a greeting for each person in the list
			+    Console.WriteLine ($"Hello, {name}!");
			```
			""";
		var agent = EditorAgent (query, "Use string interpolation.\n\n" + diff);

		var response = await agent.GetResponseBSync();

		var patch = Assert.IsType<AIAgent.Diff> (response.Value).Patch;
		var file = Assert.Single (patch.Files);
		Assert.Empty (file.Errors);
		// The hunk's wrong indentation (spaces for tabs) is matched with fuzz; the text's own lines are replaced.
		var edit = Assert.Single (file.Edits);
		Assert.Equal ((6, 2), (edit.LineIndex, edit.DeleteLines.Length));
		Assert.Equal (["\t// Writes a greeting for each person in the list", "\tConsole.WriteLine (\"Hello, \" + name);"], edit.DeleteLines);
		query.SetSource (file.OutputFullText);
		Assert.Equal (Script.Replace ("\t// Writes a greeting for each person in the list\n\tConsole.WriteLine (\"Hello, \" + name);",
			"    // Writes a greeting for each person in the list\n    Console.WriteLine ($\"Hello, {name}!\");"), query.Source);

		// The request: the script (with the cursor marked) and the instructions, and a system prompt that asks for a diff.
		var messages = (JsonArray)JsonNode.Parse (_server.Requests.Last().Body)["messages"];
		Assert.Contains ("```diff", (string)messages[0]["content"]);
		Assert.Contains ("```csharp\n" + AIAgent.CaretMarker + "var names", (string)messages[1]["content"]);
		Assert.Contains ("Use string interpolation.", (string)messages[1]["content"]);
	}

	/// <summary>A patch that doesn't apply: the agent tells the model what failed, with the hunk and the nearest text.</summary>
	[Fact]
	public async Task Editor_agent_reports_a_patch_that_does_not_apply ()
	{
		var query = new QueryCore { QueryKind = ScriptLanguage.Statements };
		query.SetSource (Script);
		var agent = EditorAgent (query, """
			Rename the method.
			```diff
			@@ -5,3 +5,3 @@
			-void Greeting (string name)
			+void SayHello (string name)
			 {
			```
			""");

		var response = await agent.GetResponseBSync();

		Assert.Contains ("My diff failed to integrate. Finding out why...", _steps);
		var retry = (JsonArray)JsonNode.Parse (_server.Requests.Last().Body)["messages"];
		var report = (string)retry.Last()["content"];
		Assert.StartsWith ("The diff you provided failed to merge. Here are the reported errors:\n\nHunkNotFound (the hunk at line 1 of the diff):", report);
		Assert.Contains ("expected: |\n  void Greeting (string name)\n  {\n", report);
		Assert.Contains ("closest_text: |\n  void Greet (string name)\n  {\n", report);
		// The model's answer to the report (the stand-in echoes it) holds no diff: it comes back as the reply, and the
		// script is left as it was.
		Assert.Equal (report, Assert.IsType<string> (response.Value));
		Assert.Equal (Script, query.Source);
	}

	/// <summary>New code that doesn't compile goes back to the model with its errors; its answer (no code) keeps the first code.</summary>
	[Fact]
	public async Task Editor_agent_keeps_its_code_when_the_fix_brings_no_code ()
	{
		var query = new QueryCore { QueryKind = ScriptLanguage.Statements };
		query.SetSource ("");
		var agent = EditorAgent (query, "```linqpad\nvar total = price * 2;\n```");

		var response = await agent.GetResponseBSync();

		Assert.Contains ("Fixing errors...", _steps);
		Assert.Equal ("var total = price * 2;", Assert.IsType<AIAgent.NewCode> (response.Value).Code?.Trim());
	}

	/// <summary>The patcher's rules: headers are only hints, the nearest match wins, hunks apply in order, line ends are kept.</summary>
	[Fact]
	public void Patch_hunks_match_by_context_nearest_their_header_in_order ()
	{
		var source = "a\r\nx = 1;\r\nb\r\nc\r\nx = 1;\r\nd\r\ne";
		// The header names line 4, so the second "x = 1;" is meant; a later hunk that only matches above it overlaps.
		var patch = DiffUtil.ApplyPatch ("@@ -4,2 +4,2 @@\n c\n-x = 1;\n+x = 2;\n@@ -99 @@\n d\n+f\n@@ -1 @@\n-a\n+A\n", source);

		var file = Assert.Single (patch.Files);
		Assert.Equal ("a\r\nx = 1;\r\nb\r\nc\r\nx = 2;\r\nd\r\nf\r\ne", file.OutputFullText);
		Assert.Equal ([(4, "x = 2;"), (6, "f")], file.Edits.Select (e => (e.LineIndex, e.InsertLines[0])));
		var error = Assert.Single (file.Errors);
		Assert.Equal ((LINQPad.Patcher.PatchErrorType.OverlappingHunk, 7), (error.Type, error.FailedMatch.DiffLocation.StartLine));
	}

	static Repository SqliteShop () => QueryRunTests.SqliteConnection ("""
		create table customer (id integer primary key, name text not null, city text);
		create table purchase (id integer primary key, customer_id int not null references customer(id), amount real);
		insert into customer values (1, 'Ann', 'Oslo'), (2, 'Bob', 'Rome');
		""");

	const string Sql = "select c.name, sum(p.amount) from customer c join purchase p on p.customer_id = c.id group by c.name";

	SqlToLinqAgent SqlAgent (Repository cx, string instructions) => new (Props ("gpt-4.1"), Sql, instructions, true, cx,
		new (new Collector<int> (_ => { }), new Collector<string> (_ => { }), new Collector<string> (_ => { }), new Collector<string> (_steps.Add), null));

	/// <summary>Job 4: SQL over a typed data context becomes the request; the LINQ that comes back compiles against that context.</summary>
	[Fact]
	public async Task Sql_to_linq_sends_the_sql_with_the_typed_data_context_and_returns_the_linq ()
	{
		var linq = "Customers.Select (c => new { c.Name, Total = c.Purchases.Sum (p => p.Amount) })";
		var agent = SqlAgent (SqliteShop(), "Name the total Total.\n```csharp\n" + linq + "\n```");

		var response = await agent.GetResponseBSync();

		Assert.True (response.If (out string reply), (response.Value as ResponseError)?.Message);
		Assert.Equal (linq + "\n", reply);
		var requests = _server.Requests.Select (r => (JsonArray)JsonNode.Parse (r.Body)["messages"]).ToArray();
		// First the model is asked which tables the SQL uses (given the database's tables)…
		Assert.Contains ("```\ncustomer\npurchase\n```", (string)requests[0][1]["content"]);
		Assert.Contains ("Requested schema for", _steps[0]);
		// …then for the LINQ: the SQL, and the typed data context of those tables with the SQL names they map to.
		var request = (string)requests[1][1]["content"];
		Assert.Contains ("```sql\n" + Sql + "\n```", request);
		Assert.Contains ("public IQueryable<Customer> Customers;   // customer", request);
		Assert.Contains ("public IEnumerable<Purchase> Purchases;", request);
		Assert.Contains ("public string Name;   // name", request);
	}

	/// <summary>LINQ that doesn't compile is sent back to the model with its errors marked; its answer (no code) keeps the first LINQ.</summary>
	[Fact]
	public async Task Sql_to_linq_asks_the_model_to_fix_linq_that_does_not_compile ()
	{
		var agent = SqlAgent (SqliteShop(), "```csharp\nCustomers.Select (c => c.Nmae)\n```");

		var response = await agent.GetResponseBSync();

		Assert.True (response.If (out string reply));
		Assert.Equal ("Customers.Select (c => c.Nmae)\n", reply);
		var fix = (JsonArray)JsonNode.Parse (_server.Requests.ElementAt (2).Body)["messages"];
		Assert.Equal ("Customers.Select (c => c.Nmae)\n", (string)fix[2]["content"]);
		Assert.Contains ("Line 1: Customers.Select (c => c./*⟪Error⟫*/Nmae)   // 'Customer' does not contain a definition for 'Nmae'", (string)fix[3]["content"]);
	}

	/// <summary>
	/// Job 5: the LINQ (query syntax, ending in an anonymous object) compiles as an expression with no fix request; placed
	/// in a new tab as SqlToLinqElement.ProcessOutput places it (the agent's kind, then the text), it runs over the
	/// connection and returns the rows.
	/// </summary>
	[Fact]
	public async Task Sql_to_linq_result_runs_in_a_new_tab ()
	{
		AppHost.Instance ??= new GuiAppHost();
		var cx = SqliteShop();
		var agent = SqlAgent (cx, "```csharp\nfrom c in Customers\nwhere c.City == \"Oslo\"\nselect new { c.Name, c.City }\n```");

		Assert.True ((await agent.GetResponseBSync()).If (out string reply));
		Assert.DoesNotContain (_server.Requests, r => r.Body.Contains ("compilation errors"));
		var tab = new QueryCore { Repository = cx, QueryKind = agent.AssumedScriptKind };
		tab.SetSource ("// SQL to LINQ conversion - final draft (gpt-4.1)\n\n" + reply);
		using var runner = new LINQPad.UI.QueryRunner (tab);
		var result = await runner.RunAsync (null, false).WaitAsync (TimeSpan.FromSeconds (120));
		Assert.True (result.Error == null, result.Error);
		Assert.Contains ("Ann", result.Text);
		Assert.Contains ("Oslo", result.Text);
		Assert.DoesNotContain ("Bob", result.Text);
	}

	/// <summary>Reports as they happen (Progress&lt;T&gt; would post them later).</summary>
	class Collector<T> (Action<T> onReport) : IProgress<T>
	{
		public void Report (T value) { lock (this) onReport (value); }
	}
}
