namespace LINQPad.Controls
{
	/// <summary>
	/// Base of the controls (buttons, text boxes …) that a query dumps into its HTML output, where they stay
	/// live. A grid can't host them, so it shows them as text.
	/// </summary>
	public class Control
	{
	}
}
