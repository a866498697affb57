// Stands in for the suite's QuaneniaSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation
// .CollapsedRegionQuickInfoProvider (APS.SyntaxEditor.Wpf): the language service that shows the text of a collapsed
// outlining node as quick info. Languages only register it; the stand-in editor collapses nothing and shows no
// quick info, so it has no members here.
namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation
{
	public class CollapsedRegionQuickInfoProvider
	{
	}
}
