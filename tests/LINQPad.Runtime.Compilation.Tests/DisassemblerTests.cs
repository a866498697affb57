using System.Diagnostics;
using System.Runtime.InteropServices;
using Xunit;

namespace LINQPad.Runtime.Compilation.Tests;

public class DisassemblerTests
{
	// The disassembler inspects its own process through ClrMD, so it runs in a process of its own (see DisassembleHost).
	[Fact]
	public void DisassemblesTheJitCodeOfAMethod ()
	{
		var psi = new ProcessStartInfo ("dotnet", $"\"{Path.Combine (AppContext.BaseDirectory, "DisassembleHost.dll")}\"") { RedirectStandardOutput = true, UseShellExecute = false };
		using var process = Process.Start (psi);
		var html = process.StandardOutput.ReadToEnd();
		Assert.True (process.WaitForExit (60_000));
		Assert.Equal (0, process.ExitCode);

		if (RuntimeInformation.ProcessArchitecture is Architecture.X64 or Architecture.X86)
		{
			Assert.DoesNotContain (" ?", html);
			Assert.Contains ("ret", html);
			// Mnemonics carry their description as a tool tip.
			Assert.Contains ("title=\"Return from procedure\"", html);
		}
		Assert.False (string.IsNullOrWhiteSpace (html));
	}
}
