/*
 * Manages the proposed changes shown in the editor. AddDiff first rejects pending changes that
 * overlap a new one. It then turns the line range to delete, plus the text to insert, into a diff
 * header tag, adding deletion and insertion tags where needed. UpdateControls rejects changes
 * whose text has collapsed or been deleted, numbers the rest in document order and flags changes
 * that follow right after another. _suppressUpdate lets AddDiff and the accept-all and reject-all
 * paths make many tag changes and refresh only once at the end.
 */
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Text.Tagging;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor;
using System.Linq;

namespace LINQPad.UI.EditorTagging;

// Side panel that previews insertions and deletions
class ProposedChangesPanel : ChangesPanelBase {
	/// <summary>
	/// While true, UpdateControls returns at once; each path here that sets it clears it again
	/// before its final UpdateControls call.
	/// </summary>
	bool _suppressUpdate;

	IEnumerable<ProposedDiffHeaderTag> GetTags()
		=> TagManager.ProposedDiffHeaders.Select (l => l.Tag).OfType<ProposedDiffHeaderTag>();

	/// <summary>
	/// Tags are sorted by where their full range starts in the current snapshot, which is the order
	/// used for numbering, navigation and accept-all.
	/// </summary>
	ProposedDiffHeaderTag[] GetTagsOrdered()
		=> GetTags().OrderBy (t => t.FullRange.Translate (TextSnapshot).StartOffset).ToArray();

	public ProposedChangesPanel (QueryControl qc) : base (qc) { }

	public override bool HasChanges => Editor != null && TagManager.ProposedDiffHeaders.Count > 0;

	public override IEnumerable<ITag> GetITags() => GetTags();

	protected override string RevertText => "Reject";

	/// <summary>
	/// The first tag in document order is accepted with false, and every later one with true.
	/// </summary>
	public override void AcceptAll()
		=> ProcessAll ((tag, index) => tag.Accept (index > 0));

	public override void RevertAll() 
		=> ProcessAll ((tag, index) => tag.Reject());

	void ProcessAll (Action<ProposedDiffHeaderTag, int> tagAction) {
		// Tags are processed in document order with updates suppressed; the tag lists are then
		// cleared and the panel refreshes once.
		_suppressUpdate = true;
		GetTagsOrdered().Indexify().ToList().ForEach (x => tagAction (x.Item, x.Index));
		TagManager.DiffHeaders.Clear();
		TagManager.Insertions.Clear();

		_suppressUpdate = false;
		UpdateControls();

		Editor.Focus();
	}

	/// <summary>
	/// Rejecting everything is skipped when no editor is connected.
	/// </summary>
	public override void Clear() {
		if (Editor != null)
			RevertAll();
	}

	public override void GoToPrevious() => GoToPrevious (null);
	public override void GoToNext() => GoToNext (null);
	public void GoToPrevious (ProposedDiffHeaderTag tag) => Goto (false, tag);
	public void GoToNext (ProposedDiffHeaderTag tag) => Goto (true, tag);

	void Goto (bool next, ProposedDiffHeaderTag tag = null) {
		var tags = GetTagsOrdered();
		// With no tag given, the tag holding keyboard focus is used as the starting point.
		tag ??= tags.FirstOrDefault (t => t.ContainsFocus);

		var targetTag = GetTargetTag();
		targetTag?.ScrollIntoViewBSync (true);
		return;

		ProposedDiffHeaderTag GetTargetTag() {
			if (tag == null) {
				// With no starting tag, next picks the first change starting more than one
				// character after the caret, and previous picks the last change ending more than
				// one character before it. Each wraps to the first or last tag; with no tags the
				// result is null and nothing scrolls.
				return next
					? tags.FirstOrDefault (t => Editor.CaretOffset < t.FullRange.Translate (TextSnapshot).StartOffset - 1) ?? tags.FirstOrDefault()
					: tags.AsEnumerable().Reverse().FirstOrDefault (t => Editor.CaretOffset > t.FullRange.Translate (TextSnapshot).EndOffset + 1) ?? tags.LastOrDefault();
			}

			var idx = tags.IndexOf (tag);
			// Steps one place and wraps: with 3 tags, next from index 2 goes to 0 and previous
			// from 0 goes to 2. A tag not in the list (index -1) leads to the first tag on next
			// and the last on previous.
			idx = next ? idx >= tags.Length - 1 ? 0 : idx + 1 : idx <= 0 ? tags.Length - 1 : idx - 1;
			return tags[idx];
		}
	}

