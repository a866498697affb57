namespace LINQPad.ExecutionModel;

// Smallest declaration that the picker cluster needs (SimpleSyntaxEditor in 017 CheckForUpdates.Wpf.cs); the svc
// cluster owns this file and writes the class.
class Server
{
	public static event EventHandler ThemeChanged;
}
