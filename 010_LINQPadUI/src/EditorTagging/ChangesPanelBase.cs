using QuaneniaSoftware.Text;
using QuaneniaSoftware.Text.Tagging;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor;

using LINQPad.UI.AI;

namespace LINQPad.UI.EditorTagging;

/// <summary>
/// The abstract base class for a panel that presents proposed changes in the editor. Allows for control and settings of diffs.
/// </summary>
abstract class ChangesPanelBase : Border
{
	/// <summary>
	/// The keyboard shortcut for accepting all of the changes proposed in the editor.
	/// </summary>
	public static readonly KeyGesture AcceptAllGesture = new(Key.Return, ModifierKeys.Control);

	/// <summary>
	/// The keyboard shortcut for reverting all of the changes proposed in the editor.
	/// </summary>
	public static readonly KeyGesture RevertAllGesture = new(Key.Back, GlobalConstants.IsMac ? ModifierKeys.Shift : ModifierKeys.Alt);

	/// <summary>
	/// The keyboard shortcut for moving the caret to the next change.
	/// </summary>
	public static readonly KeyGesture NextChangeGesture = new(Key.Oem6, ModifierKeys.Alt);

	/// <summary>
	/// The keyboard shortcut for moving the caret to the previous change.
	/// </summary>
	public static readonly KeyGesture PreviousChangeGesture = new(Key.Oem4, ModifierKeys.Alt);

	/// <summary>
	/// The bool indicating whether there are multiple proposed changes.
	/// </summary>
	public static readonly DependencyProperty HasMultipleChangesProperty = DependencyProperty.Register(
		nameof(HasMultipleChanges), typeof(bool), typeof(ChangesPanelBase));

	/// <summary>
	/// The count text block.
	/// </summary>
	protected TextBlock tbCount;

	/// <summary>
	/// A bool indicating if the update is suppressed.
	/// </summary>
	private bool _suppressUpdate;

	/// <summary>
	/// The associated query control.
	/// </summary>
	public readonly QueryControl QueryControl;

	/// <summary>
	/// The associated query editor.
	/// </summary>
	public QueryEditor Editor;

	/// <summary>
	/// The action to perform when a discussion about changes to the document is requested.
	/// </summary>
	System.Action _discussionAction;

	/// <summary>
	/// The button for going to the previous change.
	/// </summary>
	ToolButton btnPrevious;

	/// <summary>
	/// The button for going to the next change.
	/// </summary>
	ToolButton btnNext;

	/// <summary>
	/// The button for discussing changes.
	/// </summary>
	ToolButton btnDiscuss;

	/// <summary>
	/// A bool indicating whether to restore the last inline instruction to edit mode if any proposed
	/// changes get reverted.
	/// </summary>
	public bool RestoreInlineInstructionOnRevert;

	/// <summary>
	/// The ChangesPanelBase constructor.
	/// </summary>
	/// <param name="qc">The associated query control.</param>
	protected ChangesPanelBase(QueryControl qc)
	{
		this.QueryControl = qc;
	}

	/// <summary>
	/// Creates the changes panel for the given query control.
	/// </summary>
	public static ChangesPanelBase Create(QueryControl qc) => new ChangesPanel(qc);

