/*
 * Names the addresses that disassembled code refers to: a branch inside the method being shown
 * becomes an offset label, and a call into other managed code the signature of the method there.
 */
using Iced.Intel;
using Microsoft.Diagnostics.Runtime;

namespace LINQPad.Reflection;

internal class AsmSymbolResolver : ISymbolResolver
{
	readonly ClrRuntime _runtime;
	readonly ulong _start;
	readonly ulong _length;

	public AsmSymbolResolver (ClrRuntime runtime, ulong start, ulong length)
	{
		_runtime = runtime;
		_start = start;
		_length = length;
	}

	public bool TryGetSymbol (in Instruction instruction, int operand, int instructionOperand, ulong address, int addressSize, out SymbolResult symbol)
	{
		// Within the method: shown as an offset from its start.
		if (address >= _start && address < _start + _length)
		{
			symbol = new SymbolResult (address, "L" + (address - _start).ToString ("X4"));
			return true;
		}

		// Only branch and call targets are looked up; other immediates are plain numbers.
		if (instruction.FlowControl is FlowControl.Call or FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch or FlowControl.IndirectCall or FlowControl.IndirectBranch)
		{
			var method = _runtime?.GetMethodByInstructionPointer (address);
			if (method != null)
			{
				symbol = new SymbolResult (address, method.Signature ?? method.Name ?? $"{address:X}");
				return true;
			}
		}
		symbol = default;
		return false;
	}
}
