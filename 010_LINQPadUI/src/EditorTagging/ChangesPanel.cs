/*
 * A side panel that lists the diff-header tags in a query editor, lets the user step through them
 * and accepts or reverts them one at a time or all together. AddDiff edits the document and
 * registers a DiffHeaderTag, plus an InsertionTag when there is inserted text, in the tag manager.
 * Each such edit carries undo data that clears or recreates the tags. UpdateControls recalculates
 * numbering, spacing and visibility from the tag set. Batch work runs inside SuppressUpdate, which
 * holds off UpdateControls until the outermost suppression ends, so a run of tag changes causes
 * only one refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Text.Implementation;
using QuaneniaSoftware.Text.Tagging;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Implementation;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Primitives;
using LINQPad.LanguageServices;
using TextRange = QuaneniaSoftware.Text.TextRange;

namespace LINQPad.UI.EditorTagging
{
	class ChangesPanel : ChangesPanelBase
	{
		/// <summary>
		/// Nesting depth of SuppressUpdate scopes; UpdateControls does nothing while this is above
		/// zero.
		/// </summary>
		int _suppressUpdateCount = 0;
		bool UpdateSuppressed=>_suppressUpdateCount>0;
	
		/// <summary>
		/// Returns a handle that must be disposed to end the scope; only the outermost disposal
		/// runs the deferred UpdateControls.
		/// </summary>
		IDisposable SuppressUpdate()
		{
			_suppressUpdateCount++;
			
			return Disposable.Create(new Action(() =>
			{
				_suppressUpdateCount--;
				if (_suppressUpdateCount == 0) UpdateControls();
			}));
		}

		IEnumerable<DiffHeaderTag> GetTags()
		{
			return TagManager.DiffHeaders.Select(l => l.Tag).OfType<DiffHeaderTag>();
		}

		/// <summary>
		/// Sorts by start offset after translating each tag's tracked range to the current
		/// snapshot, so the order follows edits made since the tag was created.
		/// </summary>
		DiffHeaderTag[] GetTagsOrdered()
		{
			return GetTags()
				.OrderBy(t => t.FullRange.Translate(TextSnapshot).StartOffset)
				.ToArray();
		}

		public ChangesPanel(QueryControl qc) : base(qc)
		{
		}

		public override bool HasChanges=> this.Editor != null && TagManager.DiffHeaders.Count > 0;

		protected override string RevertText=>"Revert";

		public override IEnumerable<ITag> GetITags()
		{
			return GetTags();
		}

		/// <summary>
		/// Also turns off restoring the inline instruction, so a later RevertAll will not restart
		/// it.
		/// </summary>
		public override void AcceptAll()
		{
			this.RestoreInlineInstructionOnRevert = false;

			var batchKey = new BatchKey();
			ProcessAll(tag => tag.Accept(batchKey));
		}

		/// <summary>
		/// Reads and resets the inline-instruction flag first, so the early return below leaves it
		/// cleared without restarting the instruction.
		/// </summary>
		public override void RevertAll()
		{
			var wasIndisposed = this.RestoreInlineInstructionOnRevert;
			this.RestoreInlineInstructionOnRevert = false;
			if (Editor == null || !GetTags().Any()) return;

			var stack = Editor.Document.UndoHistory.UndoStack;

			// Counts the consecutive entries from the start of the undo stack that are AI-change
			// edits carrying DiffEditorUndoRedo data. It stops at the first entry that is not.
			int Count()
			{
				int i = 0;
				for (; i < stack.Count; i++)
					if (!(stack.GetTextChange(i) is var textChange && textChange.Type == CustomTextChangeType.ApplyAIChange && textChange.CustomData is DiffEditorUndoRedo))
						return i;
				return stack.Count;
			}

			var count = Count();

			// When every tag matches one of those undo entries, undoing them restores the text and
			// clears the tags through their undo callbacks. Otherwise each tag is reverted one by
			// one.
			if (count == GetTags().Count())
				Editor.Document.UndoHistory.Undo(count);
			else
			{
				var batchKey = new BatchKey();
				ProcessAll(tag => tag.Revert(batchKey));
			}

			if (wasIndisposed)
				this.QueryControl.StartInlineInstruction(true, false, null, false);
		}

		/// <summary>
		/// Takes the ordered tag list before any action runs, so actions that edit the document do
		/// not affect which tags are visited.
		/// </summary>
		void ProcessAll(Action<DiffHeaderTag> tagAction)
		{
			using (SuppressUpdate())
			{
				foreach (var tag in GetTagsOrdered().ToArray())
					tagAction(tag);

				// apply & revert does not remove the tags themselves
				TagManager.DiffHeaders.Clear();
				TagManager.Insertions.Clear();
			}

			// Gives focus back to the editor after the bulk action.
			Editor.Focus();
		}

		public override void Clear()
		{
			if (Editor != null) AcceptAll();
		}

		public override void GoToPrevious()
		{
			var tag = GetPreviousTag(null);

			if (tag == null)
				return;

			tag.ScrollIntoViewBSync(true).ReportErrors();
		}

		public override void GoToNext()
		{
			var tag = GetNextTag(null);

			if (tag == null)
				return;

			tag.ScrollIntoViewBSync(true).ReportErrors();
		}

		public DiffHeaderTag GetPreviousTag(DiffHeaderTag tag) => GetPreviousNext(false, tag);

		public DiffHeaderTag GetNextTag(DiffHeaderTag tag) => GetPreviousNext(true, tag);

		/// <summary>
		/// With no starting tag it uses the tag that holds focus; if none does, it searches from
		/// the caret. The search wraps around at both ends.
		/// </summary>
		DiffHeaderTag GetPreviousNext(bool next, DiffHeaderTag relativeTo = null)
		{
			var tags = GetTagsOrdered();
			if (tags.Length == 0) return null;
			if (relativeTo == null) relativeTo = tags.FirstOrDefault(t => t.ContainsFocus);

			DiffHeaderTag GetTest()
			{

				// Next picks the first tag whose start is more than one character past the caret.
				// With the caret at 50 and tags starting at 10, 60 and 120, it picks 60 because 59
				// > 50. If none qualifies, it wraps to the first tag. Previous mirrors this using
				// end offsets.
				if (relativeTo == null)
				{
					if (next)
						return tags
							.FirstOrDefault(t => Editor.CaretOffset < t.FullRange.Translate(TextSnapshot).StartOffset - 1)
							?? tags.FirstOrDefault();
					else
						return tags
							.AsEnumerable().Reverse()
							.FirstOrDefault(t => Editor.CaretOffset > t.FullRange.Translate(TextSnapshot).EndOffset + 1)
							?? tags.LastOrDefault();
				}
				else
				{
					var i = tags.IndexOf(relativeTo);

					// Moving from the last tag goes to the first, and moving from the first goes
					// to the last.
					i = next ?
						i >= tags.Length - 1 ? 0 : i + 1 :
						i <= 0 ? tags.Length - 1 : i - 1;

					return tags[i];
				}
			}

			return GetTest();
		}

		/// <summary>
		/// The focused tag wins over the tag whose range contains the caret.
		/// </summary>
		DiffHeaderTag GetCurrentTag()
		{
			var tags = GetTagsOrdered();
			if (tags.Length == 0) return null;

			var selectionStartLine = Editor.ActiveView.Selection.StartPosition.Line;
			var selectionEndLine = Editor.ActiveView.Selection.EndPosition.Line;
			return tags.FirstOrDefault(t => t.ContainsFocus)
				?? tags.FirstOrDefault(t => t.FullRange.Translate(TextSnapshot).Contains(Editor.CaretOffset));
		}

		protected override void HandleEditorKeyDown(KeyEventArgs e)
		{
			// Keys are handled only when an editor view has keyboard focus and at least one change
			// exists.
			if (!(Keyboard.FocusedElement is EditorView))
				return;

			if (!HasChanges)
				return;

			if (KeyboardManager.Modifiers == ModifierKeys.None)
			{
				// Plain Up on a line where a deletion-only header starts jumps to that header
				// instead of moving the caret. Down checks the line below the caret.
				if (e.Key == Key.Up)
				{
					var line = this.CaretPosition.Line;
					var header = GetTags().FirstOrDefault(t => !t.HasInsertion && t.FullRange.Translate(TextSnapshot).StartLine.Index == line);
	
					if (header != null)
					{
						header.ScrollIntoViewBSync(true).ReportErrors();
						e.Handled = true;
						return;
					}
				}
	
				if (e.Key == Key.Down)
				{
					var line = this.CaretPosition.Line + 1;
					var header = GetTags().FirstOrDefault(t => !t.HasInsertion && t.FullRange.Translate(TextSnapshot).StartLine.Index == line);
	
					if (header != null)
					{
						header.ScrollIntoViewBSync(true).ReportErrors();
						e.Handled = true;
						return;
					}
				}
			}

			// The gestures are tested in order and the first match is handled. The per-tag
			// gestures apply only when a current tag exists.
			if (DiffHeaderTag.AcceptGesture.Matches(null, e) && GetCurrentTag() is { } activeInsertion)
			{
				e.Handled = true;
				activeInsertion.CurrentUI.Accept(activeInsertion);
			}

			else if (DiffHeaderTag.RevertGesture.Matches(null, e) && GetCurrentTag() is { } activeInsertion2)
			{
				e.Handled = true;
				activeInsertion2.CurrentUI.Revert(activeInsertion2);
			}

			else if (DiffHeaderTag.AutoMoveNextGesture.Matches(null, e) && GetCurrentTag() is { })
			{
				e.Handled = true;
				DiffHeaderElement.AutoAdvanceToText = ! DiffHeaderElement.AutoAdvanceToText;
			}

			else if (AcceptAllGesture.Matches(null, e))
			{
				e.Handled = true;
				AcceptAll();
			}

			else if (RevertAllGesture.Matches(null, e))
			{
				e.Handled = true;
				RevertAll();
			}

			else if (PreviousChangeGesture.Matches(null, e))
			{
				e.Handled = true;
				GoToPrevious();
			}

			else if (NextChangeGesture.Matches(null, e))
			{
				e.Handled = true;
				GoToNext();
			}
		}

		public override void UpdateControls()
		{
			// Skipped inside a SuppressUpdate scope; the outermost disposal calls it again.
			if (UpdateSuppressed) return;

			this.SetVisible(TagManager.DiffHeaders.Count > 0);

			Editor.UpdateWordWrapMode();
			QueryControl.AutoSizeEditor(true);
			
			var currentTag = GetCurrentTag();

			foreach (var tag in GetTags().ToArray())
			{
				// A tag whose inserted-lines range has been deleted from the document loses its
				// tags rather than being marked current.
				if (tag.InsertedLinesTagRange != null)
				{
					var i = tag.InsertedLinesTagRange.VersionRange.Translate(Editor.Document.CurrentSnapshot);

					if (i.IsDeleted)
					{
						LogCore.BreakIfDev();
				
						tag.ClearTags();
						continue;
					}
				}

				tag.IsCurrent = tag == currentTag;
			}

			if (TagManager.DiffHeaders.Any())
			{
				tbCount.Text = TagManager.DiffHeaders.Count.ToString() + " change" + (TagManager.DiffHeaders.Count == 1 ? "" : "s");
				
				var ordered = GetTagsOrdered();

				var rpt = false;
				TextSnapshotRange? prev = null;

				// The spacing is computed in document order. A tag gets half a line of extra top
				// margin when the previous tag covers more than one line and ends on the line
				// where this tag starts.
				for (var i = 0; i < ordered.Length; i++)
				{
					var dt = ordered[i];

					dt.ChangeNumber = (i + 1).ToString() + " of " + TagManager.DiffHeaders.Count.ToString() + " changes";

					var r = dt.FullRange.Translate(Editor.Document.CurrentSnapshot);

					var line = prev != null && prev.Value.EndLine.Index > prev.Value.StartLine.Index && prev.Value.EndLine.Index == r.StartLine.Index ? 0.5 : 0;
					
					if (dt.ExtraTopMarginLineMultiple != line)
					{
						dt.ExtraTopMarginLineMultiple = line;
						rpt = true;
					}
		
					prev = r;
				}
			
				// When two or more tags start on the same line, the ones without insertions are
				// pushed down by 1.5 lines so their headers do not overlap.
				var groups = GetTags()
					.GroupBy(t => t.FullRange.Translate(TextSnapshot).StartLine.Index)
					.Select(g => g.ToArray())
					.ToArray();

				foreach (var group in groups)
				{
					for (var i = 0; i < group.Length; i++)
					{
						var t = group.Length > 1 && ! group[i].HasInsertion ? 1.5 : 0;

						if (group[i].VerticalOffsetLineMultiple != t)
						{
							group[i].VerticalOffsetLineMultiple = t;
							rpt = true;
						}
					}
				}

				// A tags-changed event is raised only when some margin or offset actually changed,
				// which avoids needless re-layout.
				if (rpt)
					RaiseTagsChanged(new TagsChangedEventArgs(this.Editor.Document.CurrentSnapshot.SnapshotRange));
			}
			
			SetValue(HasMultipleChangesProperty, TagManager.DiffHeaders.Count > 1);
			
			Editor.UpdateDiffMargin();
		}

		public void RaiseTagsChanged(TagsChangedEventArgs e)
		{
			// this should generate an even that causes the tags to be recalculated
			Editor.TagManager.DiffHeaders.RaiseTagsChanged(e);
		}

		/// <summary>
		/// Returns null when nothing would change, when the line range is invalid, or when the diff
		/// is dropped because of an overlap. With testOnly set it only fills in the validation
		/// flags and leaves the document unchanged.
		/// </summary>
		public override IDiffHeader AddDiff(QueryEditor editor, int lineIndex, int deletedLineCount, string insertedText, bool scrollIntoView, BatchKey batchKey, TestOnly testOnly = null, string annotation = null, Action promoteToChat = null)
		{
			insertedText = this.QueryControl.ProcessPastedNuGets(insertedText, true);

			if (deletedLineCount == 0 && string.IsNullOrEmpty(insertedText)) return null;

			// Line endings are normalised to LF so that line counts and lengths match the inserted
			// text.
			insertedText = insertedText.Replace("\r\n", "\n");

			Connect(editor);

			if (lineIndex > TextSnapshot.Lines.Count) return null;
			if (lineIndex == TextSnapshot.Lines.Count && deletedLineCount > 0) return null;

			// Keeps a deletion from consuming the empty last line. With five lines where index 4
			// is empty, lineIndex 3 and two deleted lines give toRemove = 5 - 5 + 1 = 1, so only
			// one line is deleted.
			if (TextSnapshot.Lines.Count > 0 && TextSnapshot.Lines[TextSnapshot.Lines.Count-1].Length == 0 && lineIndex + deletedLineCount >= TextSnapshot.Lines.Count)
			{
				var toRemove = (lineIndex + deletedLineCount) - TextSnapshot.Lines.Count + 1;
				deletedLineCount = Math.Max(0, deletedLineCount - toRemove);

				if (deletedLineCount == 0 && string.IsNullOrEmpty(insertedText))
					return null;
			}

			// crude, but it's a validation test only

			if (testOnly != null)
			{
				var ex = this.GetTags().ToArray();

				// A single existing diff that fills the whole document, with only whitespace
				// before it and whitespace or at most five characters after it, marks the new diff
				// as overlapping.
				if (ex.Length == 1)
				{
					var r = ex[0].FullRange.Translate(this.TextSnapshot);

					if (r.IsDeleted == false)
					{
						var h = TextSnapshot.GetSubstring(0, r.StartOffset);

						if (h.Trim().Length == 0)
						{
							var l = TextSnapshot.GetSubstring(r.EndOffset, TextSnapshot.Length-r.EndOffset);
							var isRest = r.EndOffset >= this.TextSnapshot.Length - 5 || l.Trim().Length == 0;

							if (isRest)
							{
								testOnly.ExistingDocumentIsEntirelyADiff = true;
								testOnly.ContainsOverlappingDiffs = true;
								return null;
							}
						}
					}
				}
			}

			// end test only

			if (lineIndex + deletedLineCount > TextSnapshot.Lines.Count)
				deletedLineCount = TextSnapshot.Lines.Count - lineIndex;

			// Inserted text always ends with a newline so that it occupies whole lines.
			if (insertedText.Length > 0 && ! insertedText.EndsWith("\n")) insertedText += "\n";

			var insertionAfterDocumentEnd = lineIndex + deletedLineCount >= TextSnapshot.Lines.Count;

			// Deleting or inserting up to the end of the document first appends a newline in the
			// same undo batch.
			if (insertionAfterDocumentEnd)
			{
				if (testOnly == null)
					editor.Document.AppendText(TextChangeTypes.Custom, "\n", new TextChangeOptions { CustomData = new CustomUndoBatch(batchKey) });
			}

			// offset1 is the start of the first affected line and offset2 is the start of the line
			// after the deleted ones. Either falls back to the document length past the last line.
			var offset1 = lineIndex < TextSnapshot.Lines.Count ? TextSnapshot.Lines[lineIndex].TextRange.StartOffset : TextSnapshot.Length;
			var offset2 = lineIndex+deletedLineCount < TextSnapshot.Lines.Count ? TextSnapshot.Lines[lineIndex+deletedLineCount].TextRange.StartOffset : TextSnapshot.Length;
			var insertionStart = offset1;
			var insertionEnd = offset1 + insertedText.Length;
			var oldText = new TextRange(offset1, offset2);
			var deletedVersionRange = new TextSnapshotRange(TextSnapshot, oldText).ToVersionRange(TextRangeTrackingModes.Default);

			var existing = GetTagsOrdered().FirstOrDefault(it => it.OverlapsWith(deletedVersionRange));

			if (existing != null)
			{
				// verify that it's not the same pos

				if (testOnly != null && testOnly.ExistingTags.Contains(existing))
				{
					testOnly.ContainsOverlappingDiffs = true;
					return null;
				}

				var er = existing.FullRange.Translate(existing.View.CurrentSnapshot);
				
				// A change that lies inside an existing diff, past its start, is merged into that
				// diff. An insertion goes at offset2, and a replacement must end before the
				// existing diff ends. The existing tag is returned.
				if (er.Contains(oldText) && oldText.StartOffset > er.StartOffset)
				{
					if (testOnly != null)
					{
						return null;
					}
					else
					{
						if (deletedLineCount == 0)
							editor.Document.InsertText(CustomTextChangeType.ApplyAIChange, offset2, insertedText, new TextChangeOptions { CustomData = new CustomUndoBatch(batchKey) });
						else
						{
							if (oldText.EndOffset >= er.EndOffset)
								return null;
							else
								editor.Document.ReplaceText(CustomTextChangeType.ApplyAIChange, oldText, insertedText, new TextChangeOptions { CustomData = new CustomUndoBatch(batchKey) });
						}
	
						UpdateControls();
	
						if (scrollIntoView)
							existing.ScrollIntoViewBSync(false).ReportErrors();

						return existing;
					}
				}

				return null;
			}

			// A tag conflicts when it starts on a line from lineIndex to lineIndex +
			// deletedLineCount, both ends included.
			var conflictingDiffs = GetConflictingTags(lineIndex, lineIndex+deletedLineCount);

			// A pure deletion is dropped when a conflicting tag already shows a deletion.
			var discard = insertedText == "" && conflictingDiffs.Any(t => t.HasDeletion);

			if (discard)
			{
				if (testOnly != null && testOnly.ExistingTags.Intersect(conflictingDiffs).Any())
					testOnly.ContainsOverlappingDiffs = true;

				return null;
			}

			if (testOnly != null) return null;

			var deletedText = deletedLineCount == 0 ? null : TextSnapshot.GetSubstring(oldText);

			// Every line of the inserted text ends with '\n', so this count equals its line count.
			var insertedLineCount = insertedText.Count(c => c == '\n');

			var diffTag = (DiffHeaderTag)null;

			var initialPos = new DiffPos(offset1, insertedText.Length, insertedLineCount);

			using (SuppressUpdate())
			{
				// The change does not merge into the previous one, so each diff is its own undo
				// entry, which is what RevertAll counts. Undo clears the tags and redo recreates
				// them at the original position.
				var change = editor.Document.CreateTextChange(CustomTextChangeType.ApplyAIChange, new TextChangeOptions { CanMergeIntoPreviousChange = false, CustomData = new DiffEditorUndoRedo(() => diffTag.ClearTags(), () => diffTag.RecreateTags(initialPos), batchKey) });
				
				if (deletedLineCount == 0) change.InsertText(insertionStart, insertedText); else change.ReplaceText(oldText, insertedText);
				change.Apply();

				var hasTags = false;

				InsertionTag insertionTag = null;
				TagVersionRange<InsertionTag> insertedTagVersionRange = null;
				TagVersionRange<IIntraLineSpacerTag> diffTagVersionRange = null;

				// clearTags and createTags share the hasTags flag, so repeating either call does
				// nothing. The tag keeps both delegates for later clearing and recreating.
				var clearTags = (Action)(() =>
				{
					if (!hasTags) return;
					hasTags = false;
					
					var caret = diffTagVersionRange.VersionRange.Translate(this.TextSnapshot);

					this.TagManager.DiffHeaders.Remove(diffTagVersionRange);
					if (insertedTagVersionRange != null) this.TagManager.Insertions.Remove(insertedTagVersionRange);
					this.UpdateControls();
					
					if (! caret.IsDeleted && caret.StartOffset < TextSnapshot.Length)
					{
						editor.ActiveView.Selection.CaretOffset = caret.StartOffset;
						editor.ActiveView.Scroller.ScrollIntoView(editor.ActiveView.Selection.CaretPosition, true);
					}
				});

				var createTags = (Action<DiffPos>)null;
				
				createTags = (pos) =>
				{
					if (hasTags) return;
					hasTags = true;
					
					// A pure insertion uses an inclusive auto-grow range, so typing at its edges
					// extends the diff. A replacement uses an exclusive auto-shrink range.
					var insertionTracking = deletedLineCount == 0 ? TextRangeTrackingModes.AutoGrowInclusiveInclusive : TextRangeTrackingModes.AutoShrinkExclusiveExclusive;
					var insertionRange = new TextSnapshotRange(TextSnapshot, pos.StartOffset, pos.StartOffset+pos.InsertionLength).ToVersionRange(insertionTracking);

					insertedTagVersionRange = string.IsNullOrEmpty(insertedText) ? null : new TagVersionRange<InsertionTag>(insertionRange, insertionTag = new InsertionTag { IsAfterDocumentEnd = insertionAfterDocumentEnd });
					diffTag = new DiffHeaderTag(this, insertionRange, insertedTagVersionRange, deletedLineCount, deletedText, insertedLineCount, clearTags, createTags, annotation, promoteToChat);
					diffTag.Key = diffTag;
					this.TagManager.DiffHeaders.Add(diffTagVersionRange = new TagVersionRange<IIntraLineSpacerTag>(insertionRange, diffTag));
					if (insertedTagVersionRange != null) this.TagManager.Insertions.Add(insertedTagVersionRange);
					this.UpdateControls();

					// The caret moves to the start of the new diff and is scrolled into view.
					editor.ActiveView.Selection.CaretOffset = pos.StartOffset;
					editor.ActiveView.Scroller.ScrollIntoView(editor.ActiveView.Selection.CaretPosition, true);
				};

				createTags(initialPos);
			}
			
			UpdateControls();

			if (scrollIntoView)
				diffTag.ScrollIntoViewBSync(false).ReportErrors();
			
			return diffTag;
		}

		/// <summary>
		/// Line numbers are taken from the active view's current snapshot.
		/// </summary>
		DiffHeaderTag[] GetConflictingTags(int lineIndexFrom, int lineIndexTo)
		{
			return GetTags()
				.Where(t => {
					var line = t.FullRange.Translate(Editor.ActiveView.CurrentSnapshot);
					var h = line.StartLine.Index;
					return h >= lineIndexFrom && h <= lineIndexTo;
				})
				.ToArray();
		}

		public override void Rollback(QueryEditor editor, ITextSnapshot snapshot)
		{
			Connect(editor);

			// With no tags, the text is replaced by the snapshot's text without any tag
			// bookkeeping.
			if (Editor == null || !GetTags().Any())
			{
				Editor.Document.ReplaceText(CustomTextChangeType.Rollback, 0, Editor.Document.CurrentSnapshot.Length, snapshot.GetText());
				return;
			}

			var undo = (Action)null;
			var redo = (Action)null;

			// Each tag's position is recorded before its tags are cleared, so that undo can
			// recreate it. Redo clears it again.
			using (SuppressUpdate())
			{
				foreach (var tag in GetTagsOrdered().ToArray())
				{
					var pos = tag.GetDiffPos();

					tag.ClearTags();

					redo += () => tag.ClearTags();
					undo += () => tag.RecreateTags(pos);
				}
			}

			// Both delegates run inside SuppressUpdate, so replaying many tags leads to a single
			// refresh.
			var options = new EditorViewTextChangeOptions
			{
				CanMergeIntoPreviousChange = false,
				CustomData = new DiffEditorUndoRedo(() => { using (SuppressUpdate()) undo(); },() => { using (SuppressUpdate()) redo(); }, null),
			};
			
			var change = Editor.Document.CreateTextChange(CustomTextChangeType.Rollback, options);
			
			// The whole document is replaced in one change, so a single undo restores both the
			// text and all the diff tags.
			change.ReplaceText(0, Editor.Document.CurrentSnapshot.Length, snapshot.GetText());
			change.Apply();
		}
	}
}
