using QuaneniaSoftware.Text;

namespace LINQPad.UI;

/// <summary>
/// The kinds of document change that the program makes itself, so that the undo history (and code that reads it)
/// can tell an AI edit, its acceptance or reversal, and a rollback from typing.
/// </summary>
static class CustomTextChangeType
{
	public static readonly ITextChangeType ApplyAIChange = new TextChangeType (nameof (ApplyAIChange));
	public static readonly ITextChangeType AcceptAIChange = new TextChangeType (nameof (AcceptAIChange));
	public static readonly ITextChangeType RevertAIChange = new TextChangeType (nameof (RevertAIChange));
	public static readonly ITextChangeType Rollback = new TextChangeType (nameof (Rollback));

	public static readonly ITextChangeType[] All = [ApplyAIChange, AcceptAIChange, RevertAIChange, Rollback];
}