	/// <summary>
	/// Builds the panel's visual content.
	/// </summary>
	void BuildLayout()
	{
		// The bottom edge has no border.
		BorderThickness = new Thickness(1, 1, 1, 0);
		this.BindToTheme(BorderBrushProperty, "BorderBrushMainWindow");
		this.BindToTheme(BackgroundProperty, "ChangesPanelBrush");

		// With LastChildFill off, the right-docked hints stay at the right edge. Those hints are
		// built only for ChangesPanel.
		Child = new DockPanel() { LastChildFill = false }
			  .SetMargin(left: 3, top: 1, bottom: 1)
			  .AddChildren(
				  tbCount = "".ToTextBlock(true, false, null, true).VerticallyCentered().AdjustPadding().SetMargin(left: 3, right: 4).SetDock(Dock.Left),

				  btnPrevious = new ToolButton(WpfImages.LeftChevron.ToImage(size: 10)) { ToolTip = "Go to previous change (" + PreviousChangeGesture.GetDisplayString() + ")" }.AddClickHandler(_ => GoToPrevious()).SetDock(Dock.Left),
				  btnNext = new ToolButton(WpfImages.RightChevron.ToImage(size: 10)) { ToolTip = "Go to next change (" + NextChangeGesture.GetDisplayString() + ")" }.SetMargin(right: 10).AddClickHandler(_ => GoToNext()).SetDock(Dock.Left),

				  new ToolButton("Accept All", 3, WpfImages.Tick.ToImage(size: 14)).SetMargin(right: 1).AddClickHandler(_ => AcceptAll()).SetDock(Dock.Left),
				  ("(" + AcceptAllGesture.GetDisplayString() + ")").ToTextBlock(false, false, null, false)
					.BindToTheme(TextBlock.ForegroundProperty, "GrayTextBrush").VerticallyCentered().AdjustPadding()
						.SetMargin(right: 10).SetDock(Dock.Left),

				  new ToolButton(RevertText + " All", 3, WpfImages.Cancel.ToImage(size: 14)).SetMargin(right: 1).AddClickHandler(_ => RevertAll()).SetDock(Dock.Left),
				  ("(" + RevertAllGesture.GetDisplayString() + ")").ToTextBlock(false, false, null, false)
					.BindToTheme(TextBlock.ForegroundProperty, "GrayTextBrush").VerticallyCentered().AdjustPadding()
						.SetMargin(right: 10).SetDock(Dock.Left),

				  btnDiscuss = new ToolButton("Discuss", 3, WpfImages.MagicWand.ToImage(size: 14)).SetMargin(right: 1).AddClickHandler(_ => DiscussionAction()).SetDock(Dock.Left)
					.SetMargin(right: 10).SetDock(Dock.Left).SetVisible(_discussionAction != null),
				  this is ChangesPanel ?
				  "Text in green is editable".ToTextBlock(true, false, null, false)
					.AdjustPadding().VerticallyCentered()
						.SetMargin(left: 6, right: 8).BindToTheme(TextBlock.ForegroundProperty, "GreenTextBrush").SetDock(Dock.Right) : null,
				  this is ChangesPanel ?
				  ("Changes are live: " + AllCommands.Execute.GetGestureString() + " to run").ToTextBlock(true, false, null, true)
					.AdjustPadding().VerticallyCentered()
						.SetMargin(right: 8).SetDock(Dock.Right) : null

				  );
	}

	/// <summary>
	/// Gets the ITextSnapshot for the current View.
	/// </summary>
	protected ITextSnapshot TextSnapshot { get => Editor.Document.CurrentSnapshot; }

	/// <summary>
	/// Gets the IEditorViewSelection for the current View.
	/// </summary>
	protected IEditorViewSelection EditorSelection { get => Editor.ActiveView.Selection; }

	/// <summary>
	/// Gets the ITextSnapshotLineCollection for the current View.
	/// </summary>
	protected ITextSnapshotLineCollection EditorLines { get => TextSnapshot.Lines; }

	/// <summary>
	/// Gets the caret's current TextPosition.
	/// </summary>
	protected TextPosition CaretPosition { get => EditorSelection.CaretPosition; }

	/// <summary>
	/// Gets the associated QueryControl's TagManager.
	/// </summary>
	protected TagManager TagManager { get => QueryControl.TagManager; }

	/// <summary>
	/// Gets the text for the button that reverts the changes.
	/// </summary>
	protected abstract string RevertText { get; }

	/// <summary>
	/// Gets the action to perform when a discussion about changes to the document is requested.
	/// </summary>
	public System.Action DiscussionAction
	{
		get => _discussionAction;
		set
		{
			_discussionAction = value;
			// The button exists only after Connect builds the layout. Before that, only the field
			// is stored.
			btnDiscuss?.SetVisible(value != null);
		}
	}

