/*
 * A base for the editor languages here. Its static constructor installs a threaded parse
 * dispatcher unless one is already set.
 */
using QuaneniaSoftware.Text.Implementation;
using QuaneniaSoftware.Text.Parsing;
using QuaneniaSoftware.Text.Parsing.Implementation;

namespace LINQPad.UI.Lexing;

abstract class SimpleSyntaxLanguage(string name) : SyntaxLanguage(name)
{
	/// <summary>
	/// XmlOutliningSource produces no outlining for snapshots longer than this.
	/// </summary>
	public static readonly int OutliningMaxLengthForXmlJson = 10_000_000;

	static SimpleSyntaxLanguage() =>
		AmbientParseRequestDispatcherProvider.Dispatcher ??= new ThreadedParseRequestDispatcher();
}
