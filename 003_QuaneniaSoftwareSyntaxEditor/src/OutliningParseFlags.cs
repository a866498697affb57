using System;

namespace QuaneniaSoftware.SyntaxEditor {

	[Flags]
	public enum OutliningParseFlags {
		None = 0,
		CollapsedNodeStarts = 0x1,
		ExpandedNodeStarts = 0x2,
		NodeEnds = 0x4,
		TopLevel = 0x8,
	}

}
