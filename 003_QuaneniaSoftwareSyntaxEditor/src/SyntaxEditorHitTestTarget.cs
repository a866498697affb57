using System;

namespace QuaneniaSoftware.SyntaxEditor {

	public enum SyntaxEditorHitTestTarget {
		Unknown,
		TextArea,
		IndicatorMargin,
		LineNumberMargin,
		UserMargin,
		SelectionMargin,
		SelectionMarginOutliningNodeIndicatorBox,
		WordWrapMargin,
		HorizontalScrollBar,
		VerticalScrollBar,
		ScrollBarBlock,
		HorizontalSplitButton,
		VerticalSplitButton,
		HorizontalSplitter,
		VerticalSplitter,
		FourWaySplitter,
		EditorViewButtonLink,
	}

}
