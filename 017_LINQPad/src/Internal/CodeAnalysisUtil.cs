/*
 * Shows a syntax tree or node in an output panel: DumpSyntaxTree gets the tree's root and passes
 * it to DumpSyntaxNode, which wraps it in a SyntaxTreeControl.
 */
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using LINQPad.SyntaxVisualizer;
using LINQPad.UI;

namespace LINQPad.Internal
{
public static class CodeAnalysisUtil
{
	public static void DumpSyntaxTree(dynamic syntaxTree, string description = null, string declarationFilter = null)
	{
		// A null tree gives a null node, which DumpSyntaxNode skips, so nothing is shown.
		var node = syntaxTree?.GetRoot(CancellationToken.None);
		DumpSyntaxNode(node, description ?? "SyntaxTree");
	}

	public static void DumpSyntaxNode(dynamic syntaxNode, string description)
	{
		if (syntaxNode != null)
			PanelManager.DisplayWpfElement(new SyntaxTreeControl(syntaxNode, null, null, null, null), description ?? "SyntaxNode");
	}
}
}
