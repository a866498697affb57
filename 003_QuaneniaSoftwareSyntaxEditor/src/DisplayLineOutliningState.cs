using System;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// The outlining indicator of a display line. The display line collection stores a line's state under the names that tell
	/// how it was found (TopLevel_* for lines at the top level, Contents_* for lines inside a node); the renderer draws the
	/// indicator under the names of the visual states they are.
	/// </summary>
	public enum DisplayLineOutliningState : byte {
		None = 0,
		ExpandedBlockStart = 1,
		ContractedBlock = 2,
		ExpandedBlockEnd = 3,
		InBlock = 4,
		ExpandedSubBlockStart = 5,
		ContractedSubBlock = 6,
		ExpandedSubBlockEnd = 7,
		/// <summary>A top-level line where no node starts or ends.</summary>
		TopLevel_Filler = None,
		/// <summary>A top-level line where an expanded node starts.</summary>
		TopLevel_Expanded = ExpandedBlockStart,
		/// <summary>A top-level line where a collapsed node starts.</summary>
		TopLevel_Collapsed = ContractedBlock,
		/// <summary>A top-level line where a node ends and none starts.</summary>
		TopLevel_None = ExpandedBlockEnd,
		/// <summary>A line inside a node where no node starts or ends.</summary>
		Contents_Filler = InBlock,
		/// <summary>A line inside a node where an expanded node starts.</summary>
		Contents_ContainsExpanded = ExpandedSubBlockStart,
		/// <summary>A line inside a node where a collapsed node starts.</summary>
		Contents_ContainsCollapsed = ContractedSubBlock,
		/// <summary>A line inside a node where a node ends and none starts.</summary>
		Contents_ContainsNone = ExpandedSubBlockEnd,
	}

}
