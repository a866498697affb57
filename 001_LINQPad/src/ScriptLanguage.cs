namespace LINQPad;

/// <summary>
/// The kind of a query: its language and whether it's an expression, statements or a program.
/// The C# kinds also go by CSharpExpression/CSharpStatements/CSharpProgram.
/// </summary>
public enum ScriptLanguage
{
	Expression, Statements, Program,
	VBExpression, VBStatements, VBProgram,
	SQL, ESQL,
	FSharpExpression, FSharpProgram,

	CSharpExpression = Expression, CSharpStatements = Statements, CSharpProgram = Program
}

/// <summary>
/// The older public name of <see cref="ScriptLanguage"/>, with the same values.
/// </summary>
public enum QueryLanguage
{
	Expression, Statements, Program,
	VBExpression, VBStatements, VBProgram,
	SQL, ESQL,
	FSharpExpression, FSharpProgram
}

public static class ScriptLanguageExtensions
{
	public static bool IsCSharp(this ScriptLanguage language) => language is ScriptLanguage.Expression or ScriptLanguage.Statements or ScriptLanguage.Program;
	public static bool IsVB(this ScriptLanguage language) => language is ScriptLanguage.VBExpression or ScriptLanguage.VBStatements or ScriptLanguage.VBProgram;
	public static bool IsFSharp(this ScriptLanguage language) => language is ScriptLanguage.FSharpExpression or ScriptLanguage.FSharpProgram;
	public static bool IsSql(this ScriptLanguage language) => language is ScriptLanguage.SQL or ScriptLanguage.ESQL;

	/// <summary>True for the kinds that are a whole program (with a Main method) rather than an expression or statements.</summary>
	public static bool IsProgram(this ScriptLanguage language) => language is ScriptLanguage.Program or ScriptLanguage.VBProgram or ScriptLanguage.FSharpProgram;

	/// <summary>True for the expression kinds, whose result is dumped.</summary>
	public static bool IsExpression(this ScriptLanguage language) => language is ScriptLanguage.Expression or ScriptLanguage.VBExpression or ScriptLanguage.FSharpExpression;

	/// <summary>The language name of a Markdown code fence (csharp, vb, fsharp, sql; text for anything else).</summary>
	public static string MarkdownLanguageName(this ScriptLanguage language) =>
		language.IsCSharp() ? "csharp" : language.IsVB() ? "vb" : language.IsFSharp() ? "fsharp" : language.IsSql() ? "sql" : "text";
}
