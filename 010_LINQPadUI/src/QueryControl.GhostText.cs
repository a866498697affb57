namespace LINQPad.UI;

partial class QueryControl
{
	/// <summary>
	/// Text that an automatic completion proposes at the caret, shown greyed in the editor until it is accepted: the
	/// proposed text, the text after the caret on its line, and the member being completed when the completion
	/// finishes a member name that the user began typing.
	/// </summary>
	public record GhostText (string Text, string PostText = null, bool Auto = false)
	{
		/// <summary>The member name being completed and how much of it the user typed.</summary>
		public record MemberCompletionInfo (string Name, int TypedPrefixLength);

		public MemberCompletionInfo MemberCompletion { get; init; }
		/// <summary>The text is shown one character (IsFakeXOffset) or one line (IsFakeYOffset) on from the caret.</summary>
		public bool IsFakeXOffset { get; init; }
		public bool IsFakeYOffset { get; init; }

		/// <summary>The text as shown: the part of the member name the user typed, then the proposed text.</summary>
		public string GetFullText () => (MemberCompletion is { } m ? m.Name[..Math.Min (m.TypedPrefixLength, m.Name.Length)] : "") + Text;
	}
}
