using LINQPad.ExecutionModel;
using LINQPad.Extensibility.DataContext;
using LINQPad.LanguageServices;
using QuaneniaSoftware.Text;

namespace LINQPad.AI;

/// <summary>
/// What the AI agents tell a model about a script and its connection (the schema as C# or as SQL, the errors with
/// their place marked), and small helpers around models and logs.
/// </summary>
static class AIUtils
{
	/// <summary>Marks where an error stands in a line of code shown to a model.</summary>
	public static string ErrorMarker => LINQPad.UI.AI.SqlToLinqAgent.ErrorMarker;

	/// <summary>
	/// One line per error: the line of code with the marker at the error's place, then the message as a comment of the
	/// script's language ("- message" for an error without a place).
	/// </summary>
	public static string FormatErrors (ITextSnapshot snapshot, IEnumerable<(TextPosition? Position, string Message)> errors, ScriptLanguage language)
	{
		var comment = language.IsSql() ? "--" : language.IsVB() ? "'" : "//";
		var sb = new StringBuilder();
		foreach (var (position, message) in errors)
		{
			if (position is not { } p || p.Line >= snapshot.Lines.Count)
			{
				sb.Append ("- ").Append (message?.Replace ('\n', ' ')).Append ('\n');
				continue;
			}
			var line = snapshot.Lines[p.Line].Text;
			var marked = line.Insert (Math.Clamp (p.Character, 0, line.Length), ErrorMarker);
			sb.Append ($"Line {p.Line + 1}: {marked.Trim()}   {comment} {message?.Replace ('\n', ' ')}\n");
		}
		return sb.ToString();
	}

	/// <summary>The errors of the compiler's last parse that lie in the document, with their positions in it.</summary>
	public static IEnumerable<(TextPosition Position, SourceDiagnostic Diagnostic)> GetCompilationErrors (ICodeDocument document, QueryCompiler compiler)
	{
		var lines = document.CurrentSnapshot.Lines;
		return compiler.ParseResults.Diagnostics
			.Where (d => d.IsError && d.Location is { InActiveQuery: true } l && l.Line >= 0 && l.Line < lines.Count)
			.Select (d => (new TextPosition (d.Location.Line, Math.Min (Math.Max (0, d.Location.Column), lines[d.Location.Line].Length)), d));
	}

	/// <summary>E.g. "an EF Core connection to a SQLite database", or null when nothing is known.</summary>
	public static string GetRepositoryDescriptionForLLM (Repository repository)
	{
		if (repository?.Driver == null) return null;
		var dialect = repository.GetDialect();
		var via = IsEFCore (repository) ? "an EF Core connection" : $"a connection through the {repository.Driver.Name} driver";
		return dialect == null ? via : $"{via} to a {dialect} database";
	}

	public static bool IsEFCore (Repository repository) =>
		repository?.Driver?.GetType().Assembly.GetName().Name == "LINQPad.Drivers.EFCore" || repository?.DriverData?.Element ("EFProvider") != null;

	/// <summary>The queryable items of the schema (tables and views) that the filter takes.</summary>
	static ExplorerItem[] Tables (IEnumerable<ExplorerItem> schema, Func<ExplorerItem, bool> filter) =>
		schema.Descend (x => x.Children).Where (x => x.LLMCollectionPropertyName != null && (filter == null || filter (x))).ToArray();