	public override void UpdateControls() {
		if (_suppressUpdate) return;
		this.SetVisible (TagManager.ProposedDiffHeaders.Count > 0);
		Editor.UpdateWordWrapMode();

		// Check for changes that are now accepted/rejected
		foreach (var tag in GetTags().ToArray()) {
			// A change is rejected when its inserted lines were deleted, or when its deleted range
			// has shrunk to zero length or been deleted; looping over an array copy keeps the loop
			// valid even if Reject removes tags.
			if (tag.InsertedLinesTagRange != null && tag.InsertedLinesTagRange.VersionRange.Translate (Editor.Document.CurrentSnapshot).IsDeleted)
				tag.Reject();
			else if (tag.DeletedLinesTagRange is { } r && r.VersionRange.Translate (Editor.Document.CurrentSnapshot) is var translatedRange && (translatedRange.IsZeroLength || translatedRange.IsDeleted))
				tag.Reject();
		}

		// Update indices, change colours, and then check for changes that are now diffs
		if (TagManager.ProposedDiffHeaders.Any()) {
			var tagsOrdered = GetTagsOrdered();

			tbCount.Text = TagManager.ProposedDiffHeaders.Count + " proposed change" + (TagManager.ProposedDiffHeaders.Count == 1 ? "" : "s");

			var lastEnd = 0;
			bool raiseTagsChanged = false;

			for (var i = 0; i < tagsOrdered.Length; i++) {
				var range = tagsOrdered[i].FullRange.Translate (Editor.Document.CurrentSnapshot);
				if (i > 0) {
					var targetTag = tagsOrdered[i - 1];
					// A change counts as following right after the previous one when it starts no
					// more than one character past that one's end: if the previous ends at 120 and
					// this one starts at 121, isDiff is true.
					var isDiff = range.StartOffset <= lastEnd + 1;
					// The flag goes on the previous tag's inserted-lines tag when it has one;
					// otherwise it goes on the previous tag itself, but only when the current
					// change deletes and the previous one inserts lines.
					if (targetTag.InsertedLinesTag == null) {
						if (tagsOrdered[i].HasDeletion && targetTag.LinesInserted > 0) {
							if (targetTag.IsAnotherDiffRightAfter != isDiff) {
								targetTag.IsAnotherDiffRightAfter = isDiff;
								raiseTagsChanged = true;
							}
						}
					}
					else if (targetTag.InsertedLinesTag.IsAnotherDiffRightAfter != isDiff) {
						targetTag.InsertedLinesTag.IsAnotherDiffRightAfter = isDiff;
						raiseTagsChanged = true;
					}
				}

				lastEnd = range.EndOffset;

				tagsOrdered[i].ChangeNumber = (i + 1).ToString() + " of " + TagManager.ProposedDiffHeaders.Count + " changes";
			}

			// Tags-changed is raised only when some flag actually flipped.
			if (raiseTagsChanged)
				RaiseTagsChanged (new TagsChangedEventArgs (Editor.Document.CurrentSnapshot.SnapshotRange));
		}

		// Toolbar controls
		SetValue (HasMultipleChangesProperty, TagManager.ProposedDiffHeaders.Count > 1);
	}

	public void RaiseTagsChanged (TagsChangedEventArgs e) => Editor.TagManager.ProposedDiffHeaders.RaiseTagsChanged (e);

