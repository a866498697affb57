using System;

namespace QuaneniaSoftware.SyntaxEditor {

	public delegate void DocumentModificationEventHandler(object sender, DocumentModificationEventArgs e);

	public delegate void IndicatorEventHandler(object sender, IndicatorEventArgs e);

	public delegate void SyntaxLanguageEventHandler(object sender, SyntaxLanguageEventArgs e);

	public delegate void EditorViewButtonLinkEventHandler(object sender, EditorViewButtonLinkEventArgs e);

	public delegate void OutliningNodeEventHandler(object sender, OutliningNodeEventArgs e);

	public delegate void SelectionEventHandler(object sender, SelectionEventArgs e);

	public delegate void UndoRedoStateChangedEventHandler(object sender, UndoRedoStateChangedEventArgs e);

	internal delegate void UserInterfaceCommandEventHandler(object sender, UserInterfaceCommandEventArgs e);

	public delegate void EditorViewMouseEventHandler(object sender, EditorViewMouseEventArgs e);

	public delegate void CodeSnippetFieldEventHandler(object sender, CodeSnippetFieldEventArgs e);

	public delegate void SyntaxEditorSplitEventHandler(object sender, SyntaxEditorSplitEventArgs e);

	public delegate void AutoReplaceEventHandler(object sender, AutoReplaceEventArgs e);

	public delegate void CodeSnippetEventHandler(object sender, CodeSnippetEventArgs e);

	public delegate void EditorViewEventHandler(object sender, EditorViewEventArgs e);

	public delegate void ContextMenuRequestEventHandler(object sender, ContextMenuRequestEventArgs e);

	public delegate void CutCopyDragEventHandler(object sender, CutCopyDragEventArgs e);

	public delegate void EditorViewBracketHighlightingEventHandler(object sender, EditorViewBracketHighlightingEventArgs e);

	public delegate void IncrementalSearchEventHandler(object sender, IncrementalSearchEventArgs e);

	public delegate void IntelliPromptTipImageRequestedEventHandler(object sender, IntelliPromptTipImageRequestedEventArgs e);

	public delegate void IntelliPromptTipLinkClickEventHandler(object sender, IntelliPromptTipLinkClickEventArgs e);

	public delegate void KeyTypedEventHandler(object sender, KeyTypedEventArgs e);

	public delegate void KeyTypingEventHandler(object sender, KeyTypingEventArgs e);

	public delegate void PasteDragDropEventHandler(object sender, PasteDragDropEventArgs e);

	public delegate void SmartIndentEventHandler(object sender, SmartIndentEventArgs e);

	public delegate void TriggerEventHandler(object sender, TriggerEventArgs e);

	public delegate void UserMarginPaintEventHandler(object sender, UserMarginPaintEventArgs e);

}
