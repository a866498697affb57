using QuaneniaSoftware.Text.Implementation;
using QuaneniaSoftware.Text.Parsing;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Outlining;
using LINQPad.UI.Lexers;

namespace LINQPad.UI.Lexing;

/// <summary>
/// The query editor's language for the languages that the program's language services handle (C#, VB, F#): its
/// documents are the document manager's, its outlining comes from its parse data (braces and regions, through
/// RoslynOutliner), and lines are commented at their shared indent. A derived language loads its lexer from its
/// language definition.
/// </summary>
class RoslynSyntaxLanguage : SyntaxLanguage
{
	public readonly DocumentManager DocumentManager;

	static RoslynSyntaxLanguage () =>
		AmbientParseRequestDispatcherProvider.Dispatcher ??= new QuaneniaSoftware.Text.Parsing.Implementation.ThreadedParseRequestDispatcher ();

	public RoslynSyntaxLanguage (string key, DocumentManager documentManager) : base (key)
	{
		DocumentManager = documentManager;
		RegisterService<IParser> (new BraceOutliningParser ());
		RegisterService<IOutliner> (new RoslynOutliner ());
		RegisterService<QuaneniaSoftware.Text.ILineCommenter> (new SmartLineBasedLineCommenter (key == "VB" ? "'" : "//"));
		RegisterService (new CollapsedRegionQuickInfoProvider ());
	}
}
