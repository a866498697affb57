// Stands in for MSAGL's WPF control Microsoft.Msagl.WpfGraphControl.AutomaticGraphLayoutControl, which shows a laid-out
// graph. Its content is the panel that its GraphViewer draws the Graph into (017's wheel handling looks for the
// control among a hit element's parents and leaves the wheel to it).
using System.Windows.Controls;

namespace Microsoft.Msagl.WpfGraphControl
{
	public class AutomaticGraphLayoutControl : ContentControl
	{
		public AutomaticGraphLayoutControl ()
		{
			var panel = new Grid ();
			Content = panel;
			GraphViewer.BindToPanel (panel);
		}

		public GraphViewer GraphViewer { get; } = new GraphViewer ();

		public Microsoft.Msagl.Drawing.Graph Graph
		{
			get => GraphViewer.Graph;
			set => GraphViewer.Graph = value;
		}
	}
}