	/// <summary>
	/// Gets a bool indicating if there are any current proposed changes.
	/// </summary>
	public abstract bool HasChanges { get; }

	/// <summary>
	/// Gets or sets a bool indicating if there are multiple proposed changes.
	/// </summary>
	public bool HasMultipleChanges
	{
		get => (bool)GetValue(HasMultipleChangesProperty);
		// Only subclasses set it. As a dependency property, it can be bound to.
		protected set => SetValue(HasMultipleChangesProperty, value);
	}

	/// <summary>
	/// Associates this ChangesPanel instance with an editor. This can only happen once.
	/// </summary>
	public void Connect(QueryEditor editor)
	{
		// Only the first editor is kept, and the handlers and layout are attached just once. Calls
		// with another editor do nothing.
		if (Editor == null)
		{
			Editor = editor;

			BuildLayout();

			Editor.ActiveView.SelectionChanged += (s, e) => UpdateControls();
			Editor.PreviewKeyDown += (s, e) => HandleEditorKeyDown(e);
		}
	}

	/// <summary>
	/// Handles specific keyboard inputs if necessary.
	/// </summary>
	/// <param name="e">The KeyEventArgs of the input.</param>
	protected virtual void HandleEditorKeyDown(KeyEventArgs e)
	{

	}

	/// <summary>
	/// Accepts the changes currently present in the editor, always keeping the suggested changes and
	/// removing the previous ones.
	/// </summary>
	public abstract void AcceptAll();

	/// <summary>
	/// Reverts the changes currently present in the editor, always keeping the previous version of
	/// the document.
	/// </summary>
	public abstract void RevertAll();

	/// <summary>
	/// Clears the remaining proposed changes in the editor.
	/// </summary>
	public abstract void Clear();

	/// <summary>
	/// The current signed in user is a dev.
	/// </summary>
	bool IsDev() => (AboutWindow.LicenseeMsg?.ToLowerInvariant().Contains("ixravan") ?? false);

	/// <summary>
	/// Returns true when the new patches may be applied. With no pending changes it never tests
	/// them. If they overlap and the user picks Accept, the pending changes are accepted first. If
	/// they overlap and the pending changes cover the whole document, those are accepted without
	/// asking. Cancel returns false.
	/// </summary>
	public bool ValidateUnifiedDiffs(QueryEditor editor, LINQPad.Patcher.PatchOutput[] diffs)
	{
		// Do the diffs overlap each other?
		var tags = GetITags().Select(t => t).ToHashSet();

		if (tags.Count == 0) return true;

		if (!TestExisting(out var coversEntireDoc)) return true;

		if (coversEntireDoc ||
			MessageBoxEx.Show(null, "The proposed changes overlap with existing changes.\n\nAccept existing changes first?", MessageIcon.Warning, 0, 1, "Accept", "Cancel") == 0)
		{
			AcceptAll();
			return true;
		}

		return false;

		bool TestExisting(out bool coversEntireDoc)
		{
			coversEntireDoc = false;

			var testOnly = new TestOnly(tags);

			foreach (var d in diffs)
			{
				// Each patch is first tested on its own in test mode, so the document is not
				// changed here.
				ApplyUnifiedDiff(Editor, d, false, null, testOnly);

				coversEntireDoc = testOnly.ExistingDocumentIsEntirelyADiff;

				if (testOnly.ContainsOverlappingDiffs) return true;
			}

			// A single patch was already tested in full by the loop above.
			if (diffs.Length == 1) return false;

			// The patches can be clear of the pending changes one by one and still overlap them
			// once their edits are combined and shifted together.
			ApplyUnifiedDiffCore(Editor, diffs, false, null, testOnly);

			coversEntireDoc = testOnly.ExistingDocumentIsEntirelyADiff;

			if (testOnly.ContainsOverlappingDiffs) return true;

			return false;
		}
	}

