/*
 * Carries proposed insertions as spacer tags and draws them as adornments between editor lines.
 * Each ProposedInsertionTag holds the inserted text, the range it is tied to and whether it sits
 * before or after that line. From these it derives the blank height the editor must reserve.
 * ProposedInsertionTagger is the collection those tags live in, ordered after the diff-header
 * tagger. ProposedInsertionAdornmentManager turns each tag into a ProposedInsertionElement placed
 * in that reserved space. It keeps the element's position and width in step with scrolling and
 * resizing, and it unhooks its view events when closed.
 */
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Text.Tagging;
using QuaneniaSoftware.Text.Tagging.Implementation;
using QuaneniaSoftware.Text.Utility;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Adornments;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Adornments.Implementation;
using System.Windows;

namespace LINQPad.UI.EditorTagging;

internal class ProposedInsertionTag(IEditorView view, ITextVersionRange range, string linesInsertedText, bool isAfter, Action onClear, ProposedChangesPanel changesPanel) : DependencyObject, IIntraLineSpacerTag
{
	public readonly IEditorView View = view;
	public readonly ITextVersionRange FullRange = range;
	public readonly bool IsAfterLine = isAfter;
	public readonly ProposedChangesPanel ChangesPanel = changesPanel;

	public string Text { get; set; } = linesInsertedText;
	/// <summary>
	/// Each newline counts as one inserted line, so "a\nb\n" gives 2.
	/// </summary>
	public int LinesInserted = linesInsertedText.Count(c => c == '\n');
	public bool IsAnotherDiffRightAfter;

	internal void OnFocus() => ChangesPanel.UpdateControls();

	Action _onClear = onClear;

	public void Clear() => _onClear();

	/// <summary>
	/// Space is reserved above the line only for a before-line tag; for example, 3 lines at a line
	/// height of 16 give 48, plus one and a half header heights when another diff follows.
	/// </summary>
	public double TopMargin => IsAfterLine ? 0 : InsertedLinesHeight + (IsAnotherDiffRightAfter ? ProposedDiffHeaderTag.ControlsHeight * 3/2 : 0);
	/// <summary>
	/// An after-line tag adds one extra line height, which matches the one-line offset AddAdornment
	/// applies to its position.
	/// </summary>
	public double BottomMargin => !IsAfterLine ? 0 : InsertedLinesHeight + View.DefaultLineHeight + (IsAnotherDiffRightAfter ? ProposedDiffHeaderTag.ControlsHeight * 3 / 2 : 0);

	public double InsertedLinesHeight => View.DefaultLineHeight * LinesInserted;

	public object Key { get; set; }

	/// <summary>
	/// Both ranges are translated to the current snapshot, so ranges from older text versions
	/// compare correctly.
	/// </summary>
	public bool IntersectsWith(ITextVersionRange range) => FullRange.Translate(View.CurrentSnapshot).IntersectsWith(range.Translate(View.CurrentSnapshot));
}

class ProposedInsertionTagger(IEditorView view)
	: CollectionTagger<IIntraLineSpacerTag>("InsertedLinesTagger", [ new Ordering("DiffHeaderTagger", OrderPlacement.After) ], view?.SyntaxEditor.Document, false)
{
	public IEditorView View { get; private set; } = view;
	/// <summary>
	/// Exposes the protected OnTagsChanged so code holding the tagger can announce added or removed
	/// tags.
	/// </summary>
	public void RaiseTagsChanged(TagsChangedEventArgs e) => OnTagsChanged(e);
	protected override void OnTagsChanged(TagsChangedEventArgs e)
	{
		base.OnTagsChanged(e);
	}
}

internal class ProposedInsertionAdornmentManager : IntraLineAdornmentManagerBase<IEditorView, ProposedInsertionTag>
{
	public ProposedInsertionAdornmentManager(IEditorView view) : base(view, layerDefinition)
	{
		// Both handlers are removed again in OnClosed.
		view.TextAreaLayout += OnViewTextAreaLayout;
		view.VisualElement.SizeChanged += OnViewSizeChanged;
	}

	void OnViewSizeChanged(object sender, SizeChangedEventArgs e) => UpdateAdornmentBounds();
	void OnViewTextAreaLayout(object sender, QuaneniaSoftware.Windows.Controls.SyntaxEditor.TextViewTextAreaLayoutEventArgs e) => UpdateAdornmentBounds();

	static AdornmentLayerDefinition layerDefinition = new("InsertedLinesAdornment", [new Ordering("DiffHeaderAdornment", OrderPlacement.After)]);
	void UpdateAdornmentBounds()
	{
		if (AdornmentLayer.Adornments.Count == 0) return;
		Rect bounds = View.TransformToTextArea(View.TextAreaViewportBounds);

		foreach (var ad in AdornmentLayer.Adornments)
			if (ad != null)
			{
				// X is pinned to the horizontal scroll amount, so the element always starts at the
				// viewport's left edge and spans its width.
				ad.Location = new Point(View.ScrollState.HorizontalAmount, ad.Location.Y);
				if (ad.VisualElement is ProposedInsertionElement el)
				{
					el.Width = bounds.Width; 
					el.UpdateTextMargin();
				}
			}
	}

	protected override void AddAdornment(ITextViewLine viewLine, TagSnapshotRange<ProposedInsertionTag> tagRange)
	{
		// A tag whose range was deleted, or a before-line tag not starting at column 0, is cleared
		// instead of drawn.
		if (tagRange.Tag.FullRange.Translate(viewLine.View.CurrentSnapshot).IsDeleted)
			tagRange.Tag.Clear();
		else if (!tagRange.Tag.IsAfterLine && tagRange.SnapshotRange.StartPosition.Character != 0)
			tagRange.Tag.Clear();
		else
		{
			var bounds = viewLine.GetCharacterBounds(tagRange.SnapshotRange.EndOffset);
			var t = tagRange.Tag;
			// For a before-line tag at Y 160 with 2 lines of 16, Y becomes 128, filling the spacer
			// above. For an after-line tag, Y becomes 176, directly below the line.
			var position = new Point(0, bounds.Y - t.TopMargin + (t.IsAfterLine ? View.DefaultLineHeight : 0));

			var el = new ProposedInsertionElement(viewLine, tagRange.Tag.Text);
			// The element is registered with the tag and the line's range, so the layer can track
			// and remove it.
			AdornmentLayer.AddAdornment(AdornmentChangeReason.Other, el, position, tagRange.Tag, viewLine, tagRange.SnapshotRange, TextRangeTrackingModes.Default, new Action<IAdornment>(OnAdornmentRemoved));
		}
	}

	void OnAdornmentRemoved(IAdornment adornment)
	{
	}

	protected override void OnClosed()
	{
		View.TextAreaLayout -= OnViewTextAreaLayout;
		View.VisualElement.SizeChanged -= OnViewSizeChanged;
		// Adornments are removed before base.OnClosed, so no elements remain in the layer after
		// the events are unhooked.
		AdornmentLayer.RemoveAllAdornments(AdornmentChangeReason.SourceReset);
		base.OnClosed();
	}
}
