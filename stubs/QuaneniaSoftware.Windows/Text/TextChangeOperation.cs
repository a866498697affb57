// Stands in for the suite's QuaneniaSoftware.Text.ITextChangeOperation: one operation of an applied text change, as the
// host reads it (where it starts, what it deleted and inserted, and whether code replaced the text rather than the user).
namespace QuaneniaSoftware.Text
{
	public interface ITextChangeOperation
	{
		int StartOffset { get; }
		int DeletionLength { get; }
		string InsertedText { get; }
		int InsertionLength => InsertedText?.Length ?? 0;
		/// <summary>The operation replaced the text from code (a TextReplacement change, such as setting the text), not by an edit of the user.</summary>
		bool IsProgrammaticTextReplacement { get; }
	}
}
