/*
 * Describes proposed edits shown inline in the editor as one header tag per change.
 * ProposedDiffHeaderTagger is a collection tagger over the view's document; its public
 * RaiseTagsChanged lets outside code signal that spacer tags changed. Each ProposedDiffHeaderTag
 * holds the change's range, the number of deleted lines, the replacement text, and the linked
 * insertion and deletion tag ranges. From these it computes the vertical space reserved above or
 * below the change. Accept applies the change as one text edit, while Reject only runs the clear
 * callback. Scrolling and previous/next navigation are handled here or handed to the owning
 * ProposedChangesPanel.
 */
using QuaneniaSoftware.Windows.Controls.SyntaxEditor;
using System;
using System.Linq;
using QuaneniaSoftware.Text.Utility;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Adornments;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Implementation;
using System.Threading.Tasks;
using System.Windows;
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Text.Tagging;
using QuaneniaSoftware.Text.Tagging.Implementation;
using QuaneniaSoftware.Windows.Media;
using QuaneniaSoftware.Windows.Media.Animation;
using QuaneniaSoftware.Text.Implementation;
using QuaneniaSoftware.Text.RegularExpressions;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation;
using System.Transactions;
using System.Windows.Input;
using System.Windows.Automation;
using System.Security.Cryptography;

namespace LINQPad.UI.EditorTagging
{
	public class ProposedDiffHeaderTagger : CollectionTagger<IIntraLineSpacerTag>
	{
		/// <summary>
		/// A null view passes a null document to the base class through the null-conditional
		/// access.
		/// </summary>
		public ProposedDiffHeaderTagger(IEditorView view) : base("ProposedDiffHeaderTagger", null, view?.SyntaxEditor.Document, false)
		{
			View = view;
		}

		public IEditorView View { get; private set; }
		/// <summary>
		/// Exposes the base class's protected OnTagsChanged so holders of the tagger can trigger a
		/// notification.
		/// </summary>
		public void RaiseTagsChanged(TagsChangedEventArgs e) => base.OnTagsChanged(e);
	}

	class ProposedDiffHeaderTag : DependencyObject, IDiffHeader, IIntraLineSpacerTag
	{
		/// <summary>
		/// Registered as a dependency property so WPF bindings see changes to the displayed change
		/// number.
		/// </summary>
		public static readonly DependencyProperty ChangeNumberProperty = DependencyProperty.Register("ChangeNumber", typeof(string), typeof(ProposedDiffHeaderTag));

		public readonly IEditorView View;
		public readonly ITextVersionRange FullRange;
		public readonly bool IsAtStart;
		public readonly bool HasDeletion, IsAfterEnd, HasInsertionsAfterEnd;
		public readonly ProposedChangesPanel ChangesPanel;

		public readonly TagVersionRange<IIntraLineSpacerTag> InsertedLinesTagRange;
		public readonly TagVersionRange<ProposedDeletionTag> DeletedLinesTagRange;

		public int LinesDeleted { get; private set; }
		public int LinesInserted { get; private set; }
		/// <summary>
		/// This is null when there is no insertion range or when its tag is not a
		/// ProposedInsertionTag.
		/// </summary>
		public ProposedInsertionTag InsertedLinesTag => InsertedLinesTagRange?.Tag as ProposedInsertionTag;
		public ProposedDeletionTag DeletedLinesTag => DeletedLinesTagRange?.Tag;
		internal UIElement CurrentUI;
		internal void OnFocus() => ChangesPanel.UpdateControls();

		private Action _onClear;

		public string ChangeNumber { get => (string)GetValue(ChangeNumberProperty); set => SetValue(ChangeNumberProperty, value); }
		public static readonly double ControlsHeight = 18;
		/// <summary>
		/// This field is mutable and feeds TopMargin, adding one and a half control heights when
		/// set.
		/// </summary>
		public bool IsAnotherDiffRightAfter;
		private string _textToInsert;

		public ProposedDiffHeaderTag(IEditorView view, int deletedLineCount, ITextVersionRange fullRange, string linesInsertedText, bool isAfterEnd, bool hasInsertionsAfterEnd, Action onClear, TagVersionRange<IIntraLineSpacerTag> insTagRange, TagVersionRange<ProposedDeletionTag> delTagRange, ProposedChangesPanel changesPanel)
		{
			View = view;
			FullRange = fullRange;
			LinesDeleted = deletedLineCount;
			// The setter runs before InsertedLinesTagRange is assigned below, so only
			// LinesInserted is computed here and the linked tag is not yet updated. The text must
			// be non-null because the setter counts its characters.
			TextToInsert = linesInsertedText;
			IsAfterEnd = isAfterEnd;
			HasInsertionsAfterEnd = hasInsertionsAfterEnd;

			// The range is translated to the current snapshot first, so IsAtStart means the change
			// begins on the document's first line.
			IsAtStart = fullRange.Translate(view.CurrentSnapshot).StartLine.Index == 0;
			HasDeletion = LinesDeleted > 0;
			this._onClear = onClear;
			this.ChangesPanel = changesPanel;

			this.InsertedLinesTagRange = insTagRange;
			this.DeletedLinesTagRange = delTagRange;
		}

		public string TextToInsert
		{
			get => _textToInsert;
			set
			{
				_textToInsert = value;
				// This counts newline characters, so "a\nb\n" gives 2 while "a\nb" gives 1.
				LinesInserted = _textToInsert.Count(c => c == '\n');
				// Once linked, the insertion tag is kept in step with the new text and line count.
				if (InsertedLinesTag != null)
				{
					InsertedLinesTag.Text = _textToInsert;
					InsertedLinesTag.LinesInserted = LinesInserted;
				}
			}
		}