	/// <summary>
	/// Applies a unified diff to the active document.
	/// https://en.wikipedia.org/wiki/Diff#Unified_format
	/// </summary>
	/// <param name="editor">The editor to use.</param>
	/// <param name="diffText">The text representation of the diff of the code to apply. Like the text representation of a patch.</param>
	/// <param name="anchoringSource">The document text that is used as the anchoring document state if there is only a single proposed diff.</param>
	/// <param name="focusFirstChange">A bool indicating whether to focus the first change.</param>
	public string ApplyUnifiedDiff(QueryEditor editor, string diffText, string anchoringSource, bool focusFirstChange, BatchKey batchKey,
		TestOnly testOnly = null, string annotation = null, Action promoteToChat = null)
	{
		return ApplyUnifiedDiffCore(editor,
			[DiffUtil.ApplyPatch(diffText, editor.Document.CurrentSnapshot.GetText(), anchoringSource)], focusFirstChange, batchKey, testOnly, annotation, promoteToChat);
	}

	public string ApplyUnifiedDiff(QueryEditor editor, LINQPad.Patcher.PatchOutput patch, bool focusFirstChange, BatchKey batchKey,
		TestOnly testOnly = null, string annotation = null, Action promoteToChat = null)
	{
		return ApplyUnifiedDiffCore(editor, [patch], focusFirstChange, batchKey, testOnly, annotation, promoteToChat);
	}

