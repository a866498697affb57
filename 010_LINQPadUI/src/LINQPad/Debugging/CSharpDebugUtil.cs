/*
 * Lexes C# source with NRefactory and lazily yields its tokens one by one, stopping at end of
 * file.
 */
using System.Collections.Generic;
using System.IO;
using ICSharpCode.NRefactory;

namespace LINQPad.Debugging
{

class CSharpDebugUtil
{
	public static IEnumerable<ICSharpCode.NRefactory.Parser.Token> GetLexTokens(string sourceCode)
	{
		var reader = new StringReader(sourceCode);
		var lexer = ParserFactory.CreateLexer(ICSharpCode.NRefactory.SupportedLanguage.CSharp, reader);
		while (true)
		{
			var token = lexer.NextToken();
			// The end-of-file token itself is never yielded.
			if (token.kind == ICSharpCode.NRefactory.Parser.Tokens.EOF)
				yield break;

			yield return token;
		}
	}
}
}
