/*
 * Static helpers that cache Roslyn's assembly version strings, escape text into C# or VB literals,
 * and format source code through a fresh workspace. For C#, text containing CRLF becomes a
 * verbatim literal with its quotes doubled, so a"b CRLF c gives @"a""b CRLF c"; other text becomes
 * a regular literal from the syntax factory. VB text uses VB's own factory, and any other language
 * gets the input back unchanged.
 */
using Microsoft.CodeAnalysis.Formatting;

namespace LINQPad;

/// <summary>Provides support methods for Roslyn.</summary>
public class RoslynUtil
{
	static Version? _roslynVersion;
	/// <summary>
	/// Caches the informational version up to its '+', so X.Y.Z+metadata becomes X.Y.Z; the result
	/// is "?" when the attribute is missing.
	/// </summary>
	static string? _fullRoslynVersion;

	/// <summary>Gets the current Roslyn version.</summary>
	public static Version GetRoslynVersion() => _roslynVersion ??= typeof(SyntaxTree).Assembly.GetName().Version;

	/// <summary>Gets the complete Roslyn (SemVer) version</summary>
	public static string GetFullRoslynVersion() => _fullRoslynVersion ??=
		(typeof(SyntaxTree).Assembly.GetCustomAttribute(typeof(AssemblyInformationalVersionAttribute)) as AssemblyInformationalVersionAttribute)?
			.InformationalVersion?.ToString()?.Split('+')?.FirstOrDefault() ?? "?";

	/// <summary>Escapes a string to be used in C# / VB source code. For C#, it produces a normal string literal rather than a verbatim string.</summary>
	/// <param name="input">The string to be escaped.</param>
	/// <returns>The escaped string.</returns>
	public static string EscapeStringForLanguage(string? input, ScriptLanguage language) =>
		language.IsCSharp() && input?.Contains("\r\n") == true ? "@\"" + input.Replace("\"", "\"\"") + "\"" :
		language.IsCSharp() ? CSharpSyntaxFactory.Literal(input ?? "").ToString() :
		language.IsVB() ? VisualBasicSyntaxFactory.Literal(input ?? "").ToString() : input!;

	/// <inheritdoc cref="EscapeStringForLanguage(string?, ScriptLanguage)"/>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public static string EscapeStringForLanguage(string? input, QueryLanguage language) => EscapeStringForLanguage(input, (ScriptLanguage)language);

	/// <summary>Formats the specified source using Roslyn. For C#, it's equivalent to pressing Ctrl+K,Ctrl+D within the query editor.</summary>
	/// <param name="source">The source code to be formatted.</param>
	/// <param name="vb">True to apply VB rules; false to apply C# rules.</param>
	/// <returns>The formatted code.</returns>
	public static string AutoFormatRoslyn(string source, bool vb)
	{
		// Each call builds a new workspace with one project and one document, so nothing carries
		// over between calls.
		using var workspace = LanguageServices.RoslynProgram.WorkspaceFactory(vb ? LanguageServices.EditorLanguage.VB : LanguageServices.EditorLanguage.CSharp);

		var document = workspace.AddProject("Main", vb ? "Visual Basic" : "C#").AddDocument("Test", source);

		// Blocks on the async root; Formatter then returns a full string that keeps comments and
		// whitespace.
		var root = document.GetSyntaxRootAsync().Result;
		return Formatter.Format(root!, workspace, cancellationToken: default).ToFullString();
	}
}
