using System.Diagnostics;
using Xunit;

namespace LINQPad.Runtime.Tests;

public class ProcessServerTests
{
	// The ProcessServer exe is built beside this project, in the same configuration.
	static string ProcessServerDll
	{
		get
		{
			var dir = new DirectoryInfo(AppContext.BaseDirectory);
			var configuration = dir.Parent!.Name;
			while (!File.Exists(Path.Combine(dir.FullName, "Program.sln"))) dir = dir.Parent!;
			return Path.Combine(dir.FullName, "001_LINQPad", "bin", "ProcessServer", configuration, "net10.0", "ProcessServer.dll");
		}
	}

	static (int exitCode, string stdout, string stderr) Run(params string[] args)
	{
		var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
		psi.ArgumentList.Add(ProcessServerDll);
		foreach (var a in args) psi.ArgumentList.Add(a);
		using var p = Process.Start(psi)!;
		var stdout = p.StandardOutput.ReadToEndAsync();
		var stderr = p.StandardError.ReadToEndAsync();
		p.WaitForExit();
		return (p.ExitCode, stdout.Result, stderr.Result);
	}

	[Fact]
	public void Calls_the_runtime_entry_point_with_all_arguments_and_returns_its_exit_code()
	{
		var runtime = typeof(EntryPointFixtureMarker).Assembly.Location;
		var (exitCode, stdout, _) = Run("a", "b", "c", "d", "e", runtime, "extra");
		Assert.Equal(47, exitCode);
		Assert.Equal($"a|b|c|d|e|{runtime}|extra", stdout.Trim());
	}

	[Fact]
	public void Runtime_entry_point_joins_the_host_over_stdio_and_ends_when_the_host_goes_away()
	{
		var runtime = typeof(LINQPad.ExecutionModel.ProcessClient).Assembly.Location;
		var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
		foreach (var a in new[] { ProcessServerDll, "stdio", Environment.ProcessId.ToString(), "-", "-", "-", runtime }) psi.ArgumentList.Add(a);
		using var p = Process.Start(psi)!;
		Assert.Contains("\"Kind\":\"ready\"", p.StandardOutput.ReadLine());
		p.StandardInput.Close();
		Assert.True(p.WaitForExit(10000));
		Assert.Equal(0, p.ExitCode);
	}

	[Theory]
	[InlineData("a", "b", "c")]
	[InlineData("a", "b", "c", "d", "e", "/no/such/runtime.dll")]
	public void Missing_runtime_or_too_few_arguments_give_exit_code_1_and_an_error(params string[] args)
	{
		var (exitCode, _, stderr) = Run(args);
		Assert.Equal(1, exitCode);
		Assert.NotEqual("", stderr.Trim());
	}
}
