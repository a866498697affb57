using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using LINQPad.ExecutionModel;

namespace LINQPad;

/// <summary>
/// The query process's entry point: the ProcessServer loads LINQPad.Runtime (args[5]) and calls Main with all of its
/// arguments. args[0] names the channel to the program: "stdio", this process's standard input and output (the only
/// one); args[1] is the program's process ID; args[2..4] are not used. The process runs the queries that the program
/// sends (see <see cref="Server"/>) and ends, with exit code 0, when the program goes away (its end of the channel closes).
/// </summary>
static class EntryPoint
{
	static int Main (string[] args)
	{
		// LINQPad.Runtime's own dependencies are the files beside it.
		var runtime = typeof (EntryPoint).Assembly;
		var folder = Path.GetDirectoryName (runtime.Location);
		(AssemblyLoadContext.GetLoadContext (runtime) ?? AssemblyLoadContext.Default).Resolving += (context, name) =>
			File.Exists (Path.Combine (folder, name.Name + ".dll")) ? context.LoadFromAssemblyPath (Path.Combine (folder, name.Name + ".dll")) : null;
		return Run (args);
	}

	[MethodImpl (MethodImplOptions.NoInlining)]
	static int Run (string[] args)
	{
		if (args[0] != "stdio") throw new ArgumentException ("Unknown channel: " + args[0]);
		if (int.TryParse (args[1], out var hostID)) Util.HostProcessID = hostID;
		UserOptions.Refresh ();

		var channel = new ProcessChannel (Console.OpenStandardInput (), Console.OpenStandardOutput ());
		Console.SetOut (new Server.OutputWriter (channel));
		// What the query asks of the program (Util.Run, links that open queries, password prompts) goes over the channel.
		AppHost.Instance = new QueryProcessAppHost (channel);
		channel.MessageReceived += message =>
		{
			if (message.Kind == "run") Server.Start (channel, channel.FromJson<RunRequest> (message.Data));
			else if (message.Kind == "cancel") Server.CurrentServer?.Cancel ();
		};
		channel.Send ("ready", Environment.Version.ToString ());
		channel.ReceiveLoop ();
		return 0;
	}
}
