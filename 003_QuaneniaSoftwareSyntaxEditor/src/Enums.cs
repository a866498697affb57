using System;

namespace QuaneniaSoftware.SyntaxEditor {

	public enum SelectionModes {
		None,
		ContinuousStream,
		Block,
	}

	public enum DocumentModificationType {
		AutoComplete,
		AutoIndent,
		AutoReplace,
		ChangeCase,
		CommentLines,
		ConvertSpacesToTabs,
		ConvertTabsToSpaces,
		Cut,
		Delete,
		DragAndDrop,
		DuplicateLine,
		Enter,
		Indent,
		InsertCodeSnippetTemplate,
		InsertFile,
		OpenLine,
		Outdent,
		Paste,
		ToggleCase,
		TransposeCharacters,
		TransposeLines,
		TransposeWords,
		TrimTrailingWhitespace,
		Typing,
		UncommentLines,
		UpdateCodeSnippetTemplateFields,
	}

	[Flags]
	public enum DocumentModificationOptions {
		None = 0,
		CanApplyToBlockEdit = 0x1,
		CheckReadOnly = 0x2,
		DoNotRejectOnReadOnly = 0x4,
		IsBlock = 0x8,
		NoVirtualCharacterFill = 0x10,
		RetainSelection = 0x20,
		SelectInsertedText = 0x40,
		SuppressDynamicHighlighting = 0x80,
	}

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

	[Flags]
	public enum UserInterfaceCommands {
		None = 0,
		ForceSelectionChangedEvent = 0x1,
		InvalidateAll = 0x2,
		InvalidateArrange = 0x4,
		InvalidateCharacterWidths = 0x8,
		InvalidateDisplayLines = 0x10,
		InvalidateIndicatorMargin = 0x20,
		InvalidatePaint = 0x40,
		ResumePainting = 0x80,
		ResumeSelectionEvents = 0x100,
		SuspendPainting = 0x200,
		SuspendSelectionEvents = 0x400,
	}

	public enum LineTerminator {
		CarriageReturnNewline,
		CarriageReturn,
		Newline,
		/// <summary>Line ends of HTML text (written as "\r\n", see <see cref="StringUtils"/>).</summary>
		Html,
	}

	public enum EditorViewLocation {
		Default,
		Upper,
		Left,
		UpperLeft,
	}

	[Flags]
	public enum DocumentModificationFlags {
		Delete = 0x1,
		Insert = 0x2,
		ProgrammaticTextReplacement = 0x4,
		Redo = 0x8,
		RetainSelection = 0x10,
		TextReplacement = 0x20,
		Undo = 0x40,
	}

	public enum IntelliPromptImageIndex {
		ClassInternal,
		ClassPrivate,
		ClassProtected,
		ClassPublic,
		ConstantInternal,
		ConstantPrivate,
		ConstantProtected,
		ConstantPublic,
		DelegateInternal,
		DelegatePrivate,
		DelegateProtected,
		DelegatePublic,
		EnumerationInternal,
		EnumerationItem,
		EnumerationPrivate,
		EnumerationProtected,
		EnumerationPublic,
		EventInternal,
		EventPrivate,
		EventProtected,
		EventPublic,
		FieldInternal,
		FieldPrivate,
		FieldProtected,
		FieldPublic,
		InterfaceInternal,
		InterfacePrivate,
		InterfaceProtected,
		InterfacePublic,
		MethodInternal,
		MethodPrivate,
		MethodProtected,
		MethodPublic,
		Namespace,
		PropertyInternal,
		PropertyPrivate,
		PropertyProtected,
		PropertyPublic,
		StructureInternal,
		StructurePrivate,
		StructureProtected,
		StructurePublic,
	}

	public enum HighlightingStyleLineStyle {
		Default,
		None,
		Solid,
		Dash,
		Dot,
		DashDot,
		Wave,
	}

	[Flags]
	public enum OutliningParseFlags {
		None = 0,
		CollapsedNodeStarts = 0x1,
		ExpandedNodeStarts = 0x2,
		NodeEnds = 0x4,
		TopLevel = 0x8,
	}

	public enum WordWrapType {
		None,
		Word,
		Character,
		Window,
		ContentWidth,
		ColumnResize,
	}

	public enum MatchType {
		NoMatch,
		None = NoMatch,
		LooseMatch,
		ExactMatch,
	}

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

	[Flags]
	public enum IntelliPromptNamespaceAndTypeFlags {
		CleanAttributeNames = 0x1,
		Namespaces = 0x2,
		NonPublic = 0x4,
		Public = 0x8,
		Types = 0x10,
	}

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

	public enum ScrollBarType {
		None,
		Horizontal,
		Vertical,
		Both,
		ForcedHorizontal,
		ForcedVertical,
		ForcedBoth,
	}

	public enum OutliningNodeAction {
		NoChange,
		Start,
		End,
	}

	public enum OutliningMode {
		None,
		Automatic,
		Manual,
		Disabled,
	}

	public enum LocationToPositionAlgorithm {
		BestFit,
		Absolute,
		Block,
	}

	public enum CaseSensitivity {
		Sensitive,
		Insensitive,
		AutoCorrect,
	}

	[Flags]
	public enum CodeSnippetTypes {
		None = 0x00,
		Expansion = 0x01,
		SurroundsWith = 0x02,
		Refactoring = 0x04,
	}

	public enum TokenContentDividerType {
		LexicalPatternGroup,
		None,
		Before,
		After,
	}

	public enum MacroRecordingState {
		Stopped,
		Recording,
		Paused,
	}

	public enum HtmlExportType {
		ClassBased,
		InlineFragment,
		/// <summary>A whole page whose tokens carry their own styles (the export treats every type but the two above so).</summary>
		FontTag,
	}

	public enum SyntaxEditorSplitType {
		None,
		DualHorizontal,
		DualVertical,
		FourWay,
	}

	public enum HighlightingStyleLineWeight {
		Default,
		Single,
		Double,
	}

	public enum CaretStyle {
		VerticalLine,
		Block,
		HorizontalUnderline,
	}

	public enum HighlightingStyleBorderCornerStyle {
		Default,
		Square,
		SinglePixelRounded,
	}

	[Flags]
	public enum SemanticParseFlags {
		None = 0,
		ProgrammaticTextReplacement = 0x1,
	}

	public enum AutomaticOutliningBehavior {
		PostSemanticParse,
		RegionsOutlinedAtParseTime,
		SemanticParseDataChange,
	}

	public enum UndoRedoStateChangeType {
		Add,
		AddMerge,
		Clear,
		Redo,
		TopLevelGroupEnded,
		Undo,
	}

	public enum PasteDragDropSource {
		CanPaste,
		DragDrop,
		DragEnter,
		Paste,
		PasteComplete,
	}

	public enum IndentType {
		None,
		Block,
		Smart,
	}

	public enum ColumnGuideValueType {
		Column,
		CharacterColumns,
	}

	public enum UndoableModificationChangeType {
		None,
		UnsavedChanges,
		SavedChanges,
	}

	public enum CutCopyDragSource {
		Copy,
		Cut,
		Drag,
	}

	public enum LexicalPatternType {
		Explicit,
		Regex,
	}

}
