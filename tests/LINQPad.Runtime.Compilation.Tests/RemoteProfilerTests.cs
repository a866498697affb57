using System.Diagnostics;
using Xunit;

namespace LINQPad.Runtime.Compilation.Tests;

public class RemoteProfilerTests
{
	[Fact]
	public void SamplesTheThreadsOfAnotherProcess ()
	{
		var target = Path.Combine (AppContext.BaseDirectory, "ProfilerTarget.dll");
		var psi = new ProcessStartInfo ("dotnet", $"\"{target}\"") { RedirectStandardOutput = true, RedirectStandardInput = true, UseShellExecute = false };
		using var process = Process.Start (psi);
		try
		{
			var ready = process.StandardOutput.ReadLine();
			Assert.StartsWith ("ready ", ready);
			int threadID = int.Parse (ready.Substring (6));

			using var profiler = new RemoteProfiler();
			var run = Task.Run (() => profiler.Run (process.Id, threadID));
			// Attaching can take a while on a busy machine: sample until the blocked frame shows (at most 15 s).
			var deadline = DateTime.UtcNow.AddSeconds (15);
			do Thread.Sleep (500); while (!profiler.GetData().Contains ("Busy.BlockOnMainThread") && DateTime.UtcNow < deadline);
			profiler.Dispose();
			Assert.True (run.Wait (10_000));

			var report = profiler.GetData();
			var uiSection = report.Substring (0, report.IndexOf ("=== WORKER THREAD"));
			// The target's main thread is the watched one, and it spends its time blocked in BlockOnMainThread.
			Assert.Contains ("■ Function: System.Threading.Monitor.Wait", uiSection);
			Assert.Contains ("→ Busy.BlockOnMainThread", uiSection);
			Assert.Matches (@"\d+ \(\d+(\.\d)?%\)", uiSection);
		}
		finally
		{
			process.StandardInput.Close();
			if (!process.WaitForExit (5000)) process.Kill();
		}
	}
}