		/// <summary>
		/// Take a change that is not after the end, has no deletion and inserts 2 lines at a line
		/// height of 15. This gives 18 + 30 = 48, plus 9 if it starts on the first line and 27 if
		/// another diff follows.
		/// </summary>
		public double TopMargin => IsAfterEnd ? 0 : ControlsHeight + InsertedLinesHeight + (IsAtStart ? ControlsHeight / 2 : 0) + (IsAnotherDiffRightAfter ? ControlsHeight * 3 / 2 : 0);
		public double BottomMargin => !IsAfterEnd ? 0 : ControlsHeight + InsertedLinesHeight;

		/// <summary>
		/// Inserted lines reserve height only when nothing is deleted; a replacement reserves none.
		/// </summary>
		public double InsertedLinesHeight => !HasDeletion ? View.DefaultLineHeight * LinesInserted : 0;

		public object Key { get; set; }

		public bool OverlapsWith(ITextVersionRange range)
		{
			// Both ranges are translated to the current snapshot before comparing, so ranges from
			// older versions still compare correctly.
			return FullRange.Translate(View.CurrentSnapshot).OverlapsWith(range.Translate(View.CurrentSnapshot));
		}
		public bool ContainsFocus => CurrentUI != null && CurrentUI.IsKeyboardFocusWithin;

		public void Accept(bool mergeIntoPrevious = false)
		{
			// The clear callback runs before the edit is built and applied.
			_onClear();

			// mergeIntoPrevious is passed as CanMergeIntoPreviousChange, so several accepts can
			// join one change.
			var options = new EditorViewTextChangeOptions() { OffsetDelta = TextChangeOffsetDelta.ChangeRange, CanMergeIntoPreviousChange = mergeIntoPrevious };
			var txtChange = View.SyntaxEditor.Document.CreateTextChange(TextChangeTypes.Custom, options);
			if (HasDeletion)
				txtChange.DeleteText(FullRange.Translate(View.CurrentSnapshot));
			// Nothing is inserted for empty text, and the insertion lands at the range's end
			// offset.
			if (TextToInsert.Length > 0)
				txtChange.InsertText(FullRange.Translate(View.CurrentSnapshot).EndOffset, TextToInsert);
			txtChange.Apply();
		}

		public void Reject()
		{
			_onClear();
		}

		public async Task ScrollIntoViewBSync(bool moveCaret)
		{
			if (moveCaret)
				View.Selection.CaretOffset = Math.Max(0, FullRange.Translate(View.CurrentSnapshot).StartOffset - (HasDeletion ? 0 : 1));

			// Say the height is 600 and the line height 15, so 40 lines fit: a 30-line document
			// with 5 inserted lines needs 36, so no scrolling happens. A zero height skips this
			// early exit.
			if (View.VisualElement.ActualHeight > 0 &&
				View.VisualElement.ActualHeight / View.DefaultLineHeight > View.CurrentSnapshot.Lines.Count + LinesInserted + 1)
				return;

			// These three targets are three lines before the start, one line before it and one
			// line after the end, all clamped to the document.
			TextPosition annotationBeforeStart = new TextPosition(Math.Max(0, FullRange.Translate(View.CurrentSnapshot).StartLine.Index - 3), 0);
			TextPosition annotationStart = new TextPosition(Math.Max(0, FullRange.Translate(View.CurrentSnapshot).StartLine.Index - 1), 0);
			TextPosition annotationEnd = new TextPosition(Math.Min(View.CurrentSnapshot.Lines.Count - 1, FullRange.Translate(View.CurrentSnapshot).EndLine.Index + 1), 0);

			// The line after the end is scrolled to first, then the earlier position, so the top
			// of the change is the last request.
			View.Scroller.ScrollIntoView(annotationEnd);
			View.Scroller.ScrollIntoView(annotationBeforeStart);

			if (IsAfterEnd || HasInsertionsAfterEnd)
			{
				// for old lines after the end (mostly single-line comments) we want to scroll so it appears at the top
				View.SyntaxEditor.SuppressScrollCoercion = true;

				// The line count is clamped to between 5 and 20 and to five fewer than the visible
				// lines. With 1 deletion, 2 insertions and 40 visible lines this gives 5, so the
				// view scrolls 90 pixels less the current vertical offset.
				int scrollLines = Math.Max(5, Math.Min(View.VisibleViewLines.Count - 5, Math.Min(20, 2 + LinesDeleted + LinesInserted)));
				View.Scroller.ScrollByPixels(0, 18 * scrollLines - View.ScrollState.VerticalAmountOffset);
				await DispatcherExtensions.YieldBackground();
				View.Scroller.ScrollIntoView(annotationStart);
			}
			else if (FullRange.Translate(View.CurrentSnapshot).StartLine.Index == 0)
			{
				// A change starting on the first line scrolls fully to the top so the header space
				// above it shows.
				View.Scroller.ScrollByPixels(0, -10000);
			}
		}

		/// <summary>
		/// Navigation is handed to the panel, which is given this tag as the reference point.
		/// </summary>
		public void GoToPrevious() => ChangesPanel.GoToPrevious(this);
		public void GoToNext() => ChangesPanel.GoToNext(this);
	}
}
