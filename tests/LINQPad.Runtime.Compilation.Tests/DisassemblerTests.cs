using System.Runtime.CompilerServices;
using LINQPad.Reflection;
using Xunit;

namespace LINQPad.Runtime.Compilation.Tests;

public class DisassemblerTests
{
	[MethodImpl (MethodImplOptions.NoInlining)]
	public static int Mix (int a, int b) => a * 3 + b;

	[Fact]
	public void DisassemblesTheJitCodeOfAMethod ()
	{
		using var d = TempFolder.Services.CreateDisassembler();
		var html = d.Disassemble (typeof (DisassemblerTests).GetMethod (nameof (Mix)), new ILStyler());

		if (System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture is System.Runtime.InteropServices.Architecture.X64 or System.Runtime.InteropServices.Architecture.X86)
		{
			Assert.DoesNotContain (" ?", html);
			Assert.Contains ("ret", html);
			// Mnemonics carry their description as a tool tip.
			Assert.Contains ("title=\"Return from procedure\"", html);
		}
		Assert.False (string.IsNullOrWhiteSpace (html));
	}
}
