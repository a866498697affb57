using System;


namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents the default item list filter used in the <see cref="IntelliPrompt"/> system.
	/// </summary>
	internal class DefaultIntelliPromptMemberListFilter : IIntelliPromptMemberListFilter {

		/// <summary>
		/// Initializes a new instance of DefaultIntelliPromptMemberListFilter.
		/// </summary>
		public DefaultIntelliPromptMemberListFilter() {}

		/// <summary>
		/// Processes the filter for a specific item to determine whether it is visible.
		/// </summary>
		/// <param name="memberList">The active member list.</param>
		/// <param name="item">The <see cref="IntelliPromptMemberListItem"/> on which to apply the filter.</param>
		/// <param name="contextText">The context text in the current filtering session.</param>
		/// <returns>Whether the item is visible.</returns>
		public bool GetItemVisibility(IntelliPromptMemberList memberList, IntelliPromptMemberListItem item, string contextText) {
			// This is a case-insensitive prefix test on the first contextText.Length characters;
			// an empty context text shows every item. A null contextText throws on the Length
			// access.
			return (String.Compare(item.AutoCompletePreText, 0, contextText, 0, contextText.Length, true) == 0);
		}
	}
}
