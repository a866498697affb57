namespace LINQPad.UI.Properties;

static partial class Resources
{
	/// <summary>The page that the share dialog's "Tell me more" link shows.</summary>
	internal const string ShareQueryNotes = """
		<html><head><meta charset="utf-8"><title>Instant Share</title></head><body>
		<h2>Instant Share</h2>
		<p>Upload to Share puts a copy of the current query on the share service, under a public address that anyone who has it can open.</p>
		<p>Connection login details are taken out of the copy; check the query itself for passwords, keys or other private data before you share it.</p>
		<p>An upload from this machine can be undone, or deleted later, from the share dialog: the address that does so is kept in InstantShareHistory.txt in the program's data folder.</p>
		</body></html>
		""";
}
