/*
 * Shows each AI-proposed edit in the editor as a tag that reserves vertical space above its text,
 * where a header control with the deleted lines is drawn. DiffHeaderTag holds one change's tracked
 * range, deleted text and optional insertion tag. It offers Accept and Revert, which both clear
 * the tags and then apply a document change whose undo data rebuilds the tags at a saved position.
 * DiffHeaderTagger is the tag collection over the view's document. DiffHeaderAdornmentManager
 * creates a DiffHeaderElement per tag as lines are laid out, keeping each one as wide as the
 * viewport and pinned to the horizontal scroll position.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Text.Searching;
using QuaneniaSoftware.Text.Tagging;
using QuaneniaSoftware.Text.Tagging.Implementation;
using QuaneniaSoftware.Text.Utility;
using QuaneniaSoftware.Windows;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Adornments;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Adornments.Implementation;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Implementation;
using QuaneniaSoftware.Windows.Themes;
using LINQPad;
using LINQPad.LanguageServices;

namespace LINQPad.UI.EditorTagging;

/// <summary>
/// One instance stands for one change; CurrentUI may be null, which IsCurrent and ContainsFocus
/// check for.
/// </summary>
class DiffHeaderTag : DependencyObject, IDiffHeader, IIntraLineSpacerTag
{        
	public readonly IEditorView View;

	// FullRange IS ALWAYS BOUND TO THE CURRENT SNAPSHOT!! (use FullRange.Translate(View.CurrentSnapshot) if you need the TextSnapshotRange.)
	public readonly ITextVersionRange FullRange;
	public readonly bool HasInsertion, IsAtStart;
	public readonly ChangesPanel ChangesPanel;
	public readonly TagVersionRange<InsertionTag> InsertedLinesTagRange;
	public readonly string Annotation;
	public readonly Action PromptToChatAction;
	/// <summary>
	/// Starts at one default line height and feeds TopOffset, so changing it moves everything below
	/// the header controls.
	/// </summary>
	public double ControlsHeight;
	private bool _isCurrent;
	internal DiffHeaderElement CurrentUI;
	public static readonly KeyGesture AcceptGesture = new KeyGesture(System.Windows.Input.Key.Tab);
	/// <summary>
	/// The revert key differs by platform: Shift+Backspace on Mac, Alt+Delete elsewhere.
	/// </summary>
	public static readonly KeyGesture RevertGesture = GlobalConstants.IsMac ? new KeyGesture(System.Windows.Input.Key.Back, ModifierKeys.Shift) : new KeyGesture(System.Windows.Input.Key.Delete, ModifierKeys.Alt);
	public static readonly KeyGesture AutoMoveNextGesture = new KeyGesture(System.Windows.Input.Key.M, XPConfig.AcceleratorModifiers);
	/// <summary>
	/// Registered as a dependency property so WPF bindings to ChangeNumber are notified when the
	/// label changes.
	/// </summary>
	public static readonly DependencyProperty ChangeNumberProperty = DependencyProperty.Register("ChangeNumber", typeof(string), typeof(DiffHeaderTag));
	readonly Action _clearTags;
	readonly Action<DiffPos> _recreateTags;

	/// <summary>
	/// Both values count lines, not pixels; TopOffset and TopMargin multiply them by
	/// View.DefaultLineHeight.
	/// </summary>
	public double VerticalOffsetLineMultiple;
	public double ExtraTopMarginLineMultiple;

	public int LinesDeleted { get; private set; }
	public int LinesInserted { get; private set; }
	public bool HasDeletion => LinesDeleted > 0;
	public InsertionTag InsertedLinesTag => InsertedLinesTagRange?.Tag;

	public bool IsCurrent
	{
		get => _isCurrent;
		set
		{
			// Equal values return early, so the header UI refresh runs only on a real change.
			if (_isCurrent == value) return;
			_isCurrent = value;
			CurrentUI?.UpdateProps();
		}
	}

	public string DeletedText { get; private set; }

	internal void OnFocus() => ChangesPanel.UpdateControls();

	public string ChangeNumber
	{
		get => (string)GetValue(ChangeNumberProperty);
		set => SetValue(ChangeNumberProperty, value);
	}
	
	/// <summary>
	/// The line counts are taken as given, not computed from the text; a null insTagRange marks a
	/// pure deletion, and promoteToChat may be null.
	/// </summary>
	public DiffHeaderTag(ChangesPanel changesPanel, ITextVersionRange fullRange, TagVersionRange<InsertionTag> insTagRange, int deletedLineCount, string deletedText, int insertedLineCount, 
		Action clearTags, Action<DiffPos> recreateTags, string annotation = null, Action promoteToChat = null)
	{
		ChangesPanel = changesPanel;
		View = changesPanel.Editor.ActiveView;
		ControlsHeight = View.DefaultLineHeight;
		
		FullRange = fullRange;
		InsertedLinesTagRange = insTagRange;
		LinesDeleted = deletedLineCount;
		DeletedText = deletedText;
		// IsAtStart is fixed from the snapshot current at construction and adds half a line of top
		// margin.
		IsAtStart = fullRange.Translate(View.CurrentSnapshot).StartLine.Index == 0;
		HasInsertion = insTagRange != null;
		LinesInserted = insertedLineCount;
		_clearTags = clearTags;
		_recreateTags = recreateTags;
		Annotation = annotation?.Trim();
		PromptToChatAction = promoteToChat;
	}

	/// <summary>
	/// Example: line height 20, ControlsHeight 20, 3 deleted lines, offset multiple 0, extra 0.5,
	/// at start: TopOffset = 20+60+0 = 80, and TopMargin = 80+10+10 = 100.
	/// </summary>
	public double TopMargin => 
		TopOffset + ExtraTopMarginLineMultiple * View.DefaultLineHeight + (IsAtStart ? View.DefaultLineHeight / 2 : 0);
	public double TopOffset =>
		ControlsHeight + DeletedLinesHeight + VerticalOffsetLineMultiple * View.DefaultLineHeight;
	public double BottomMargin => 0;
	public double DeletedLinesHeight => HasDeletion ? View.DefaultLineHeight * LinesDeleted : 0d;
	
	public object Key { get; set; }
	public bool OverlapsWith(ITextVersionRange range) => FullRange.Translate(View.CurrentSnapshot).OverlapsWith(range.Translate(View.CurrentSnapshot));
	public bool ContainsFocus => CurrentUI != null && CurrentUI.IsKeyboardFocusWithin;
	/// <summary>
	/// Extends the range backwards by the deleted text's length, clamped at 0: start 5 with 12
	/// deleted characters gives 0.
	/// </summary>
	public int GetVirtualStartOffset()
	{
		var snapshotRange = FullRange.Translate(View.CurrentSnapshot);

		return Math.Max(0, snapshotRange.StartOffset - (DeletedText ?? "").Length);
	}

	public int GetVirtualEndOffset()
	{
		var snapshotRange = FullRange.Translate(View.CurrentSnapshot);
		return snapshotRange.EndOffset;
	}

	public void Accept(BatchKey batchKey)
	{
		// The position is captured before ClearTags so Undo can rebuild the tags at that spot;
		// Redo clears them again.
		var diffPos = GetDiffPos();
		
		ClearTags(); 

		var editorTextChangeOptions = new EditorViewTextChangeOptions {
			CanMergeIntoPreviousChange = false,
			CustomData = new DiffEditorUndoRedo(Undo: () => _recreateTags(diffPos), Redo: ClearTags, batchKey)
		};

		var change = View.SyntaxEditor.Document.CreateTextChange(CustomTextChangeType.AcceptAIChange, editorTextChangeOptions);
		// Inserting an empty string leaves the text as it is but still records an undo step of
		// type AcceptAIChange carrying the custom undo data, kept separate because merging is off.
		change.InsertText(FullRange.Translate(View.CurrentSnapshot).StartOffset, "");
		change.Apply();
	}

	public void Revert(BatchKey batchKey)
	{
		var diffPos = GetDiffPos();
		
		ClearTags();
		
		var editorTextChangeOptions = new EditorViewTextChangeOptions {
			CanMergeIntoPreviousChange = false,
			CustomData = new DiffEditorUndoRedo(Undo: () => _recreateTags(diffPos), Redo: ClearTags, batchKey)
		};

		var change = View.SyntaxEditor.Document.CreateTextChange(CustomTextChangeType.RevertAIChange, editorTextChangeOptions);

		// With an insertion, the inserted lines are replaced by the old text; for a pure deletion,
		// the old text is inserted at the range start.
		if (HasInsertion) change.ReplaceText(InsertedLinesTagRange.VersionRange.Translate(View.CurrentSnapshot), DeletedText);
		else change.InsertText(FullRange.Translate(View.CurrentSnapshot).StartOffset, DeletedText);

		change.Apply();

		// A Program-kind query left with under 100 characters of only whitespace switches mode;
		// the length test short-circuits before the whole text is built.
		if (ChangesPanel.QueryControl.Query.QueryKind == ScriptLanguage.Program &&
			View.SyntaxEditor.Document.CurrentSnapshot.Length < 100 &&
			View.SyntaxEditor.Document.CurrentSnapshot.GetText(lineTerminator: LineTerminator.CarriageReturnNewline).Trim().Length == 0)
		{
			ChangesPanel.QueryControl.AutoSwitchToFromProgramMode(true, true);
		}

		// Once no changes remain and the panel asks for it, the inline instruction restarts with
		// its previous text.
		if (!ChangesPanel.HasChanges && ChangesPanel.RestoreInlineInstructionOnRevert) 
			ChangesPanel.QueryControl.StartInlineInstruction(restoreOldInstruction: true);
	}

	/// <summary>
	/// Runs synchronously and returns a completed task on every path.
	/// </summary>
	public Task ScrollIntoViewBSync(bool moveCaret = true)
	{
		var snapshotRange = FullRange.Translate(View.CurrentSnapshot);
		// A range whose text was deleted has nothing to show, so neither caret nor scroll moves.
		if (snapshotRange.IsDeleted) return Task.CompletedTask;
		
		if (moveCaret)
		{
			// For a pure deletion the caret goes one character before the range (clamped at 0) and
			// the deleted-text element is activated in a background dispatcher pass; with an
			// insertion the editor itself takes focus.
			View.Selection.CaretOffset = Math.Max(0, snapshotRange.StartOffset - (HasInsertion ? 0 : 1));

			if (!HasInsertion) DispatcherExtensions.RunBackground(() => { CurrentUI?.DeletedTextElement?.Activate(); });
			else ((UIElement)View.SyntaxEditor).Focus();
		}

		// Scrolling is skipped when every line, plus the deleted lines and one spare, fits in the
		// viewport. Example: 400px / 20px = 20 lines, and 15 + 3 + 1 = 19, so no scroll.
		if (View.VisualElement.ActualHeight > 0 && View.VisualElement.ActualHeight / View.DefaultLineHeight > View.CurrentSnapshot.Lines.Count + LinesDeleted + 1)
			return Task.CompletedTask; // Already visible, don't scroll

		var startPos = new TextPosition(Math.Max(0, snapshotRange.StartLine.Index - 3), 0);
		var endPos = new TextPosition(Math.Min(View.CurrentSnapshot.Lines.Count - 1, Math.Min(snapshotRange.EndLine.Index + 1, snapshotRange.StartLine.Index + Math.Max(0, View.VisibleViewLines.Count - 5))), 0);
		
		View.Scroller.ScrollIntoView(endPos, false);
		View.Scroller.ScrollIntoView(startPos, false);
		
		if (snapshotRange.StartLine.Index == 0)
		{
			// A change on the first line scrolls fully to the top.
			View.Scroller.ScrollByPixels(0, -10000);
		}

		return Task.CompletedTask;
	}

	public DiffHeaderTag GetPreviousTag() => ChangesPanel.GetPreviousTag(this);
	public DiffHeaderTag GetNextTag() => ChangesPanel.GetNextTag(this);
	public void ClearTags() => _clearTags();
	public void RecreateTags(DiffPos pos) => _recreateTags(pos);

	/// <summary>
	/// Returns null for a deleted range. Example: text "a\nb\n" at offset 40 gives DiffPos(40, 4,
	/// 2); a zero-length range gets 0 lines without reading text.
	/// </summary>
	public DiffPos GetDiffPos()
	{
		var range = FullRange.Translate(View.CurrentSnapshot);
		if (range.IsDeleted) return null;
		
		return new DiffPos(range.StartOffset, range.Length, range.Length == 0 ? 0 : View.CurrentSnapshot.GetSubstring(range).Count(c => c == '\n'));
	}
}

/// <summary>
/// Collects the intra-line spacer tags for the document of the given view.
/// </summary>
public class DiffHeaderTagger : CollectionTagger<IIntraLineSpacerTag>
{
	public IEditorView View { get; private set; }

	public DiffHeaderTagger(IEditorView view) : base("DiffHeaderTagger", null, view?.SyntaxEditor.Document, false)
	{
		View = view;
	}

	private void OnViewSizeChanged(object sender, SizeChangedEventArgs e)
	{
		// The cast expects every tag in this collection to be a DiffHeaderTag.
		foreach (var tagRange in this)
		{
			var tag = (DiffHeaderTag) tagRange.Tag;
			tag.CurrentUI.UpdateControlsHeight();
		}
	}
	
	protected override void OnClosed()
	{
		// Setting View to null makes a second close skip the unsubscribe.
		if (View != null)
		{
			((ITextView) View).VisualElement.SizeChanged -= OnViewSizeChanged;
			View = null;
		}

		base.OnClosed();
	}

	/// <summary>
	/// Exposes the protected OnTagsChanged so callers holding the tagger can signal tag changes.
	/// </summary>
	public void RaiseTagsChanged(TagsChangedEventArgs e) => OnTagsChanged(e);
}

class DiffHeaderAdornmentManager : IntraLineAdornmentManagerBase<IEditorView, DiffHeaderTag>
{
	/// <summary>
	/// The header layer sits after the text background and before highlights.
	/// </summary>
	static AdornmentLayerDefinition layerDefinition = new AdornmentLayerDefinition("DiffHeaderAdornment", new Ordering(AdornmentLayerDefinitions.TextBackground.Key, OrderPlacement.After), new Ordering(AdornmentLayerDefinitions.Highlight.Key, OrderPlacement.Before));

	public DiffHeaderAdornmentManager(IEditorView view) : base(view, layerDefinition)
	{
		// Layout passes and viewport resizes both re-run UpdateAdornmentBounds; OnClosed detaches
		// these handlers.
		view.TextAreaLayout += ViewTextAreaLayout;
		view.VisualElement.SizeChanged += ViewSizeChanged;
	}

	private void ViewSizeChanged(object sender, SizeChangedEventArgs e) => UpdateAdornmentBounds();
	private void ViewTextAreaLayout(object sender, TextViewTextAreaLayoutEventArgs e) => UpdateAdornmentBounds();
	
	/// <summary>
	/// Each header keeps its Y, takes the horizontal scroll amount as X and the viewport width, so
	/// it stays at the visible left edge and spans the view when scrolled sideways.
	/// </summary>
	void UpdateAdornmentBounds()
	{
		if (AdornmentLayer.Adornments.Count == 0) return;

		var textAreaViewportBounds = View.TransformToTextArea(View.TextAreaViewportBounds);
		
		foreach (var adornment in AdornmentLayer.Adornments)
			if (adornment != null)
			{
				adornment.Location = new Point(View.ScrollState.HorizontalAmount, adornment.Location.Y);

				if (adornment.VisualElement is DiffHeaderElement uie)
				{
					uie.Width = textAreaViewportBounds.Width;
					uie.UpdateTextMargin();
				}
			}
	}

	protected override void AddAdornment(ITextViewLine viewLine, TagSnapshotRange<DiffHeaderTag> tagRange)
	{
		// A tag whose full range was deleted, or whose insertion range has shrunk to zero length,
		// clears the tags instead of getting a header.
		bool isEmptyRange;
		if (!tagRange.Tag.FullRange.Translate(viewLine.View.CurrentSnapshot).IsDeleted)
		{
			var range = tagRange.Tag.InsertedLinesTagRange;
			isEmptyRange = range != null && range.VersionRange.Translate(viewLine.View.CurrentSnapshot).IsZeroLength;
		}
		else
			isEmptyRange = true;
		
		if (isEmptyRange)
		{
			tagRange.Tag.ClearTags();
			return;
		}

		var ui = new DiffHeaderElement(viewLine, tagRange);
		// The adornment follows the tag's text using FullRange's tracking modes.
		AdornmentLayer.AddAdornment(AdornmentChangeReason.Unknown, ui, ui.Location, tagRange.Tag, viewLine, tagRange.SnapshotRange, tagRange.Tag.FullRange.TrackingModes, OnAdornmentRemoved);
	}

	private void OnAdornmentRemoved(IAdornment adornment)
	{
	}

	protected override void OnClosed()
	{
		View.TextAreaLayout -= ViewTextAreaLayout;
		View.VisualElement.SizeChanged -= ViewSizeChanged;
		
		// Handlers are detached first, then every remaining header is removed.
		AdornmentLayer.RemoveAllAdornments(AdornmentChangeReason.ManagerClosed);
		base.OnClosed();
	}
}
