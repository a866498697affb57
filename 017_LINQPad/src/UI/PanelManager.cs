namespace LINQPad.UI;

// Smallest declaration that the picker cluster needs (SimpleSyntaxEditor in CheckForUpdates.Wpf.cs); the svc
// cluster owns this file and writes the class.
static class PanelManager
{
	public static void InitQuanenia () { }
}
