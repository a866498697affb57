namespace LINQPad
{
	/// <summary>
	/// How far a scroll command moves output: a few lines (Vertical), a screenful (ViewPage), a step
	/// sideways (Horizontal), or to the end or start (Bottom, BottomLeft: also back to the left edge).
	/// </summary>
	public enum ScrollAmount
	{
		Vertical, Horizontal, ViewPage, Bottom, BottomLeft
	}
}
