using System;
using System.ComponentModel;
using System.Windows.Forms;
using QuaneniaSoftware.WinUICore;


namespace QuaneniaSoftware.SyntaxEditor {

	// ** NOTES ** //
	// *
	// * This class is an internal utility class for wrapping an IntelliPromptMemberList member.
	// *

	/// <summary>
	/// Represents the target of an <see cref="IIntelliPromptMemberListPopupTarget"/>, which encapsulates a <see cref="IntelliPromptMemberList"/> instance.
	/// </summary>
	internal class SyntaxEditorIntelliPromptMemberListPopupTarget : IIntelliPromptMemberListPopupTarget {

		// Private member variables
		private IntelliPromptMemberList memberList;

		/// <summary>
		/// Initializes a new <see cref="SyntaxEditorIntelliPromptMemberListPopupTarget"/> instance.
		/// </summary>
		/// <param name="memberList">A <b>IntelliPromptMemberList</b> instance that encapsulates the main <see cref="IntelliPromptMemberList"/>.</param>
		internal SyntaxEditorIntelliPromptMemberListPopupTarget(IntelliPromptMemberList memberList) {
			// Forwards every call to the member list or its editor; no state of its own.
			this.memberList = memberList;
		}

		/// <summary>
		/// Instructs the item list to abort the current session.
		/// </summary>
		public void Abort() {
			this.memberList.Abort();
		}

		/// <summary>
		/// Instructs the item list to complete if an item is selected; or abort if no item is selected.
		/// </summary>
		public void Complete() {
			// Passing null lets the member list decide between completing and aborting by its
			// current selection.
			this.memberList.Complete(null);
		}

		/// <summary>
		/// Focuses the target.
		/// </summary>
		public void Focus() {
			this.memberList.IntelliPrompt.SyntaxEditor.Focus();
		}

		/// <summary>
		/// Instructs the list to perform auto-complete for the specified key press.
		/// </summary>
		/// <param name="e"><see cref="KeyPressEventArgs"/> - An object that contains event data.</param>
		public void PerformAutoComplete(KeyPressEventArgs e) {
			this.memberList.PerformAutoComplete(e);
		}

		/// <summary>
		/// Raises the <see cref="IntelliPromptMemberList.MemberListClosed"/> event.
		/// </summary>
		/// <param name="e"><see cref="CancelEventArgs"/> - An object that contains event data.</param>
		public void RaiseIntelliPromptMemberListClosedEvent(CancelEventArgs e) {
			this.memberList.IntelliPrompt.SyntaxEditor.RaiseIntelliPromptMemberListClosedEvent(e);
		}

		/// <summary>
		/// Raises the <see cref="IntelliPromptMemberList.MemberListClosing"/> event.
		/// </summary>
		/// <param name="e"><see cref="CancelEventArgs"/> - An object that contains event data.</param>
		public void RaiseIntelliPromptMemberListClosingEvent(CancelEventArgs e) {
			this.memberList.IntelliPrompt.SyntaxEditor.RaiseIntelliPromptMemberListClosingEvent(e);
			// Context is cleared only after closing handlers have run, so they can still read it.
			this.memberList.Context = null;
		}

		/// <summary>
		/// Raises the <see cref="IntelliPromptMemberList.MemberListItemDescriptionRequested"/> event.
		/// </summary>
		/// <param name="e"><see cref="EventArgs"/> - An object that contains event data.</param>
		public void RaiseIntelliPromptMemberListItemDescriptionRequestedEvent(EventArgs e) {
			this.memberList.IntelliPrompt.SyntaxEditor.RaiseIntelliPromptMemberListItemDescriptionRequestedEvent(e);
		}

		/// <summary>
		/// Raises the <see cref="IntelliPromptMemberList.MemberListSelectedItemChanged"/> event.
		/// </summary>
		/// <param name="e"><see cref="EventArgs"/> - An object that contains event data.</param>
		public void RaiseIntelliPromptMemberListSelectedItemChangedEvent(EventArgs e) {
			this.memberList.IntelliPrompt.SyntaxEditor.OnIntelliPromptMemberListSelectedItemChanged(e);
		}

	}

}
