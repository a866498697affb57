using System;

namespace QuaneniaSoftware.SyntaxEditor {

	[Flags]
	public enum LexicalParseFlags {
		None = 0x0000,
		ScopeStart = 0x0001,
		ScopeEnd = 0x0002,
		ScopeStateTransitionStart = 0x0004,
		ScopeStateTransitionEnd = 0x0008,
		DirectStateTransition = 0x0010,
		LanguageStart = 0x0020,
		LanguageEnd = 0x0040,
		LanguageChange = 0x0080,
		LooseMatch = 0x0100,
		ContentDividerBefore = 0x0200,
		ContentDividerAfter = 0x0400,
		ContentDividerNone = 0x0800,
		ContentDividerMask = ContentDividerBefore | ContentDividerAfter | ContentDividerNone,
	}

}
