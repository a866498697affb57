namespace QuaneniaSoftware.SyntaxEditor
{
	using System;
	using System.ComponentModel;
	using System.Windows.Forms;


	/// <summary>
	/// Package-level class that acts as the member list target of a code snippet pop-up control.
	/// </summary>
	internal class CodeSnippetIntelliPromptMemberListPopupTarget : IIntelliPromptMemberListPopupTarget
	{

		/// <summary>
		/// Every member-list action is forwarded to this popup control.
		/// </summary>
		private CodeSnippetPopupControl popupControl;

		/// <summary>
		/// Initializes a new instance of the <see cref="CodeSnippetIntelliPromptMemberListPopupTarget"/> class.
		/// </summary>
		/// <param name="popupControl">The pop-up control.</param>
		internal CodeSnippetIntelliPromptMemberListPopupTarget(CodeSnippetPopupControl popupControl)
		{
			this.popupControl = popupControl;
		}

		/// <summary>
		/// Aborts the member list.
		/// </summary>
		public void Abort()
		{
			// Closing and completing are handled by the popup control itself, which is why the
			// event-raising members below do nothing.
			this.popupControl.AbortMemberList();
		}
		
		/// <summary>
		/// Completes the member list.
		/// </summary>
		public void Complete()
		{
			this.popupControl.CompleteMemberList();
		}
		
		/// <summary>
		/// Focuses this member list target.
		/// </summary>
		public void Focus()
		{
			this.popupControl.Focus();
		}
		
		/// <summary>
		/// Determines whether this target should auto-complete at the specified key press.
		/// </summary>
		/// <param name="e">A <see cref="KeyPressEventArgs"/> that contains event data.</param>
		public void PerformAutoComplete(KeyPressEventArgs e)
		{
			// Do nothing, no auto-complete
		}

		/// <summary>
		/// Raises the member list closed event.
		/// </summary>
		/// <param name="e">A <see cref="CancelEventArgs"/> that contains event data.</param>
		public void RaiseIntelliPromptMemberListClosedEvent(CancelEventArgs e)
		{
			// Do nothing, no event to raise
		}

		/// <summary>
		/// Raises the member list closing event.
		/// </summary>
		/// <param name="e">A <see cref="CancelEventArgs"/> that contains event data.</param>
		public void RaiseIntelliPromptMemberListClosingEvent(CancelEventArgs e)
		{
			// Do nothing, no event to raise
		}
		
		/// <summary>
		/// Raises the member list item description requested event.
		/// </summary>
		/// <param name="e">A <see cref="EventArgs"/> that contains event data.</param>
		public void RaiseIntelliPromptMemberListItemDescriptionRequestedEvent(EventArgs e)
		{
			// Do nothing, no event to raise
		}
		
		/// <summary>
		/// Raises the member list selected item changed event.
		/// </summary>
		/// <param name="e">A <see cref="EventArgs"/> that contains event data.</param>
		public void RaiseIntelliPromptMemberListSelectedItemChangedEvent(EventArgs e)
		{
			// Do nothing, no event to raise
		}

	}

}
