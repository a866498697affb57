// Prints the disassembly (HTML rows) of Sample.Mix, JIT-compiled in this process.
using System.Runtime.CompilerServices;
using LINQPad;
using LINQPad.Reflection;

using var disassembler = ((ICompilationServices)new CompilationServices()).CreateDisassembler();
Console.WriteLine (disassembler.Disassemble (typeof (Sample).GetMethod (nameof (Sample.Mix)), new ILStyler()));

public static class Sample
{
	[MethodImpl (MethodImplOptions.NoInlining)]
	public static int Mix (int a, int b) => a * 3 + b;
}
