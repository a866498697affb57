/*
 * Sets up the F# syntax language on the Roslyn-based language, initialized through the language
 * loader and given a "//" line commenter.
 */
using LINQPad.UI.Lexing;
using LINQPad;

namespace LINQPad.UI.Lexers
{
	class FSharpSyntaxLanguage: RoslynSyntaxLanguage
	{
		public FSharpSyntaxLanguage(DocumentManager docMan):
			base("FSharp", docMan)
		{
			LanguageLoaderUI.InitializeLanguage(this, "FSharp");

			RegisterService<QuaneniaSoftware.Text.ILineCommenter>(new SmartLineBasedLineCommenter("//"));
		}
	}
}
