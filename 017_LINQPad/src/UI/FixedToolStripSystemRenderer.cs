using System.Windows.Forms;

namespace LINQPad.UI
{
	/// <summary>
	/// The system renderer without its flaw: for a tool strip that is not a drop-down, the system renderer draws a
	/// border line along the bottom edge. Drop-downs (context menus) keep their border.
	/// </summary>
	class FixedToolStripSystemRenderer : ToolStripSystemRenderer
	{
		protected override void OnRenderToolStripBorder (ToolStripRenderEventArgs e)
		{
			if (e.ToolStrip is ToolStripDropDown)
				base.OnRenderToolStripBorder (e);
		}
	}
}
