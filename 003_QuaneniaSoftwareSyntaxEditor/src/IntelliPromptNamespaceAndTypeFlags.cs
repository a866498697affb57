using System;

namespace QuaneniaSoftware.SyntaxEditor {

	[Flags]
	public enum IntelliPromptNamespaceAndTypeFlags {
		CleanAttributeNames = 0x1,
		Namespaces = 0x2,
		NonPublic = 0x4,
		Public = 0x8,
		Types = 0x10,
	}

}
