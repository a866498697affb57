using Microsoft.CodeAnalysis;
using static Microsoft.CodeAnalysis.CSharp.SyntaxKind;
using static Microsoft.CodeAnalysis.CSharp.SyntaxFactory;

namespace LINQPad.UI.AI;

partial class CSharpSourceFilter
{
	partial class StripUnusedRewriter
	{
		/// <summary>The trivia without the code that #if/#else leave out (disabled text); the directives stay.</summary>
		static SyntaxTriviaList StripDisabledTrivia (SyntaxTriviaList trivia) => TriviaList (trivia.Where (t => !t.IsKind (DisabledTextTrivia)));
	}
}
