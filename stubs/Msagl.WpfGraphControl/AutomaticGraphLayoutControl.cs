// Stands in for MSAGL's WPF control Microsoft.Msagl.WpfGraphControl.AutomaticGraphLayoutControl, which shows a laid-out
// graph. 017's wheel handling only looks for it among a hit element's parents (the control handles its own wheel
// input), so here it is the control type that hosts the graph's visual as its content.
using System.Windows.Controls;

namespace Microsoft.Msagl.WpfGraphControl
{
	public class AutomaticGraphLayoutControl : ContentControl
	{
	}
}
