// Stands in for the suite's editor commands (QuaneniaSoftware.Windows.Controls.SyntaxEditor.EditorCommands, the
// edit actions of ...SyntaxEditor.Implementation and IEditAction, APS.SyntaxEditor.Wpf): one routed UI command per
// edit action, each of its own class (named after the action, as hosts read it), with no name of its own, bound to
// the SyntaxEditor class and run on the editor's active view. Caret moves, selection moves and the clipboard run
// WPF's own TextBox commands on the view; undo and redo use the document's undo history; select-all, line breaks,
// tab stops and indents (spaces when the document converts tabs), line deletions, moving lines, case changes and
// trimming are changes of the document. The actions that need a part this stand-in does not have (find and replace
// UI, block and multiple selections, outlining, word-wise transposing …) cannot execute.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using EditingCommands = System.Windows.Documents.EditingCommands;
using System.Windows.Input;
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Text.Implementation;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Implementation;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Primitives;

namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor
{
	/// <summary>An action that runs on an editor view.</summary>
	public interface IEditAction
	{
		bool CanExecute (IEditorView view);
		void Execute (IEditorView view);
	}

	public static partial class EditorCommands
	{
		public static readonly EditActionBase AddNextOccurrenceToSelection = new AddNextOccurrenceToSelectionAction ();
		public static readonly EditActionBase ApplyDefaultOutliningExpansion = new ApplyDefaultOutliningExpansionAction ();
		public static readonly EditActionBase Backspace = new BackspaceAction ();
		public static readonly EditActionBase BackspaceToPreviousWord = new BackspaceToPreviousWordAction ();
		public static readonly EditActionBase Capitalize = new CapitalizeAction ();
		public static readonly EditActionBase CollapseSelection = new CollapseSelectionAction ();
		public static readonly EditActionBase CopyAndAppendToClipboard = new CopyAndAppendToClipboardAction ();
		public static readonly EditActionBase CopyToClipboard = new CopyToClipboardAction ();
		public static readonly EditActionBase CutAndAppendToClipboard = new CutAndAppendToClipboardAction ();
		public static readonly EditActionBase CutLineToClipboard = new CutLineToClipboardAction ();
		public static readonly EditActionBase CutToClipboard = new CutToClipboardAction ();
		public static readonly EditActionBase CutToLineEnd = new CutToLineEndAction ();
		public static readonly EditActionBase Delete = new DeleteAction ();
		public static readonly EditActionBase DeleteBlankLines = new DeleteBlankLinesAction ();
		public static readonly EditActionBase DeleteHorizontalWhitespace = new DeleteHorizontalWhitespaceAction ();
		public static readonly EditActionBase DeleteLine = new DeleteLineAction ();
		public static readonly EditActionBase DeleteToLineEnd = new DeleteToLineEndAction ();
		public static readonly EditActionBase DeleteToLineStart = new DeleteToLineStartAction ();
		public static readonly EditActionBase DeleteToNextWord = new DeleteToNextWordAction ();
		public static readonly EditActionBase Find = new FindAction ();
		public static readonly EditActionBase FindNext = new FindNextAction ();
		public static readonly EditActionBase FindNextSelected = new FindNextSelectedAction ();
		public static readonly EditActionBase FindPrevious = new FindPreviousAction ();
		public static readonly EditActionBase FindPreviousSelected = new FindPreviousSelectedAction ();
		public static readonly EditActionBase InsertLineBreak = new InsertLineBreakAction ();
		public static readonly EditActionBase InsertTabStopOrIndent = new InsertTabStopOrIndentAction ();
		public static readonly EditActionBase MakeLowercase = new MakeLowercaseAction ();
		public static readonly EditActionBase MakeUppercase = new MakeUppercaseAction ();
		public static readonly EditActionBase MoveDown = new MoveDownAction ();
		public static readonly EditActionBase MoveLeft = new MoveLeftAction ();
		public static readonly EditActionBase MovePageDown = new MovePageDownAction ();
		public static readonly EditActionBase MovePageUp = new MovePageUpAction ();
		public static readonly EditActionBase MoveRight = new MoveRightAction ();
		public static readonly EditActionBase MoveSelectedLinesDown = new MoveSelectedLinesDownAction ();
		public static readonly EditActionBase MoveSelectedLinesUp = new MoveSelectedLinesUpAction ();
		public static readonly EditActionBase MoveToDocumentEnd = new MoveToDocumentEndAction ();
		public static readonly EditActionBase MoveToDocumentStart = new MoveToDocumentStartAction ();
		public static readonly EditActionBase MoveToLineEnd = new MoveToLineEndAction ();
		public static readonly EditActionBase MoveToLineStart = new MoveToLineStartAction ();
		public static readonly EditActionBase MoveToLineStartAfterIndentation = new MoveToLineStartAfterIndentationAction ();
		public static readonly EditActionBase MoveToNextLineStartAfterIndentation = new MoveToNextLineStartAfterIndentationAction ();
		public static readonly EditActionBase MoveToNextWord = new MoveToNextWordAction ();
		public static readonly EditActionBase MoveToPreviousLineStartAfterIndentation = new MoveToPreviousLineStartAfterIndentationAction ();
		public static readonly EditActionBase MoveToPreviousWord = new MoveToPreviousWordAction ();
		public static readonly EditActionBase MoveToVisibleBottom = new MoveToVisibleBottomAction ();
		public static readonly EditActionBase MoveToVisibleTop = new MoveToVisibleTopAction ();
		public static readonly EditActionBase MoveUp = new MoveUpAction ();
		public static readonly EditActionBase OpenLineAbove = new OpenLineAboveAction ();
		public static readonly EditActionBase OpenLineBelow = new OpenLineBelowAction ();
		public static readonly EditActionBase PasteFromClipboard = new PasteFromClipboardAction ();
		public static readonly EditActionBase Redo = new RedoAction ();
		public static readonly EditActionBase RemoveTabStopOrOutdent = new RemoveTabStopOrOutdentAction ();
		public static readonly EditActionBase Replace = new ReplaceAction ();
		public static readonly EditActionBase ResetZoomLevel = new ResetZoomLevelAction ();
		public static readonly EditActionBase ScrollDown = new ScrollDownAction ();
		public static readonly EditActionBase ScrollLeft = new ScrollLeftAction ();
		public static readonly EditActionBase ScrollLineToVisibleBottom = new ScrollLineToVisibleBottomAction ();
		public static readonly EditActionBase ScrollLineToVisibleMiddle = new ScrollLineToVisibleMiddleAction ();
		public static readonly EditActionBase ScrollLineToVisibleTop = new ScrollLineToVisibleTopAction ();
		public static readonly EditActionBase ScrollPageDown = new ScrollPageDownAction ();
		public static readonly EditActionBase ScrollPageUp = new ScrollPageUpAction ();
		public static readonly EditActionBase ScrollRight = new ScrollRightAction ();
		public static readonly EditActionBase ScrollToDocumentEnd = new ScrollToDocumentEndAction ();
		public static readonly EditActionBase ScrollToDocumentStart = new ScrollToDocumentStartAction ();
		public static readonly EditActionBase ScrollUp = new ScrollUpAction ();
		public static readonly EditActionBase SelectAll = new SelectAllAction ();
		public static readonly EditActionBase SelectBlockDown = new SelectBlockDownAction ();
		public static readonly EditActionBase SelectBlockLeft = new SelectBlockLeftAction ();
		public static readonly EditActionBase SelectBlockRight = new SelectBlockRightAction ();
		public static readonly EditActionBase SelectBlockToNextWord = new SelectBlockToNextWordAction ();
		public static readonly EditActionBase SelectBlockToPreviousWord = new SelectBlockToPreviousWordAction ();
		public static readonly EditActionBase SelectBlockUp = new SelectBlockUpAction ();
		public static readonly EditActionBase SelectDown = new SelectDownAction ();
		public static readonly EditActionBase SelectLeft = new SelectLeftAction ();
		public static readonly EditActionBase SelectPageDown = new SelectPageDownAction ();
		public static readonly EditActionBase SelectPageUp = new SelectPageUpAction ();
		public static readonly EditActionBase SelectRight = new SelectRightAction ();
		public static readonly EditActionBase SelectToDocumentEnd = new SelectToDocumentEndAction ();
		public static readonly EditActionBase SelectToDocumentStart = new SelectToDocumentStartAction ();
		public static readonly EditActionBase SelectToLineEnd = new SelectToLineEndAction ();
		public static readonly EditActionBase SelectToLineStart = new SelectToLineStartAction ();
		public static readonly EditActionBase SelectToLineStartAfterIndentation = new SelectToLineStartAfterIndentationAction ();
		public static readonly EditActionBase SelectToNextWord = new SelectToNextWordAction ();
		public static readonly EditActionBase SelectToPreviousWord = new SelectToPreviousWordAction ();
		public static readonly EditActionBase SelectToVisibleBottom = new SelectToVisibleBottomAction ();
		public static readonly EditActionBase SelectToVisibleTop = new SelectToVisibleTopAction ();
		public static readonly EditActionBase SelectUp = new SelectUpAction ();
		public static readonly EditActionBase SelectWord = new SelectWordAction ();
		public static readonly EditActionBase ToggleCharacterCasing = new ToggleCharacterCasingAction ();
		public static readonly EditActionBase ToggleOverwriteMode = new ToggleOverwriteModeAction ();
		public static readonly EditActionBase TransposeCharacters = new TransposeCharactersAction ();
		public static readonly EditActionBase TransposeLines = new TransposeLinesAction ();
		public static readonly EditActionBase TransposeWords = new TransposeWordsAction ();
		public static readonly EditActionBase TrimAllTrailingWhitespace = new TrimAllTrailingWhitespaceAction ();
		public static readonly EditActionBase TrimTrailingWhitespace = new TrimTrailingWhitespaceAction ();
		public static readonly EditActionBase Undo = new UndoAction ();

		static IEditAction[] _all;

		/// <summary>Every edit action above.</summary>
		public static IEnumerable<IEditAction> GetAll ()
			=> _all ??= typeof (EditorCommands).GetFields (BindingFlags.Public | BindingFlags.Static).Select (f => (IEditAction)f.GetValue (null)).ToArray ();
	}
}

namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor.Implementation
{
	/// <summary>An edit action as a routed UI command (with no name; hosts name it after its class).</summary>
	public abstract class EditActionBase : RoutedUICommand, IEditAction
	{
		readonly Action<EditorView> _execute;
		readonly bool _edits;

		/// <summary><paramref name="execute"/> is null for an action the stand-in cannot do; <paramref name="edits"/>: it
		/// changes the text, so not while the document is read-only.</summary>
		protected EditActionBase (string text, Action<EditorView> execute, bool edits = false)
		{
			Text = text;
			_execute = execute;
			_edits = edits;
		}

		public virtual bool CanExecute (IEditorView view)
			=> _execute != null && view is EditorView { SyntaxEditor: { } editor } && !(_edits && editor.Document.IsReadOnly);

		public virtual void Execute (IEditorView view)
		{
			if (CanExecute (view)) _execute ((EditorView)view);
		}
	}

	/// <summary>The work of the actions that change the document's lines or selection.</summary>
	static class EditActions
	{
		static ITextDocument Document (EditorView v) => v.SyntaxEditor.Document;
		static readonly ITextChangeOptions Separate = new TextChangeOptions { CanMergeIntoPreviousChange = false };

		static ITextSnapshotLine CaretLine (EditorView v) => v.CurrentSnapshot.Lines[v.CurrentSnapshot.OffsetToPosition (v.CaretOffset).Line];

		/// <summary>The lines the selection touches (a selection that ends at a line start leaves that line out).</summary>
		static ITextSnapshotLine[] SelectedLines (EditorView v)
		{
			var snapshot = v.CurrentSnapshot;
			int first = snapshot.OffsetToPosition (v.FirstOffset).Line;
			var end = snapshot.OffsetToPosition (v.FirstOffset + v.Length);
			int last = Math.Max (first, end.Line - (v.Length > 0 && end.Character == 0 ? 1 : 0));
			return snapshot.Lines.Skip (first).Take (last - first + 1).ToArray ();
		}

		/// <summary>One change of several ranges given in the current snapshot.</summary>
		static void Change (EditorView v, IEnumerable<(int Offset, int Length, string Text)> edits)
		{
			var change = Document (v).CreateTextChange (TextChangeTypes.Typing, new TextChangeOptions { CanMergeIntoPreviousChange = false, OffsetDelta = TextChangeOffsetDelta.ChangeRange });
			foreach (var (offset, length, text) in edits) change.ReplaceText (offset, length, text);
			change.Apply ();
		}

		public static void InsertLineBreak (EditorView v) => v.ReplaceSelectedText (TextChangeTypes.Typing, Environment.NewLine);

		/// <summary>Indents the selected lines, or inserts a tab (spaces to the next tab stop when the document
		/// converts tabs) at the caret.</summary>
		public static void Indent (EditorView v)
		{
			var doc = Document (v);
			var lines = SelectedLines (v);
			if (lines.Length > 1)
			{
				var unit = doc.AutoConvertTabsToSpaces ? new string (' ', doc.TabSize) : "\t";
				Change (v, lines.Where (l => l.Length > 0).Select (l => (l.StartOffset, 0, unit)));
				return;
			}
			var line = CaretLine (v);
			int column = line.Text.Take (v.FirstOffset - line.StartOffset).Aggregate (0, (c, ch) => ch == '\t' ? (c / doc.TabSize + 1) * doc.TabSize : c + 1);
			v.ReplaceSelectedText (TextChangeTypes.Typing, doc.AutoConvertTabsToSpaces ? new string (' ', doc.TabSize - column % doc.TabSize) : "\t");
		}

		/// <summary>Takes one indent (a tab, or up to a tab's width of spaces) off each selected line.</summary>
		public static void Outdent (EditorView v)
		{
			int tabSize = Document (v).TabSize;
			Change (v, SelectedLines (v).Select (l =>
			{
				int n = l.Text.StartsWith ('\t') ? 1 : l.Text.TakeWhile (c => c == ' ').Take (tabSize).Count ();
				return (l.StartOffset, n, "");
			}).Where (e => e.Item2 > 0));
		}

		public static void DeleteLine (EditorView v)
		{
			var (snapshot, line) = (v.CurrentSnapshot, CaretLine (v));
			// The line with its terminator; the last line takes the terminator before it.
			var range = line.Index + 1 < snapshot.Lines.Count ? new TextRange (line.StartOffset, snapshot.Lines[line.Index + 1].StartOffset)
				: new TextRange (line.Index > 0 ? snapshot.Lines[line.Index - 1].EndOffset : 0, line.EndOffset);
			Document (v).ReplaceText (TextChangeTypes.Typing, range, "", Separate);
		}

		public static void DeleteToLineEnd (EditorView v)
		{
			var (snapshot, line, caret) = (v.CurrentSnapshot, CaretLine (v), v.CaretOffset);
			// At the line's end, the terminator goes.
			int end = caret < line.EndOffset ? line.EndOffset : line.Index + 1 < snapshot.Lines.Count ? snapshot.Lines[line.Index + 1].StartOffset : caret;
			Document (v).ReplaceText (TextChangeTypes.Typing, caret, end - caret, "", Separate);
		}

		public static void DeleteToLineStart (EditorView v)
		{
			var (line, caret) = (CaretLine (v), v.CaretOffset);
			Document (v).ReplaceText (TextChangeTypes.Typing, line.StartOffset, caret - line.StartOffset, "", Separate);
		}

		/// <summary>The caret goes to the line's first non-whitespace character, or to the line start when it is there.</summary>
		public static void MoveToLineStartAfterIndentation (EditorView v, bool select)
		{
			var line = CaretLine (v);
			int target = v.CaretOffset == line.FirstNonWhitespaceCharacterOffset ? line.StartOffset : line.FirstNonWhitespaceCharacterOffset;
			if (select) ((IEditorViewSelection)v).EndOffset = target;
			else v.CaretOffset = target;
		}

		public static void OpenLine (EditorView v, bool above)
		{
			var line = CaretLine (v);
			int at = above ? line.StartOffset : line.EndOffset;
			Document (v).InsertText (TextChangeTypes.Typing, at, Environment.NewLine, Separate);
			v.CaretOffset = above ? at : at + Environment.NewLine.Length;
		}

		public static void ChangeCase (EditorView v, Func<string, string> change)
		{
			int first = v.FirstOffset, length = v.Length;
			if (length == 0) return;
			Document (v).ReplaceText (TextChangeTypes.Typing, first, length, change (v.SelectedText), Separate);
			v.TextArea.Select (first, length);
		}

		/// <summary>Swaps the selected lines with the line above or below, keeping them selected.</summary>
		public static void MoveLines (EditorView v, bool up)
		{
			var (snapshot, lines) = (v.CurrentSnapshot, SelectedLines (v));
			var (first, last) = (lines[0], lines[^1]);
			if (up ? first.Index == 0 : last.Index + 1 >= snapshot.Lines.Count) return;
			var other = snapshot.Lines[up ? first.Index - 1 : last.Index + 1];
			string block = snapshot.GetSubstring (new TextRange (first.StartOffset, last.EndOffset));
			string text = up ? block + snapshot.GetSubstring (new TextRange (other.EndOffset, first.StartOffset)) + other.Text
				: other.Text + snapshot.GetSubstring (new TextRange (last.EndOffset, other.StartOffset)) + block;
			int start = up ? other.StartOffset : first.StartOffset;
			Document (v).ReplaceText (TextChangeTypes.Typing, start, (up ? last.EndOffset : other.EndOffset) - start, text, Separate);
			int blockStart = up ? start : start + text.Length - block.Length;
			v.TextArea.Select (blockStart, block.Length);
		}

		public static void TrimTrailingWhitespace (EditorView v, bool allLines)
			=> Change (v, (allLines ? v.CurrentSnapshot.Lines.ToArray () : SelectedLines (v)).Select (l =>
			{
				int trimmed = l.Text.TrimEnd (' ', '\t').Length;
				return (l.StartOffset + trimmed, l.Length - trimmed, "");
			}).Where (e => e.Item2 > 0));

		public static void ScrollLineTo (EditorView v, double fraction)
		{
			var line = CaretLine (v).Index;
			v.TextArea.ScrollToVerticalOffset (Math.Max (0, line * v.LineHeight - (v.TextArea.ViewportHeight - v.LineHeight) * fraction));
		}
	}

	public class AddNextOccurrenceToSelectionAction () : EditActionBase ("Add Next Occurrence To Selection", null);
	public class ApplyDefaultOutliningExpansionAction () : EditActionBase ("Apply Default Outlining Expansion", null);
	public class BackspaceAction () : EditActionBase ("Backspace", v => v.Run (EditingCommands.Backspace), true);
	public class BackspaceToPreviousWordAction () : EditActionBase ("Backspace To Previous Word", v => v.Run (EditingCommands.DeletePreviousWord), true);
	public class CapitalizeAction () : EditActionBase ("Capitalize", null);
	public class CollapseSelectionAction () : EditActionBase ("Collapse Selection", v => v.CaretOffset = v.CaretOffset);
	public class CopyAndAppendToClipboardAction () : EditActionBase ("Copy And Append To Clipboard", null);
	public class CopyToClipboardAction () : EditActionBase ("Copy", v => v.Run (ApplicationCommands.Copy));
	public class CutAndAppendToClipboardAction () : EditActionBase ("Cut And Append To Clipboard", null);
	public class CutLineToClipboardAction () : EditActionBase ("Cut Line", null);
	public class CutToClipboardAction () : EditActionBase ("Cut", v => v.Run (ApplicationCommands.Cut), true);
	public class CutToLineEndAction () : EditActionBase ("Cut To Line End", null);
	public class DeleteAction () : EditActionBase ("Delete", v => v.Run (EditingCommands.Delete), true);
	public class DeleteBlankLinesAction () : EditActionBase ("Delete Blank Lines", null);
	public class DeleteHorizontalWhitespaceAction () : EditActionBase ("Delete Horizontal Whitespace", null);
	public class DeleteLineAction () : EditActionBase ("Delete Line", EditActions.DeleteLine, true);
	public class DeleteToLineEndAction () : EditActionBase ("Delete To Line End", EditActions.DeleteToLineEnd, true);
	public class DeleteToLineStartAction () : EditActionBase ("Delete To Line Start", EditActions.DeleteToLineStart, true);
	public class DeleteToNextWordAction () : EditActionBase ("Delete To Next Word", v => v.Run (EditingCommands.DeleteNextWord), true);
	public class FindAction () : EditActionBase ("Find", null);
	public class FindNextAction () : EditActionBase ("Find Next", null);
	public class FindNextSelectedAction () : EditActionBase ("Find Next Selected", null);
	public class FindPreviousAction () : EditActionBase ("Find Previous", null);
	public class FindPreviousSelectedAction () : EditActionBase ("Find Previous Selected", null);
	public class InsertLineBreakAction () : EditActionBase ("Insert Line Break", EditActions.InsertLineBreak, true);
	public class InsertTabStopOrIndentAction () : EditActionBase ("Insert Tab Stop Or Indent", EditActions.Indent, true)
	{
		public override bool CanExecute (IEditorView view) => base.CanExecute (view) && view.SyntaxEditor.AcceptsTab;
	}
	public class MakeLowercaseAction () : EditActionBase ("Make Lowercase", v => EditActions.ChangeCase (v, s => s.ToLower ()), true);
	public class MakeUppercaseAction () : EditActionBase ("Make Uppercase", v => EditActions.ChangeCase (v, s => s.ToUpper ()), true);
	public class MoveDownAction () : EditActionBase ("Move Down", v => v.Run (EditingCommands.MoveDownByLine));
	public class MoveLeftAction () : EditActionBase ("Move Left", v => v.Run (EditingCommands.MoveLeftByCharacter));
	public class MovePageDownAction () : EditActionBase ("Move Page Down", v => v.Run (EditingCommands.MoveDownByPage));
	public class MovePageUpAction () : EditActionBase ("Move Page Up", v => v.Run (EditingCommands.MoveUpByPage));
	public class MoveRightAction () : EditActionBase ("Move Right", v => v.Run (EditingCommands.MoveRightByCharacter));
	public class MoveSelectedLinesDownAction () : EditActionBase ("Move Selected Lines Down", v => EditActions.MoveLines (v, false), true);
	public class MoveSelectedLinesUpAction () : EditActionBase ("Move Selected Lines Up", v => EditActions.MoveLines (v, true), true);
	public class MoveToDocumentEndAction () : EditActionBase ("Move To Document End", v => v.Run (EditingCommands.MoveToDocumentEnd));
	public class MoveToDocumentStartAction () : EditActionBase ("Move To Document Start", v => v.Run (EditingCommands.MoveToDocumentStart));
	public class MoveToLineEndAction () : EditActionBase ("Move To Line End", v => v.Run (EditingCommands.MoveToLineEnd));
	public class MoveToLineStartAction () : EditActionBase ("Move To Line Start", v => v.Run (EditingCommands.MoveToLineStart));
	public class MoveToLineStartAfterIndentationAction () : EditActionBase ("Move To Line Start After Indentation", v => EditActions.MoveToLineStartAfterIndentation (v, false));
	public class MoveToNextLineStartAfterIndentationAction () : EditActionBase ("Move To Next Line Start After Indentation", null);
	public class MoveToNextWordAction () : EditActionBase ("Move To Next Word", v => v.Run (EditingCommands.MoveRightByWord));
	public class MoveToPreviousLineStartAfterIndentationAction () : EditActionBase ("Move To Previous Line Start After Indentation", null);
	public class MoveToPreviousWordAction () : EditActionBase ("Move To Previous Word", v => v.Run (EditingCommands.MoveLeftByWord));
	public class MoveToVisibleBottomAction () : EditActionBase ("Move To Visible Bottom", null);
	public class MoveToVisibleTopAction () : EditActionBase ("Move To Visible Top", null);
	public class MoveUpAction () : EditActionBase ("Move Up", v => v.Run (EditingCommands.MoveUpByLine));
	public class OpenLineAboveAction () : EditActionBase ("Open Line Above", v => EditActions.OpenLine (v, true), true);
	public class OpenLineBelowAction () : EditActionBase ("Open Line Below", v => EditActions.OpenLine (v, false), true);
	public class PasteFromClipboardAction () : EditActionBase ("Paste", v => v.Run (ApplicationCommands.Paste), true);
	public class RedoAction () : EditActionBase ("Redo", v => v.SyntaxEditor.Document.UndoHistory.Redo (), true)
	{
		public override bool CanExecute (IEditorView view) => base.CanExecute (view) && view.SyntaxEditor.Document.UndoHistory.CanRedo;
	}
	public class RemoveTabStopOrOutdentAction () : EditActionBase ("Remove Tab Stop Or Outdent", EditActions.Outdent, true)
	{
		public override bool CanExecute (IEditorView view) => base.CanExecute (view) && view.SyntaxEditor.AcceptsTab;
	}
	public class ReplaceAction () : EditActionBase ("Replace", null);
	public class ResetZoomLevelAction () : EditActionBase ("Reset Zoom Level", v => v.SyntaxEditor.ZoomLevelVirtual = 1);
	public class ScrollDownAction () : EditActionBase ("Scroll Down", v => v.Scroller.ScrollVerticallyByLine (1));
	public class ScrollLeftAction () : EditActionBase ("Scroll Left", v => v.Scroller.ScrollHorizontallyByPixels (-v.DefaultCharacterWidth));
	public class ScrollLineToVisibleBottomAction () : EditActionBase ("Scroll Line To Visible Bottom", v => EditActions.ScrollLineTo (v, 1));
	public class ScrollLineToVisibleMiddleAction () : EditActionBase ("Scroll Line To Visible Middle", v => EditActions.ScrollLineTo (v, 0.5));
	public class ScrollLineToVisibleTopAction () : EditActionBase ("Scroll Line To Visible Top", v => EditActions.ScrollLineTo (v, 0));
	public class ScrollPageDownAction () : EditActionBase ("Scroll Page Down", v => v.TextArea.PageDown ());
	public class ScrollPageUpAction () : EditActionBase ("Scroll Page Up", v => v.TextArea.PageUp ());
	public class ScrollRightAction () : EditActionBase ("Scroll Right", v => v.Scroller.ScrollHorizontallyByPixels (v.DefaultCharacterWidth));
	public class ScrollToDocumentEndAction () : EditActionBase ("Scroll To Document End", v => v.TextArea.ScrollToEnd ());
	public class ScrollToDocumentStartAction () : EditActionBase ("Scroll To Document Start", v => v.TextArea.ScrollToHome ());
	public class ScrollUpAction () : EditActionBase ("Scroll Up", v => v.Scroller.ScrollVerticallyByLine (-1));
	public class SelectAllAction () : EditActionBase ("Select All", v => v.SelectAll ());
	public class SelectBlockDownAction () : EditActionBase ("Select Block Down", null);
	public class SelectBlockLeftAction () : EditActionBase ("Select Block Left", null);
	public class SelectBlockRightAction () : EditActionBase ("Select Block Right", null);
	public class SelectBlockToNextWordAction () : EditActionBase ("Select Block To Next Word", null);
	public class SelectBlockToPreviousWordAction () : EditActionBase ("Select Block To Previous Word", null);
	public class SelectBlockUpAction () : EditActionBase ("Select Block Up", null);
	public class SelectDownAction () : EditActionBase ("Select Down", v => v.Run (EditingCommands.SelectDownByLine));
	public class SelectLeftAction () : EditActionBase ("Select Left", v => v.Run (EditingCommands.SelectLeftByCharacter));
	public class SelectPageDownAction () : EditActionBase ("Select Page Down", v => v.Run (EditingCommands.SelectDownByPage));
	public class SelectPageUpAction () : EditActionBase ("Select Page Up", v => v.Run (EditingCommands.SelectUpByPage));
	public class SelectRightAction () : EditActionBase ("Select Right", v => v.Run (EditingCommands.SelectRightByCharacter));
	public class SelectToDocumentEndAction () : EditActionBase ("Select To Document End", v => v.Run (EditingCommands.SelectToDocumentEnd));
	public class SelectToDocumentStartAction () : EditActionBase ("Select To Document Start", v => v.Run (EditingCommands.SelectToDocumentStart));
	public class SelectToLineEndAction () : EditActionBase ("Select To Line End", v => v.Run (EditingCommands.SelectToLineEnd));
	public class SelectToLineStartAction () : EditActionBase ("Select To Line Start", v => v.Run (EditingCommands.SelectToLineStart));
	public class SelectToLineStartAfterIndentationAction () : EditActionBase ("Select To Line Start After Indentation", v => EditActions.MoveToLineStartAfterIndentation (v, true));
	public class SelectToNextWordAction () : EditActionBase ("Select To Next Word", v => v.Run (EditingCommands.SelectRightByWord));
	public class SelectToPreviousWordAction () : EditActionBase ("Select To Previous Word", v => v.Run (EditingCommands.SelectLeftByWord));
	public class SelectToVisibleBottomAction () : EditActionBase ("Select To Visible Bottom", null);
	public class SelectToVisibleTopAction () : EditActionBase ("Select To Visible Top", null);
	public class SelectUpAction () : EditActionBase ("Select Up", v => v.Run (EditingCommands.SelectUpByLine));
	public class SelectWordAction () : EditActionBase ("Select Word", null);
	public class ToggleCharacterCasingAction () : EditActionBase ("Toggle Character Casing", null);
	public class ToggleOverwriteModeAction () : EditActionBase ("Toggle Overwrite Mode", v => v.Run (EditingCommands.ToggleInsert));
	public class TransposeCharactersAction () : EditActionBase ("Transpose Characters", null);
	public class TransposeLinesAction () : EditActionBase ("Transpose Lines", null);
	public class TransposeWordsAction () : EditActionBase ("Transpose Words", null);
	public class TrimAllTrailingWhitespaceAction () : EditActionBase ("Trim All Trailing Whitespace", v => EditActions.TrimTrailingWhitespace (v, true), true);
	public class TrimTrailingWhitespaceAction () : EditActionBase ("Trim Trailing Whitespace", v => EditActions.TrimTrailingWhitespace (v, false), true);
	public class UndoAction () : EditActionBase ("Undo", v => v.SyntaxEditor.Document.UndoHistory.Undo (), true)
	{
		public override bool CanExecute (IEditorView view) => base.CanExecute (view) && view.SyntaxEditor.Document.UndoHistory.CanUndo;
	}
}