	/// <summary>
	/// Applies a unified diff to the active document.
	/// https://en.wikipedia.org/wiki/Diff#Unified_format
	/// </summary>
	/// <param name="editor">The editor to use.</param>
	/// <param name="patches">The patch outputs to apply.</param>
	string ApplyUnifiedDiffCore(QueryEditor editor, LINQPad.Patcher.PatchOutput[] patches, bool focusFirstChange, BatchKey batchKey,
		TestOnly testOnly, string annotation = null, Action promoteToChat = null)
	{
		// When the caller gives no key, every edit from this call shares one new BatchKey.
		batchKey ??= new BatchKey();

		RestoreInlineInstructionOnRevert = false;

		// Only the first call binds an editor. Later calls keep the editor bound then.
		Connect(editor);

		LINQPad.Patcher.PatchOutputFile[] results;
		int errorCount;
		int editCount;

		try
		{
			// each PatchOutput has a single file inside
			results = patches.Select(p => p.Files[0]).ToArray();

			if (results.Length == 0) return null;

			errorCount = results.Sum(x => x.Errors.Length);

			editCount = results.Sum(x => x.Edits.Length);

			// A null return means there is nothing to report. Any returned string is an error
			// message.
			if (errorCount == 0 && editCount == 0) return null;
		}
		catch (Exception ex)
		{
			LINQPad.Log.Write(ex, "Error applying diff");

			if (IsDev())
			{
				MainForm.Instance.CurrentQueryControl.ShowDebugHtml(LINQPad.Util.ToHtmlString(true, true, ex), true);
				MainForm.Instance.CurrentQueryControl.ScrollOutput(LINQPad.ScrollAmount.BottomLeft, true, false, false, 1, false);
			}
			return HandleError(true);
		}

		// Edits that neither delete nor insert lines are dropped. The rest are sorted by line so
		// that deltaLine can move each later edit past the lines earlier ones added.
		var edits = results.SelectMany(d => d.Edits)
						   .Where(e => e.DeleteLines.Length != 0 || e.InsertLines.Length != 0)
						   .OrderBy(e => e.LineIndex).ToArray();

		if (edits.Length == 0) return null;

		// Collapses any selection to its start before edits are added.
		editor.ActiveView.Selection.EndOffset = editor.ActiveView.Selection.StartOffset;

		// AddDiff may run once per edit, but the controls are refreshed once, after the loop.
		_suppressUpdate = true;

		var mustFocus = false;
		var savedSomething = false;

		IDiffHeader toFocus = null;

		// The annotation goes on the first edit that adds something other than blank lines or
		// using directives. If every edit adds only those, it goes on the first edit.
		var annotationEdit = string.IsNullOrEmpty(annotation) ? null :
							 edits.FirstOrDefault(e => !e.InsertLines.All(l => string.IsNullOrWhiteSpace(l) || l.StartsWith("using ")))
							 ?? edits.FirstOrDefault();
		try
		{
			var deltaLine = 0;

			foreach (var edit in edits)
			{
				// A negative LineIndex is clamped to the first line.
				var line = Math.Max(0, edit.LineIndex) + deltaLine;

				var saved = AddDiff(editor, line, edit.DeleteLines.Length,
									string.Concat(edit.InsertLines.Select(line => line + "\n")), false, batchKey, testOnly,
									edit == annotationEdit ? annotation : null, promoteToChat);

				// In test mode it stops at the first overlap. The finally block still clears
				// _suppressUpdate.
				if (testOnly?.ContainsOverlappingDiffs == true) return null;

				// Without an annotation, focus goes to the first edit that returned a header. With
				// an annotation, focus goes only to the annotated edit.
				var isAnnotatedEdit = annotationEdit == null || annotationEdit == edit;

				if (isAnnotatedEdit && toFocus == null) toFocus = saved;

				if (saved != null)
				{
					if (testOnly == null)
					{
						savedSomething = true;

						if (this is ChangesPanel)
							deltaLine += saved.LinesInserted - saved.LinesDeleted;
					}
				}
				else
					mustFocus = true;
			}
		}
		finally
		{
			_suppressUpdate = false;
		}

		// Test mode ends here, with no refresh, debug output or focus change.
		if (testOnly != null) return null;


		UpdateControls();

		if (IsDev())
		{
			var o = LINQPad.Util.WithHeading(LINQPad.Util.VerticalRun(
				LINQPad.Util.RawHtml(new XElement("textarea", new XAttribute("style", "width:99%;height:15em;font-family:consolas"),
					patches[0].Files[0].InputSelectedText.Replace("\t", "⟹")).ToString()),
				results), DateTime.Now.ToString("HH:mm:ss"));

			MainForm.Instance.CurrentQueryControl.ShowDebugHtml(LINQPad.Util.ToHtmlString(true, true, o), true);
			MainForm.Instance.CurrentQueryControl.ScrollOutput(LINQPad.ScrollAmount.BottomLeft, true, false, false, 1, false);
		}

		var messages = new StringBuilder();

		foreach (var error in results.SelectMany(d => d.Errors))
		{
			// Collecting stops once the text passes 200 characters, so the last line added can run
			// past that.
			if (messages.Length > 200)
				// Remaining output has been truncated.
				break;

			// StartLine is zero-based. One is added to show the line number to the user.
			messages.AppendLine("  • " + error.Type + (error.FailedMatch == null ? "" : " at line " + (error.FailedMatch.DiffLocation.StartLine + 1)));
		}

		if (messages.Length > 0)
		{
			messages.Insert(0, "The following errors were encountered:\n\n");
			messages.AppendLine();
		}

		// It counts as a total failure only when no edit was saved.
		if (mustFocus || errorCount > 0)
			return HandleError(!savedSomething, messages.ToString());
		else
		{
			if (focusFirstChange)
				UIProgram.RunOnWpfTimer(() => toFocus.ScrollIntoViewBSync(true).ReportErrors(), 50);

			return null;
		}
	}

	string HandleError(bool totalFailure, string error = "")
	{
		return (totalFailure ? "The Unified Diff could not be applied." : "The Unified Diff could not be fully applied.") + "\n\n" + error;
	}

	/// <summary>
	/// Adds a diff using the given parameters.
	/// </summary>
	/// <param name="editor">The editor to apply the diff to.</param>
	/// <param name="lineNumber">The line number to apply the diff to.</param>
	/// <param name="deletedLineCount">The number of lines to delete as part of the diff.</param>
	/// <param name="insertedText">The text to insert.</param>
	void AddPlayDiff(QueryEditor editor, int lineNumber, int deletedLineCount, string insertedText)
	{
		// Test diffs always scroll into view and carry no batch key.
		AddDiff(editor, lineNumber, deletedLineCount, insertedText, true, null);
	}

