// Stands in for MSAGL's Microsoft.Msagl.Drawing.LayerDirection and Style (the Drawing assembly is not served).
namespace Microsoft.Msagl.Drawing
{
	/// <summary>The direction in which the layers of a layered graph follow each other (TB: top to bottom).</summary>
	public enum LayerDirection { TB, LR, BT, RL }

	/// <summary>Line styles of nodes and edges.</summary>
	public enum Style { None, Dashed, Dotted, Rounded }
}