	public override IDiffHeader AddDiff (QueryEditor editor, int lineNumber, int deletedLineCount, string insertedText, bool scrollIntoView, BatchKey batchKey, TestOnly testOnly = null, string annotation = null, Action promoteToChat = null) {
		// With nothing to delete and nothing to insert there is no change, so null is returned.
		if (deletedLineCount == 0 && string.IsNullOrEmpty (insertedText))
			return null;

		// fix up the aliasing for the bad case that happens in the AI.
		// the issue is that we return one too many lines from the diff algo, resuling that it goes one too far at the end.
		if (TextSnapshot.Lines.Count > 0 && TextSnapshot.Lines.Last().Length == 0 && lineNumber + deletedLineCount >= TextSnapshot.Lines.Count) {
			var diff = lineNumber + deletedLineCount - TextSnapshot.Lines.Count + 1;
			deletedLineCount = Math.Max (0, deletedLineCount - diff);
		}

		Connect (editor);

		// Inserted text is given a trailing newline so it always forms whole lines.
		if (insertedText.Length > 0 && !insertedText.EndsWith ("\n"))
			insertedText += '\n';

		// A line number past the end means an append: an append that also deletes is refused, and
		// otherwise the change is placed on the last line.
		bool isAppend = lineNumber >= TextSnapshot.Lines.Count;
		if (isAppend) {
			if (deletedLineCount > 0) {
				LogCore.BreakIfDev();
				return null;
			}

			lineNumber = TextSnapshot.Lines.Count - 1;
		}

		var isEndOffsetAfter = isAppend || lineNumber + deletedLineCount >= TextSnapshot.Lines.Count;

		// Start and end offsets of the full extent or "boundary" of the change
		var boundaryStartOffset = isAppend ? TextSnapshot.Length : TextSnapshot.Lines[lineNumber].TextRange.StartOffset;
		var boundaryEndOffset = isEndOffsetAfter ? TextSnapshot.Length + 1 : TextSnapshot.Lines[lineNumber + deletedLineCount].TextRange.StartOffset;

		var fullRange = new TextSnapshotRange (TextSnapshot, boundaryStartOffset, boundaryEndOffset).ToVersionRange (TextRangeTrackingModes.ElasticBoth | TextRangeTrackingModes.RelativeStartFixed);

		_suppressUpdate = true;
		
		// Accept (or revert) any diffs which contain any part of this change extent or boundary 
		// When inserting text that follows the change end, revert any pending diffs at the 
		// same point to keep the output underneath in the correct order.
		foreach (var tag in GetTags().Where (it => it.OverlapsWith (fullRange)).ToArray()) {
			LogCore.BreakIfDev();
			tag.Reject();
		}

		// A pure insertion on the same line where an existing inserting change ends is merged into
		// it: its text is appended, the panel refreshes and the existing tag is returned.
		if (deletedLineCount == 0) {
			foreach (var tag in GetTags().Where (it => it.LinesInserted > 0).ToArray()) {
				if (tag.FullRange.Translate (editor.ActiveView.CurrentSnapshot).EndLine.Index == lineNumber) {
					tag.TextToInsert += insertedText;
					RaiseTagsChanged (new TagsChangedEventArgs (Editor.Document.CurrentSnapshot.SnapshotRange));
					_suppressUpdate = false;
					UpdateControls();
					return tag;
				}
			}
				
			foreach (var tag in GetTags().Where (it => it.FullRange.Translate (TextSnapshot).StartOffset == boundaryEndOffset).ToArray()) {
				LogCore.BreakIfDev();
				tag.Reject();
			}
		}
		
		TagVersionRange<IIntraLineSpacerTag> diffTagVersionRange = null; 
		TagVersionRange<IIntraLineSpacerTag> insertedTagVersionRange = null;
		TagVersionRange<ProposedDeletionTag> deletedTagVersionRange = null;

		// The closure captures the three range variables, so it removes whichever ones have been
		// assigned by the time it runs; the header range is removed in every case.
		Action revertTags = () => {
			TagManager.ProposedDiffHeaders.Remove (diffTagVersionRange);
			if (insertedTagVersionRange != null)
				TagManager.ProposedInsertions.Remove (insertedTagVersionRange);
			if (deletedTagVersionRange != null)
				TagManager.ProposedDeletions.Remove (deletedTagVersionRange);
		};

		ProposedInsertionTag insertion = null;
		ProposedDeletionTag deletion = null;

		// These zero-length anchors mark the boundary: the header sits at its start, and a
		// separate insertion sits at its end.
		var collapsedInsertStart = new TextSnapshotRange (TextSnapshot, boundaryStartOffset, boundaryStartOffset).ToVersionRange (TextRangeTrackingModes.RelativeStartFixed);
		var collapsedInsertEnd = new TextSnapshotRange (TextSnapshot, boundaryEndOffset, boundaryEndOffset).ToVersionRange (TextRangeTrackingModes.RelativeStartFixed);
		
		// Add the insertion alongside any deletion as an adornment
		if (!string.IsNullOrEmpty (insertedText) && deletedLineCount > 0) {
			// A separate insertion tag is made only when lines are also deleted; a pure
			// insertion's text is carried by the header alone.
			insertion = new ProposedInsertionTag (Editor.ActiveView, fullRange, insertedText, isAppend || isEndOffsetAfter, revertTags, this);
			insertion.Key = insertion;
			TagManager.ProposedInsertions.Add (insertedTagVersionRange = new TagVersionRange<IIntraLineSpacerTag> (collapsedInsertEnd, insertion));
		}

		// Add the deletion as an adornment
		if (deletedLineCount > 0) {
			TagManager.ProposedDeletions.Add (deletedTagVersionRange = new TagVersionRange<ProposedDeletionTag> (fullRange, deletion = new ProposedDeletionTag()));
		}
			
		// Add the diff header
		var header = new ProposedDiffHeaderTag (Editor.ActiveView, deletedLineCount, fullRange, insertedText, isAppend, isEndOffsetAfter, revertTags, insertedTagVersionRange, deletedTagVersionRange, this);
		// The header's Key refers to the header itself.
		header.Key = header;
		TagManager.ProposedDiffHeaders.Add (diffTagVersionRange = new TagVersionRange<IIntraLineSpacerTag> (collapsedInsertStart, header));

		_suppressUpdate = false;
		UpdateControls();

		header.ScrollIntoViewBSync (false).ReportErrors(); // Auto-scroll to it
		
		return header;
	}
}
