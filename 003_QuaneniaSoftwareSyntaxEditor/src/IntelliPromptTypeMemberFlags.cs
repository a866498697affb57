using System;

namespace QuaneniaSoftware.SyntaxEditor {

	[Flags]
	public enum IntelliPromptTypeMemberFlags {
		Assembly = 0x1,
		Constants = 0x2,
		Events = 0x4,
		Family = 0x8,
		Fields = 0x10,
		Instance = 0x20,
		Methods = 0x40,
		NestedTypes = 0x80,
		Private = 0x100,
		Properties = 0x200,
		Public = 0x400,
		Static = 0x800,
	}

}
