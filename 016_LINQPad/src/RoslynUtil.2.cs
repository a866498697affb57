/*
 * Roslyn helpers: report the loaded Roslyn assembly's version, cached in static fields, escape
 * text as a C# or VB literal, and reformat source by placing it in a one-document workspace.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Formatting;
using Microsoft.CodeAnalysis.Options;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.VisualBasic;
using static LINQPad.LanguageServices.RoslynProgram;

namespace LINQPad;

public class RoslynUtil
{
	static Version _roslynVersion;
	
	/// <summary>
	/// Computed on first call and then returned from the static field.
	/// </summary>
	public static Version GetRoslynVersion () => _roslynVersion ??= typeof (Microsoft.CodeAnalysis.SyntaxTree).Assembly.GetName ().Version;
	
	static string _fullRoslynVersion;
	
	public static string GetFullRoslynVersion ()
	{
		if (_fullRoslynVersion != null) return _fullRoslynVersion;
		
		var result = typeof (SyntaxTree).Assembly.GetCustomAttribute (typeof (System.Reflection.AssemblyInformationalVersionAttribute)) as System.Reflection.AssemblyInformationalVersionAttribute;
		
		// Keeps the informational version before any '+', e.g. "4.8.0+abc" gives "4.8.0"; if the
		// attribute is missing the result is "?".
		return _fullRoslynVersion = result?.InformationalVersion?.ToString ().Split ('+').FirstOrDefault () ?? "?";
	}
	
	public static string EscapeStringForLanguage (string input, QueryLanguage language)
	{
		if (language.IsCSharp ())
			return input.Contains ("\r\n") ? "@\"" + input.Replace ("\"", "\"\"") + "\"" : Microsoft.CodeAnalysis.CSharp.SyntaxFactory.Literal (input).ToString ();
		else if (language.IsVB ())
			return Microsoft.CodeAnalysis.VisualBasic.SyntaxFactory.Literal (input).ToString ();
		else
			return input;
	}
	
	public static string AutoFormatRoslyn (string source, bool vb)
	{
		// The workspace is disposed at the end of the method.
		using var workspace = WorkspaceFactory (vb ? LINQPad.LanguageServices.EditorLanguage.VB : LINQPad.LanguageServices.EditorLanguage.CSharp);

		var document = workspace
			.AddProject ("Main", vb ? LanguageNames.VisualBasic : LanguageNames.CSharp)
			.AddDocument ("Test", source);
		
		// Blocks on the async root with .Result before formatting.
		var oldDocumentRoot = document.GetSyntaxRootAsync ().Result;

		return Formatter.Format (oldDocumentRoot, workspace).ToFullString ();
	}
}
