/*
 * Turns a VB query into a program: Imports for the query's namespaces, then partial class UserQuery
 * holding the query's members (a Program query) or a Sub Main around its statements (an expression's
 * value is dumped). EditorStartLine tells the program where the user's lines begin.
 */
using System.Text;
using LINQPad.LanguageServices;

namespace LINQPad.ExecutionModel;

public class VBQueryCompiler : QueryCompiler
{
	readonly VBQueryCompiler _lastCompiler;
	VBProgram _lastProgram;

	public VBQueryCompiler (QueryCore query, DataContextInfo dcInfo, VBQueryCompiler lastCompiler, QueryCompilationOptions options)
		: base (query, dcInfo, options)
	{
		_lastCompiler = lastCompiler;
		if (_lastCompiler != null) _lastCompiler._lastProgram = null;
	}

	protected override UserProgram CreateProgram ()
	{
		const string nl = "\r\n";
		var header = new StringBuilder();
		foreach (var ns in ImportedNamespaces.Append ("LINQPad").Distinct())
			header.Append ("Imports ").Append (ns).Append (nl);
		string inherits = DataContextInfo?.TypeName is { Length: > 0 } t ? nl + "Inherits " + t : "";
		header.Append ("Public Partial Class UserQuery").Append (inherits).Append (nl);

		string source = Query.Source;
		string footer;
		if (Query.QueryKind == ScriptLanguage.VBProgram)
			footer = nl + "End Class";
		else
		{
			header.Append ("Sub Main()").Append (nl);
			if (Query.QueryKind == ScriptLanguage.VBExpression)
				source = "LINQPad.Extensions.Dump (" + source.TrimEnd() + ")";
			footer = nl + "End Sub" + nl + "End Class";
		}

		string headerText = header.ToString();
		var input = new ProgramInput
		{
			AssemblyPath = NewAssemblyPath(),
			Source = headerText + source + footer,
			References = GetReferences(),
			RuntimeVersion = Query.FrameworkResolver.MajorMinorString,
			Optimize = Options.Optimize ?? false,
			EditorStartLine = headerText.Count (c => c == '\n'),
		};
		return _lastProgram = new VBProgram (input, _lastCompiler?._lastProgram);
	}
}
