namespace LINQPad.UI.Properties;

/// <summary>The GUI's text resources, in their plainest form.</summary>
static partial class Resources
{
	/// <summary>The notes on the editor's vi emulation (shown from the options dialog's vi page).</summary>
	internal const string ViNotes = """
		<!DOCTYPE html>
		<html><head><meta charset="utf-8"><title>Notes on the vi emulator</title></head>
		<body>
		<h2>Notes on the vi emulator</h2>
		<ul>
		<li>The emulator is turned on and off in Settings → Editor → vi Mode. New documents start in Normal mode unless "Start in Insert mode with new documents" is checked.</li>
		<li>Escape leaves Insert mode. With "Escape from insert mode with kj", typing k then j does the same.</li>
		<li>With "Map Ctrl+F to PageDown", Ctrl+F scrolls a page down instead of opening Find.</li>
		<li>With "Enter Visual mode when selecting text", selecting with Shift+arrow or the mouse enters Visual mode.</li>
		<li>The program's own keyboard shortcuts still apply in Normal mode; key bindings can be changed in Settings → Keyboard / Mouse.</li>
		</ul>
		</body></html>
		""";
}
