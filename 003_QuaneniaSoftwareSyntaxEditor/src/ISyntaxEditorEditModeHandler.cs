using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// A mode of the editor (member list, parameter info, quick info, code snippets...) that sees the editor's input first.
	/// </summary>
	public interface ISyntaxEditorEditModeHandler {
		bool OnEditorViewMouseHover(EditorViewMouseEventArgs e);
		void OnKeyTyping(KeyTypingEventArgs e);
		void OnLostFocus(EventArgs e);
		bool OnMouseDown(MouseEventArgs e);
		bool OnMouseWheel(MouseEventArgs e);
		void OnSelectedViewChanged(EventArgs e);
		void OnSelectionChanged(SelectionEventArgs e);
		void OnTextChanging(DocumentModificationEventArgs e);
		void ParentFormDeactivate();
		bool RequiresParentFormDeactivateNotification { get; }
	}

	/// <summary>
	/// The object that a member list popup completes into.
	/// </summary>
	public interface IIntelliPromptMemberListPopupTarget {
		void Abort();
		void Complete();
		void Focus();
		void PerformAutoComplete(KeyPressEventArgs e);
		void RaiseIntelliPromptMemberListClosedEvent(CancelEventArgs e);
		void RaiseIntelliPromptMemberListClosingEvent(CancelEventArgs e);
		void RaiseIntelliPromptMemberListItemDescriptionRequestedEvent(EventArgs e);
		void RaiseIntelliPromptMemberListSelectedItemChangedEvent(EventArgs e);
	}

	/// <summary>
	/// Decides which items of a member list are shown for the typed text.
	/// </summary>
	public interface IIntelliPromptMemberListFilter {
		bool GetItemVisibility(IntelliPromptMemberList memberList, IntelliPromptMemberListItem item, string contextText);
	}

}
