/*
 * Defines the SQL language on the simple syntax base, registering a "--" line commenter and the
 * shared quick-info provider.
 */
using QuaneniaSoftware.Text;

using LINQPad.UI;
using LINQPad.UI.Lexing;

namespace LINQPad.UI.Lexers
{
	class SqlSyntaxLanguage: SimpleSyntaxLanguage
	{
		public SqlSyntaxLanguage ()
			: base ("Sql")
		{
			LanguageLoaderUI.InitializeLanguage (this, "Sql");

			RegisterService<ILineCommenter> (new QuaneniaSoftware.Text.Implementation.LineBasedLineCommenter { StartDelimiter = "--" });
			RegisterService<QuickInfoProvider>(QuickInfoProvider.Instance);
		}
	}
}
