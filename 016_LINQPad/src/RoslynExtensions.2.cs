/*
 * Tells whether a mapped source span has a path that is the active query file.
 */
using Microsoft.CodeAnalysis;
using TS = LINQPad.TypedStrings;

namespace LINQPad
{
	internal static class RoslynExtensions
	{	
		internal static bool IsActiveLINQPadQuery(this FileLinePositionSpan fileLineSpan)
		{
			return fileLineSpan.Path != null && ProgramLocation.IsActiveQueryPath(fileLineSpan.Path, true);
		}
	}
}