	/// <summary>
	/// The typed data context as C#: its properties, then the row types. With includeSqlNames, comments give the SQL
	/// name that each property, type and member maps to (for translating SQL).
	/// </summary>
	public static string GetTypedDataContextForLLM (IEnumerable<ExplorerItem> schema, bool includeSqlNames = false, Func<ExplorerItem, bool> filter = null)
	{
		var tables = Tables (schema, filter);
		if (tables.Length == 0) return "";
		var sb = new StringBuilder ("public class TypedDataContext\n{\n");
		foreach (var t in tables)
			sb.Append ($"\tpublic IQueryable<{t.LLMTypeName}> {t.LLMCollectionPropertyName};{(includeSqlNames ? "   // " + t.LLMMapsTo : "")}\n");
		sb.Append ("}\n");
		foreach (var t in tables.Where (t => t.LLMTypeDeclaration != null))
		{
			sb.Append ('\n');
			foreach (var line in t.LLMTypeDeclaration.Split ('\n'))
			{
				var member = includeSqlNames ? Regex.Match (line, @"\s(\w+);$") : Match.Empty;
				var column = member.Success ? t.Children?.FirstOrDefault (c => c.DragText == member.Groups[1].Value && c.SqlName != null) : null;
				sb.Append (line).Append (column != null ? "   // " + column.SqlName : "").Append ('\n');
			}
		}
		return sb.ToString();
	}

	/// <summary>The typed data context's properties only (to let a model choose the types it needs).</summary>
	public static string GetTypedDataContextOutlineForLLM (IEnumerable<ExplorerItem> schema) =>
		"public class TypedDataContext\n{\n" + string.Concat (Tables (schema, null).Select (t => $"\tpublic IQueryable<{t.LLMTypeName}> {t.LLMCollectionPropertyName};\n")) + "}\n";

	/// <summary>The database as simplified SQL: a CREATE TABLE per table, with its columns and their types.</summary>
	public static string GetSqlDatabaseForLLM (IEnumerable<ExplorerItem> schema, Func<ExplorerItem, bool> filter = null) =>
		string.Concat (Tables (schema, filter).Select (t => $"CREATE TABLE {t.LLMMapsTo} (\n" +
			string.Join (",\n", (t.Children ?? []).Where (c => c.Kind == ExplorerItemKind.Property && c.SqlName != null)
				.Select (c => $"\t{c.SqlName} {c.SqlTypeDeclaration}".TrimEnd())) + "\n);\n\n"));

	/// <summary>The names of the database's tables and views, one a line.</summary>
	public static string GetSqlTablesOutlineForLLM (IEnumerable<ExplorerItem> schema) =>
		string.Join ("\n", Tables (schema, null).Select (t => t.LLMMapsTo)) + "\n";

	/// <summary>
	/// A model of the provider for quick preliminary steps: the model itself when it takes no reasoning hints, else the
	/// provider's manual-completion model or another of its models that takes none (the model itself if there is none).
	/// </summary>
	public static AIModel ToNonReasoningModel (AIProvider provider, AIModel model)
	{
		if (model is not { SupportsReasoningHints: true } || provider == null) return model;
		return new[] { provider.ManualCompletionModel }.Concat (provider.Models.Where (m => m.Visible))
			.FirstOrDefault (m => m is { SupportsReasoningHints: false }) ?? model;
	}

	/// <summary>Logs an exchange whole: the model (with its effort and how long it took), the heading and the messages.</summary>
	public static void LogMessages (string heading, AIProvider provider, AIModel model, ReasoningEffort? effort, TimeSpan elapsed,
		IEnumerable<ChatMessage> messages, AILog log)
	{
		if (log == null) return;
		var modelText = $"{provider?.FriendlyName}: {model?.Name}" + (effort is { } e ? $" (effort {e.Fraction:0.##})" : "") + " in " + SmartFormat (elapsed);
		log.LastSave = DateTime.Now;
		log.Add (new AILogItem (modelText, heading, messages.ToArray()));
	}

	/// <summary>A duration as a person reads it: "850 ms", "4.2 s", "2 min 5 s".</summary>
	public static string SmartFormat (TimeSpan t) =>
		t.TotalSeconds < 1 ? $"{t.TotalMilliseconds:0} ms" : t.TotalMinutes < 1 ? $"{t.TotalSeconds:0.0} s" : $"{(int)t.TotalMinutes} min {t.Seconds} s";
}
