/*
 * Supplies outlining regions by reusing the document's parse data when it is a range-based
 * outlining source, and asks for a refresh whenever parse data changes.
 */
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Outlining;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Outlining.Implementation;

namespace LINQPad.UI.Lexers;

public class RoslynOutliner : IOutliner
{
	public IOutliningSource GetOutliningSource (ITextSnapshot snapshot)
	{
		if (snapshot.Document is ICodeDocument doc)
		{
			if (doc.ParseData is RangeOutliningSourceBase src)
			{
				// Maps the cached ranges onto the requested snapshot before handing them out.
				src.TranslateTo(snapshot);
				return src;
			}
		}

		// Returned when the document is not a code document or its parse data holds no outlining.
		return null;
	}

	public AutomaticOutliningUpdateTrigger UpdateTrigger => AutomaticOutliningUpdateTrigger.ParseDataChanged;
}
