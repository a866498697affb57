// Stands in for the maker's update and share services: runs the stand-in server (UpdateShareServer.cs) on 127.0.0.1
// until Ctrl+C. Usage: UpdateShareServer <port> <folder>
if (args.Length != 2 || !int.TryParse (args[0], out var port))
{
	Console.Error.WriteLine ("Usage: UpdateShareServer <port> <folder>");
	return 2;
}

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };

using var server = new UpdateShareServer.UpdateShareServer (port, args[1]) { Log = Console.WriteLine };
Console.WriteLine ($"Listening on {server.BaseAddress} (GetFile.aspx from {Path.GetFullPath (args[1])}, share/api/uploads); Ctrl+C stops.");
try { await Task.Delay (Timeout.Infinite, stop.Token); } catch (OperationCanceledException) { }
return 0;
