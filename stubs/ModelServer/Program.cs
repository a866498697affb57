// Stands in for the AI model services: runs the stand-in model server (ModelServer.cs) on 127.0.0.1 until Ctrl+C.
// Usage: ModelServer <port>
if (args.Length != 1 || !int.TryParse (args[0], out var port))
{
	Console.Error.WriteLine ("Usage: ModelServer <port>");
	return 2;
}

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };

using var server = new ModelServer.ModelServer (port) { Log = Console.WriteLine };
Console.WriteLine ($"Listening on {server.BaseAddress} (chat completions, responses and messages under any path); Ctrl+C stops.");
try { await Task.Delay (Timeout.Infinite, stop.Token); } catch (OperationCanceledException) { }
return 0;
