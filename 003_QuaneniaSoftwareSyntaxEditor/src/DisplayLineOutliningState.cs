using System;

namespace QuaneniaSoftware.SyntaxEditor {

	public enum DisplayLineOutliningState : byte {
		None,
		Contents_ContainsCollapsed,
		Contents_ContainsExpanded,
		Contents_ContainsNone,
		Contents_Filler,
		ContractedBlock,
		ContractedSubBlock,
		ExpandedBlockEnd,
		ExpandedBlockStart,
		ExpandedSubBlockEnd,
		ExpandedSubBlockStart,
		InBlock,
		TopLevel_Collapsed,
		TopLevel_Expanded,
		TopLevel_Filler,
		TopLevel_None,
	}

}
