// Stands in for the suite's QuaneniaSoftware.Windows.Controls.SyntaxEditor.Primitives.EditorSelectionMargin, the editor
// margin beside the text that selects whole lines. Hosts style it (its width); the stand-in editor shows no margins.
using System.Windows.Controls;

namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor.Primitives
{
	public class EditorSelectionMargin : Control
	{
	}
}
