// Stands in for the suite's CustomDocument (QuaneniaSoftware.Windows.Controls.SyntaxEditor, APS.SyntaxEditor.Wpf): an
// editor document that a program makes for an editor of its own (the program sets its language).
namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor
{
	public class CustomDocument : EditorDocument
	{
	}
}