	public void AddDelete(QueryEditor editor, int lines)
	{
		Connect(editor);

		AddPlayDiff(editor, editor.ActiveView.Selection.CaretPosition.Line, lines, "");
	}

	public void AddInsertBefore(QueryEditor editor, string text = null)
	{
		Connect(editor);

		if (text == null) text = string.Join("\n", Enumerable.Range(1, 100).Select(i => "Line " + i));

		AddPlayDiff(editor, editor.ActiveView.Selection.CaretPosition.Line, 0, text);
	}

	public void AddInsertAfter(QueryEditor editor, string text = null)
	{
		Connect(editor);

		// Inserts on the line after the caret.
		AddPlayDiff(editor, editor.ActiveView.Selection.CaretPosition.Line + 1, 0, text ?? "After");
	}

	public void AddDeleteInsert(QueryEditor editor)
	{
		Connect(editor);

		AddPlayDiff(editor, editor.ActiveView.Selection.CaretPosition.Line, 1, "Replacement");
	}

	public void AddDeleteInsert2(QueryEditor editor)
	{
		Connect(editor);

		AddPlayDiff(editor, editor.ActiveView.Selection.CaretPosition.Line, 2, "Replacement 1\nReplacement 2\nReplacement 3\nReplacement 4\n");
	}

	public static string ConvertTabsToSpace(string text)
	{
		// Spaces are added up to the next tab stop. For example, with a tab size of 4 and a tab at
		// column 5, 3 spaces are added and the text goes on at column 8.
		int tabSize = UserOptions.Instance.TabSize ?? 4;

		var result = new StringBuilder();

		int currentCol = 0;

		foreach (var ch in text)
		{
			if (ch == '\t')
			{
				int spacesToAdd = tabSize - currentCol % tabSize;

				result.Append(' ', spacesToAdd);

				currentCol += spacesToAdd;
			}
			else
			{
				result.Append(ch);

				// Only '\n' resets the column, so a '\r' counts as one column.
				if (ch == '\n') currentCol = 0;
				else currentCol++;
			}
		}

		return result.ToString();
	}

	/// <summary>
	/// Moves the caret to the previous proposed change.
	/// </summary>
	public abstract void GoToPrevious();

	/// <summary>
	/// Moves the caret to the next proposed change.
	/// </summary>
	public abstract void GoToNext();

	public abstract void UpdateControls();

	/// <summary>
	/// Gets the ITags representing the one or more proposed changes.
	/// </summary>
	/// <returns>The ITags representing the one or more proposed changes.</returns>
	public abstract IEnumerable<ITag> GetITags();

	/// <summary>
	/// Adds a diff using the given parameters.
	/// </summary>
	/// <param name="editor">The editor to add this diff to.</param>
	/// <param name="lineNumber">The line number to start adding the diff. 0-Indexed.</param>
	/// <param name="deletedLineCount">The number of lines to delete. Can be 0 for no deleted lines.</param>
	/// <param name="insertedText">The text to insert as part of this diff.</param>
	/// <param name="scrollIntoView">Scrolls the diff into view.</param>
	public abstract IDiffHeader AddDiff(QueryEditor editor, int lineNumber,
		int deletedLineCount, string insertedText, bool scrollIntoView, BatchKey batchKey,
		TestOnly testOnly = null, string annotation = null, Action promoteToChat = null);

	/// <summary>
	/// Passed through the apply path in test mode. AddDiff sets these flags in place of editing the
	/// document.
	/// </summary>
	public class TestOnly(ISet<ITag> existingTags)
	{
		public readonly ISet<ITag> ExistingTags = existingTags;

		public bool ContainsOverlappingDiffs;

		public bool ExistingDocumentIsEntirelyADiff;
	}

	public virtual void Rollback(QueryEditor editor, ITextSnapshot snapshot)
	{
	}
}
