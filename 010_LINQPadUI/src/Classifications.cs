using QuaneniaSoftware.Text;
using QuaneniaSoftware.Text.Implementation;

namespace LINQPad.UI;

/// <summary>
/// The program's own classifications of text: the range a code fix or refactoring applies to, and a vi search match.
/// </summary>
static class Classifications
{
	public static readonly IClassificationType CodeFixTarget = new ClassificationType (nameof (CodeFixTarget), "Code Fix Target");
	public static readonly IClassificationType CodeRefactoringTarget = new ClassificationType (nameof (CodeRefactoringTarget), "Code Refactoring Target");
	public static readonly IClassificationType ViFind = new ClassificationType (nameof (ViFind), "Vi Find Match");
}
