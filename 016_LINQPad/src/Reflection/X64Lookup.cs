/*
 * Short descriptions of x86/x64 instructions, shown as tool tips over the mnemonics of disassembled
 * code. Keys are upper-case mnemonics.
 */
namespace LINQPad.Reflection;

internal static class X64Lookup
{
	public static readonly Dictionary<string, string> Codes = new (StringComparer.OrdinalIgnoreCase)
	{
		["ADD"] = "Add", ["ADC"] = "Add with carry", ["SUB"] = "Subtract", ["SBB"] = "Subtract with borrow",
		["IMUL"] = "Signed multiply", ["MUL"] = "Unsigned multiply", ["IDIV"] = "Signed divide", ["DIV"] = "Unsigned divide",
		["INC"] = "Increment by 1", ["DEC"] = "Decrement by 1", ["NEG"] = "Two's complement negation", ["NOT"] = "One's complement negation",
		["AND"] = "Logical AND", ["OR"] = "Logical inclusive OR", ["XOR"] = "Logical exclusive OR", ["TEST"] = "Logical compare (AND without storing)",
		["CMP"] = "Compare two operands", ["SHL"] = "Shift left", ["SAL"] = "Shift arithmetic left", ["SHR"] = "Shift logical right",
		["SAR"] = "Shift arithmetic right", ["ROL"] = "Rotate left", ["ROR"] = "Rotate right", ["SHLX"] = "Shift left without affecting flags",
		["SARX"] = "Shift arithmetic right without affecting flags", ["SHRX"] = "Shift logical right without affecting flags",
		["MOV"] = "Move", ["MOVZX"] = "Move with zero-extend", ["MOVSX"] = "Move with sign-extension", ["MOVSXD"] = "Move with sign-extension (doubleword to quadword)",
		["MOVD"] = "Move doubleword", ["MOVQ"] = "Move quadword", ["MOVSS"] = "Move scalar single-precision value", ["MOVSD"] = "Move scalar double-precision value (or move string doubleword)",
		["MOVAPS"] = "Move aligned packed single-precision values", ["MOVUPS"] = "Move unaligned packed single-precision values",
		["MOVDQA"] = "Move aligned double quadword", ["MOVDQU"] = "Move unaligned double quadword",
		["VMOVDQU"] = "Move unaligned packed integer values", ["VMOVUPS"] = "Move unaligned packed single-precision values", ["VXORPS"] = "Bitwise XOR of packed single-precision values",
		["XORPS"] = "Bitwise XOR of packed single-precision values", ["LEA"] = "Load effective address", ["XCHG"] = "Exchange",
		["CMPXCHG"] = "Compare and exchange", ["XADD"] = "Exchange and add", ["PUSH"] = "Push onto the stack", ["POP"] = "Pop off the stack",
		["CALL"] = "Call procedure", ["RET"] = "Return from procedure", ["JMP"] = "Jump", ["JE"] = "Jump if equal (ZF=1)", ["JZ"] = "Jump if zero (ZF=1)",
		["JNE"] = "Jump if not equal (ZF=0)", ["JNZ"] = "Jump if not zero (ZF=0)", ["JG"] = "Jump if greater (signed)", ["JGE"] = "Jump if greater or equal (signed)",
		["JL"] = "Jump if less (signed)", ["JLE"] = "Jump if less or equal (signed)", ["JA"] = "Jump if above (unsigned)", ["JAE"] = "Jump if above or equal (unsigned)",
		["JB"] = "Jump if below (unsigned)", ["JBE"] = "Jump if below or equal (unsigned)", ["JS"] = "Jump if sign (negative)", ["JNS"] = "Jump if not sign",
		["JO"] = "Jump if overflow", ["JNO"] = "Jump if not overflow", ["JP"] = "Jump if parity", ["JNP"] = "Jump if not parity",
		["SETE"] = "Set byte if equal", ["SETNE"] = "Set byte if not equal", ["SETG"] = "Set byte if greater (signed)", ["SETL"] = "Set byte if less (signed)",
		["SETA"] = "Set byte if above (unsigned)", ["SETB"] = "Set byte if below (unsigned)", ["SETGE"] = "Set byte if greater or equal (signed)", ["SETLE"] = "Set byte if less or equal (signed)",
		["CMOVE"] = "Conditional move if equal", ["CMOVNE"] = "Conditional move if not equal", ["CMOVG"] = "Conditional move if greater", ["CMOVL"] = "Conditional move if less",
		["CDQ"] = "Convert doubleword to quadword (sign-extend EAX into EDX)", ["CQO"] = "Convert quadword to octoword (sign-extend RAX into RDX)",
		["CDQE"] = "Convert doubleword to quadword (sign-extend EAX into RAX)", ["CWDE"] = "Convert word to doubleword",
		["NOP"] = "No operation", ["INT3"] = "Breakpoint", ["INT"] = "Call to interrupt procedure", ["UD2"] = "Undefined instruction (raises an invalid-opcode exception)",
		["HLT"] = "Halt", ["LOCK"] = "Assert LOCK# signal (atomic)", ["REP"] = "Repeat string operation", ["STOSB"] = "Store byte string", ["STOSD"] = "Store doubleword string",
		["STOSQ"] = "Store quadword string", ["MOVSB"] = "Move byte string", ["MOVSQ"] = "Move quadword string", ["BT"] = "Bit test", ["BTS"] = "Bit test and set",
		["BSF"] = "Bit scan forward", ["BSR"] = "Bit scan reverse", ["LZCNT"] = "Count leading zero bits", ["TZCNT"] = "Count trailing zero bits", ["POPCNT"] = "Count bits set to 1",
		["ADDSS"] = "Add scalar single-precision values", ["ADDSD"] = "Add scalar double-precision values", ["SUBSS"] = "Subtract scalar single-precision values",
		["SUBSD"] = "Subtract scalar double-precision values", ["MULSS"] = "Multiply scalar single-precision values", ["MULSD"] = "Multiply scalar double-precision values",
		["DIVSS"] = "Divide scalar single-precision values", ["DIVSD"] = "Divide scalar double-precision values", ["UCOMISS"] = "Unordered compare scalar single-precision values",
		["UCOMISD"] = "Unordered compare scalar double-precision values", ["CVTSI2SD"] = "Convert integer to scalar double-precision value",
		["CVTTSD2SI"] = "Convert with truncation scalar double-precision value to integer", ["VZEROUPPER"] = "Zero the upper bits of the YMM registers",
		["ENTER"] = "Make stack frame", ["LEAVE"] = "Release stack frame", ["PAUSE"] = "Spin-loop hint", ["MFENCE"] = "Memory fence",
	};
}
