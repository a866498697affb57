/*
 * Pairs ghost text with its snapshot range and sizes the vertical space the editor reserves for it
 * from the number of newlines in the text.
 */
using System.Diagnostics;
using System.Linq;
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Text.Tagging;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor;

namespace LINQPad.UI.EditorTagging;

record GhostTag(QueryControl.GhostText GhostText, TextSnapshotRange Range) : IIntraLineSpacerTag
{
    static public Stopwatch? LastAccepted;
    
    public double BottomMargin { get; set; }
    public double RequiredHeight { get; set; }
    public object? Key { get; set; }
    public double TopMargin { get; set; }

    public void UpdateBottomMargin(IEditorView view)
    {
        // For example, "a\nb" with a line height of 16 gives a RequiredHeight of 32 and a
        // BottomMargin of 16.1.
        RequiredHeight = view.DefaultLineHeight *
                         (GhostText.Text.Count(c => c == '\n') + 1);

        BottomMargin = (view.DefaultLineHeight * GhostText.Text.Count(c => c == '\n') + 0.1);
    }
}
