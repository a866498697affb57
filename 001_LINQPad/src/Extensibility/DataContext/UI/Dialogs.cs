namespace LINQPad.Extensibility.DataContext.UI;

/// <summary>
/// Dialogs that drivers can show (through the UI services of LINQPad.Runtime.UI).
/// </summary>
public static class Dialogs
{
	/// <summary>Lets the user pick one of the items from a list; null when the user cancels.</summary>
	public static object PickFromList (string title, object[] items) => RuntimeUI.Services.PickFromList (title, items);
}
