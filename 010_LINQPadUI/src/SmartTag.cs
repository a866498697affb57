/*
 * Shows one set of code-change suggestions at a time for a query editor. It asks the editor's
 * language services for suggestions at an offset and, when they pass the checks, records the line
 * and suggestions, puts a bulb indicator on that line and may tag the target range. GetContextMenu
 * turns the stored suggestions into menu items that apply each suggestion's text replacements,
 * then may format, add namespaces or packages, and start a rename or move to the next fixable
 * diagnostic. Caret-driven checks share _caretCancelSource, so starting a check cancels the one
 * before it. Clear runs before new tags are added, so only one bulb and one target tag exist at a
 * time.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using QuaneniaSoftware.Text;
using QuaneniaSoftware.Text.Tagging.Implementation;
using QuaneniaSoftware.Windows.Controls.Docking;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor;
using QuaneniaSoftware.Windows.Controls.Docking.Serialization;
using QuaneniaSoftware.Windows.Themes;

using LINQPad.LanguageServices;
using LINQPad.Threading;
using LINQPad.UI.EditorTagging;
using CodeChangeSuggestionsKind = LINQPad.LanguageServices.SuggestionKind;
using TextRange = QuaneniaSoftware.Text.TextRange;

namespace LINQPad.UI;

internal class SmartTag
{
	public readonly QueryEditor Editor;
	/// <summary>
	/// Line index of the smart tag's offset, from OffsetToPosition, and also used to index Lines;
	/// null while no tag is shown, which makes GetContextMenu return null.
	/// </summary>
	public int? CurrentLine { get; private set; }
	public CodeChangeSuggestions CurrentSuggestions { get; private set; }
	public BulbLineIndicator CurrentBulbIndicator { get; private set; }
	public ClassificationTag CurrentCodeFixTag { get; private set; }
	IEditorDocument Document => Editor.Document;

	/// <summary>
	/// Caret checks await this Debouncer and stop when WaitBSync yields false, so a burst of caret
	/// moves leads to at most one service query.
	/// </summary>
	Debouncer _throttler = new (200);
	/// <summary>
	/// Replaced by every new check; its token goes to the caret query and to both next-diagnostic
	/// searches, so cancelling it abandons all of them.
	/// </summary>
	CancellationTokenSource _caretCancelSource = new ();

	public SmartTag (QueryEditor editor) => Editor = editor;

	/// <summary>
	/// Each call adds another placement callback, so it expects a fresh menu each time, as
	/// ActivateSmartTag supplies.
	/// </summary>
	public void PlaceContextMenuInSmartPosition (ContextMenu menu, int offset, bool alignToLeftMargin = false) {
		menu.Placement = PlacementMode.Custom;
		menu.PlacementTarget = Editor.ActiveView.VisualElement;

		var bounds = GetBoundsForIntellipromptMenuPlacement (offset);
		if (alignToLeftMargin)
			bounds.X = 0;

		menu.PlacementRectangle = FixupBounds (bounds);

		// WPF tries these placements in order: first below the target rectangle (y = target
		// height), then above it (y = -popup height) if the first does not fit.
		menu.CustomPopupPlacementCallback += (size, targetSize, _) => [new (new (0, targetSize.Height), PopupPrimaryAxis.Vertical), new (new (0, -size.Height), PopupPrimaryAxis.Vertical)];
	}
	/// <summary>
	/// Start and end are the same offset, so the result is that character's bounds. If its line is
	/// excluded from the view, an empty Rect at 0,0 is used. The rectangle is then trimmed to the
	/// viewport.
	/// </summary>
	Rect GetBoundsForIntellipromptMenuPlacement (int offset) {
		var startOffset = offset;
		var endOffset = offset;

		Rect startRect, endRect;

		var view = Editor.ActiveView;

		var startLine = view.GetViewLine(startOffset);
		var endLine = view.GetViewLine(endOffset);

		if (startLine.Visibility != QuaneniaSoftware.Windows.Controls.SyntaxEditor.TextViewLineVisibility.Excluded) {
			if (endLine.Visibility != QuaneniaSoftware.Windows.Controls.SyntaxEditor.TextViewLineVisibility.Excluded) {
				Rect startBounds = view.TransformFromTextArea(startLine.GetCharacterBounds(startOffset).Rect);
				Rect endBounds = view.TransformFromTextArea(endLine.GetCharacterBounds(endOffset).Rect);

				startRect = new (startBounds.Left, startBounds.Top, Math.Max(0, endBounds.Right - startBounds.Left), Math.Max(0, endBounds.Bottom - startBounds.Top));
			} else
				startRect = view.TransformFromTextArea(startLine.GetCharacterBounds(startOffset).Rect);
		} else if (endLine.Visibility != QuaneniaSoftware.Windows.Controls.SyntaxEditor.TextViewLineVisibility.Excluded)
			startRect = view.TransformFromTextArea(endLine.GetCharacterBounds(endOffset).Rect);
		else
			startRect = new Rect();

		var viewportBounds = view.TextAreaViewportBounds;

		if (startRect.Left < viewportBounds.Left) {
			// Keep the same size (we'll use negatives to manipulate the popup, that's why we don't want to mess up the size)
			// so we might have to offset for negative width values because we change the left point
			startRect.Width = Math.Max(0, startRect.Width - (viewportBounds.Left - startRect.Left));
			// Example: Left 10, Width 30, viewport Left 20 gives Width 20 and X 20, so the right
			// edge stays at 40.
			startRect.X = viewportBounds.Left;
		}

		// Example: Right 120 against a viewport Right of 100 cuts Width by 20 while X stays put.
		if (startRect.Right > viewportBounds.Right)
			// Keep the same size
			startRect.Width = Math.Max(0, startRect.Width - (startRect.Right - viewportBounds.Right));

		return startRect;
	}

	/// <summary>
	/// Widens the rectangle by d on both sides. Example with d = 20: X 100, Width 8 becomes X 80,
	/// Width 48.
	/// </summary>
	internal static Rect FixupBounds (Rect bounds) {
		// The padding is zero without Quanenia theming, 4 on macOS, otherwise 20.
		var d = !ThemerX.EnableQuaneNia ? 0 : GlobalConstants.IsMac ? 4 : 20;
		var ps = new Thickness (d, 0, d, 0);
		if (ps.Left > 0) {
			bounds.X -= ps.Left;
			bounds.Width += ps.Left;
		}
		if (ps.Right > 0)
			bounds.Width += ps.Right;

		return bounds;
	}

	/// <summary>
	/// Re-queries suggestions at the caret before opening the menu, so the menu reflects the
	/// current text rather than the last caret check.
	/// </summary>
	public async void ActivateSmartTag (bool alignToLeftMargin, bool includeToggleBreakpoint) {
		if (MainForm.Instance.Edition < AutocompletionManager.RegistrationStatus.Developer)
			return;

		if (Editor.Services.Language == EditorLanguage.PlainText)
			return;

		var updated = await CheckSmartTagAtOffsetBSync (Editor.CaretOffset);

		if (updated.IsCancelled)
			return;

		// GetContextMenu returns null when no suggestions are stored or none produced items; quick
		// info is shown instead.
		var menu = GetContextMenu (includeToggleBreakpoint)?.ToContextMenu();

		if (menu == null) {
			Editor.QueryControl.ShowQuickInfo (false);
			return;
		}

		PlaceContextMenuInSmartPosition (menu, CurrentSuggestions.SmartTagOffset, alignToLeftMargin);
		menu.IsOpen = true;

		// Focus goes to the first item so it can be used from the keyboard at once.
		menu.Items.OfType<MenuItem>().First().Focus();
		// After the pause, diagnostics open to the right of the menu, but only if the user has not
		// already closed it.
		await Task.Delay (100);

		if (menu.IsOpen)
			Editor.ShowDiagnostics (Editor.CaretOffset, PlacementMode.Right, menu);
	}

	public async void CheckSuggestionsSmartTagAtCaret() {
		if (Editor?.Services == null)
			return;

		// Stops when the language lacks suggestions, the feature is turned off, or the document is
		// longer than the diagnostic limit.
		if (!(Editor.Services.SupportsCodeChangeSuggestions && !PerfLimits.DisableCodeFixSuggestions) || Document.CurrentSnapshot.Length > PerfLimits.DiagnosticFeaturesMaxLength) return;

		_caretCancelSource.CancelAsync().ReportErrors();
		// Captured locally: a later call swaps the field, and this local source is how this call
		// sees that it was superseded during the debounce wait.
		var cancelSource = _caretCancelSource = new CancellationTokenSource();

		if (!await _throttler.WaitBSync() || cancelSource.IsCancellationRequested)
			return;

		if (Editor.IsDisposed || Editor.Services == null || Document == null) return; // happens during closing window
		if (Editor.DocumentLength == 0)
			return; // fixes sporadic crash issue (partly)

		// Read after the wait, so the query uses where the caret rests now, not where it was when
		// the call began.
		var caretOffset = Editor.CaretOffset;

		await CheckCodeChangeSuggestionsSmartTagAtOffsetAsync (caretOffset, cancelSource.Token).CAF();
	}

	async Task CheckCodeChangeSuggestionsSmartTagAtOffsetAsync (int offset, CancellationToken cancelToken) {
		// An offset equal to DocumentLength (the end of the text) is still allowed.
		if (offset > Editor.DocumentLength)
			return;

		var completionData = await Editor.Services.GetCodeChangeSuggestionsBSync(offset, cancelToken);

		// Make sure the text buffer or caret haven't changed
		if (completionData.IsCancelled || cancelToken.IsCancellationRequested || Editor.IsDisposed || Document == null)
			return;

		// A null value leaves the bulb already shown, if any, in place.
		if (completionData.Value != null)
			ShowCodeChangeSuggestionsSmartTag (completionData.Value);
	}

	/// <summary>
	/// Returns default(Cancellable&lt;bool&gt;) when the query is cancelled, false when there are
	/// no suggestions, and otherwise whether a tag was shown. It cancels any pending caret check so
	/// that check cannot replace the result.
	/// </summary>
	public async Task<Cancellable<bool>> CheckSmartTagAtOffsetBSync (int offset) {
		_caretCancelSource.Cancel();
		_caretCancelSource = new ();

		var completionData = await Editor.Services.GetCodeChangeSuggestionsBSync (offset);

		if (completionData.IsCancelled)
			return default;

		if (completionData.Value == null)
			return false;

		return ShowCodeChangeSuggestionsSmartTag (completionData.Value);
	}
	/// <summary>
	/// Both tag sets are emptied, not just the current tags, so no stale bulb or target remains.
	/// </summary>
	public void Clear() {
		CurrentLine = null;
		CurrentSuggestions = null;

		Editor.TagManager.CodeFixTarget.Clear();
		Editor.TagManager.BulbIndicator.Clear();

		CurrentBulbIndicator = null;
		CurrentCodeFixTag = null;
	}

	/// <summary>
	/// Returns false and keeps any existing tag when it rejects the suggestions. While the query
	/// runs, kinds ordered below Suggestion are rejected.
	/// </summary>
	bool ShowCodeChangeSuggestionsSmartTag (CodeChangeSuggestions suggestions) {
		if (Editor.QueryControl.Query.IsRunning && suggestions.Kind < CodeChangeSuggestionsKind.Suggestion)
			return false;

		// Example: offset 10, length 5 in a 14-character document gives 15 > 14, so nothing is
		// shown.
		if (suggestions.SmartTagLength == 0 || suggestions.SmartTagOffset + suggestions.SmartTagLength > Editor.DocumentLength)
			return false;

		var range = new TextRange (suggestions.SmartTagOffset, suggestions.SmartTagOffset + suggestions.SmartTagLength);
		var line = Document.CurrentSnapshot.OffsetToPosition(suggestions.SmartTagOffset).Line;

		Clear();

		CurrentLine = line;
		CurrentSuggestions = suggestions;

		Editor.TagManager.BulbIndicator.Add (Document.CurrentSnapshot.Lines[line], CurrentBulbIndicator = new CodeFixBulbLineIndicator (suggestions.Kind));

		if (suggestions.Kind != CodeChangeSuggestionsKind.None)
			Editor.TagManager.CodeFixTarget.Add (
				range.Snapshot (Document),
				CurrentCodeFixTag = new ((suggestions.Kind == CodeChangeSuggestionsKind.None) ? Classifications.CodeRefactoringTarget : Classifications.CodeFixTarget)
			);

		return true;
	}

	/// <summary>
	/// Builds the menu from CurrentSuggestions; the work for each suggestion is only computed when
	/// its item is clicked.
	/// </summary>
	public WpfMenuBuilder GetContextMenu (bool addToggleBreakpoint) {
		if (CurrentLine == null || CurrentSuggestions == null)
			return null;

		var builder = new WpfMenuBuilder();

		foreach (var item in CurrentSuggestions.Suggestions) {
			// A description of "-" marks a separator, not a suggestion.
			if (item.Description == "-") {
				builder.AddSeparator();
				continue;
			}

			builder.Add (out _, item.Description, GetImage (item.Description, item.IsNamespace),
				() => {
					var task = item?.Todo();

					if (task == null)
						return;

					var textChange = Document.CreateTextChange (QuaneniaSoftware.Text.TextChangeTypes.AutoComplete,
						new QuaneniaSoftware.Text.Implementation.TextChangeOptions {
							RetainSelection = item.RetainSelection
						});

					int? min = null;
					int? max = null;

					// Replacements run from the highest offset down, so each edit leaves the
					// offsets of the ones still to come unchanged.
					foreach (var change in task.TextReplacements.OrderByDescending (x => x.Offset)) {
						int offset = change.Offset, charsToRemove = change.CharsToRemove;

						// A replacement may reach one character past the end; it is trimmed.
						// Example: length 50, offset 48, remove 3 gives 51, so 2 are removed.
						// Replacements past that are skipped.
						if (offset > Editor.DocumentLength || offset + charsToRemove > Editor.DocumentLength + 1)
							continue;

						if (offset + charsToRemove == Editor.DocumentLength + 1)
							charsToRemove--;

						// min and max mark the span of new text: the smallest offset and the
						// largest offset plus new-text length.
						if (min == null || offset < min)
							min = offset;
						var endOffset = offset + (change.NewText?.Length ?? 0);
						if (max == null || endOffset > max)
							max = endOffset;

						if (charsToRemove == 0)
							textChange.InsertText (offset, change.NewText);
						else if (change.NewText == "")
							textChange.DeleteText (offset, charsToRemove);
						else
							textChange.ReplaceText (offset, charsToRemove, change.NewText);
					}

					// Runs before Apply, while the document still holds the old text.
					task.AdditionalAction?.Invoke();

					textChange.Apply();

					// The min..max span is formatted with one extra character, capped at the
					// snapshot length. It is then translated through the formatting edit so later
					// steps use offsets in the formatted text.
					if (task.AutoFormatRequired && min != null && max != null) {
						// First, find out where our range is now so we can format it
						var origRange = new QuaneniaSoftware.Text.TextSnapshotRange (Editor.Document.CurrentSnapshot, min.Value, max.Value);

						Editor.FormatCode (min.Value, Math.Min (Editor.Document.CurrentSnapshot.Length, max.Value + 1) - min.Value);

						// Now get the changed range back out
						var newRange = origRange.TranslateTo (Editor.Document.CurrentSnapshot, QuaneniaSoftware.Text.TextRangeTrackingModes.Default);

						min = newRange.StartOffset;
						max = newRange.EndOffset;
					}

					if (task.NamespacesToAdd.Any())
						MainForm.Instance?.CurrentQueryControl?.AddNamespaces (task.NamespacesToAdd);

					if (task.PackagesToAdd.Any())
						MainForm.Instance.CurrentQuery?.AddNuGetPackages (task.PackagesToAdd.Select(p => new NuGetPackageRef (p.PackageId, false, p.Version)));

					Clear();
					Editor.IntelliPrompt.CloseAllSessions();

					// If the word at min is "new", min moves 4 characters on, past it. Rename
					// starts only when the word there begins with "New".
					if (task.RenameSymbolRequired && min != null) {
						if (Editor.Document.CurrentSnapshot.GetWordText (min.Value) == "new")
							min = min.Value + 4;

						if (Editor.Document.CurrentSnapshot.GetWordText (min.Value).StartsWith ("New")) {
							Editor.CaretOffset = min.Value;
							Editor.RenameSymbol();
						}
					} else {
						// Only a "Generate constructor" fix whose new text spans several lines
						// moves the caret to the edit's start before the search for the next
						// fixable spot.
						if (item.Description.StartsWith ("Generate constructor") && task.TextReplacements.Any (x => x.NewText.Contains ("\n")))
							if (min != null)
								Editor.CaretOffset = min.Value;

						LocateNextFixableDiagnostic();
					}
				}
			);
		}

		if (builder.MenuItems.Count == 0)
			return null;

		// The AI item is added only when the suggestion list produced items, an error for AI is
		// near the tag's line and AI validation passes.
		if (CurrentLine != null && Editor.QueryControl.HasErrorForAINearLine (CurrentLine.Value) && QueryControl.ValidateAI (true))
			builder.AddSeparator()
			.Add ("Fix Error with AI", WpfImages.MagicWand.ToImage(),
				() => Editor.QueryControl.StartInlineInstruction (false, true));

		// Inserted at index 0 and 1, so the breakpoint command and its separator sit above the
		// suggestions.
		if (addToggleBreakpoint) {
			builder.MenuItems.Insert (0, ((CustomUICommand)AllCommands.ToggleBreakpoint).CreateWpfMenuItem());
			builder.MenuItems.Insert (1, WpfMenuBuilder.CreateSeparator());
		}

		return builder;
	}

	/// <summary>
	/// Picks an icon by matching the description text; the first rule that matches wins. Example:
	/// "Convert to raw string" passes the "Convert " block and gets red triple quotes. A text that
	/// matches no rule gets the CompleteWord image.
	/// </summary>
	UIElement GetImage (string description, bool isNamespace) {
		if (isNamespace || description.StartsWith ("using "))
			return WpfImages.Namespace.ToImage();
		if (description.Contains ("expression body"))
			return "=>".ToTextBlock (true);
		if (description.Contains ("implicit type"))
			return "var".ToTextBlock (true);
		if (description.StartsWith ("Invert "))
			return WpfImages.FlipVertical.ToImage();
		if (description.EndsWith (" enum public"))
			return WpfImages.EnumerationPublic.ToImage();
		if (description.EndsWith (" class public"))
			return WpfImages.ClassPublic.ToImage();
		if (description.EndsWith (" struct public"))
			return WpfImages.StructurePublic.ToImage();
		if (description.Contains ("Move declaration"))
			return WpfImages.MoveField.ToImage();
		if (description.Contains ("Implement interface") || description.Contains ("Implement all members"))
			return WpfImages.ImplementInterface.ToImage();
		if (description.Contains ("Generate method") || description.Contains ("Generate constructor"))
			return WpfImages.GenerateMethod.ToImage();
		if (description.StartsWith ("Convert ")) {
			if (description.Contains ("property"))
				return WpfImages.PropertyPublic.ToImage();
			if (description.Contains ("to raw string"))
				return "\"\"\"".ToTextBlock (false).BindToTheme (TextBlock.ForegroundProperty, "RedTextBrush");
			if (description.Contains ("to verbatim string"))
				return "@\"".ToTextBlock (false).BindToTheme (TextBlock.ForegroundProperty, "RedTextBrush") ;
			if (description.Contains ("to interpolated string"))
				return "$\"".ToTextBlock (false).BindToTheme (TextBlock.ForegroundProperty, "RedTextBrush");
			if (description.Contains (" string"))
				return WpfImages.StringQuote.ToImage();
		}
		if (description == "Remove unused variable")
			return WpfImages.Delete.ToImage();
		if (description.StartsWith ("Convert number")) {
			// Text shown in the icon: "0b" for binary, "0x" for hex, otherwise "123".
			var prefix = description.Contains (" binary") ? "0b" : description.Contains (" hex") ? "0x" : "123";
			var textBlock = prefix.ToTextBlock (false, false, null, true)
				.BindToTheme (TextBlock.ForegroundProperty, "PurpleTextBrush");
			textBlock.FontSize = ThemerX.SmallerFontSize;
			textBlock.SetMargin (top: -3, bottom: -3);
			return textBlock;
		}

		if (description == "Replace conditional expression with statements")
			return "{...}".ToTextBlock (true);

		if (description.StartsWith ("Use block body"))
			return "{•}".ToTextBlock (true, false, null, true);

		if (description.StartsWith ("Introduce 'using'"))
			return WpfImages.CleanData.ToImage();

		if (description == "Fix return type")
			return WpfImages.Return.ToImage();

		if (description.Contains ("Make method async"))
			return WpfImages.CallReturnAsyncInstructionPointer.ToImage();

		if (description.Contains ("Create and assign"))
			return WpfImages.Assign.ToImage(20).SetMargin (top: -2, bottom: -2);

		if (description.Contains ("Add ") && (description.EndsWith (" check") || description.Contains (" checks ")))
			return WpfImages.CheckAdd.ToImage();

		if (description.Contains (" to struct"))
			return WpfImages.StructurePublic.ToImage();

		if (description.Contains (" to class"))
			return WpfImages.ClassPublic.ToImage();

		if (description.Contains (" to record"))
			return WpfImages.RecordPublic.ToImage();

		if (description.Contains (" to 'for"))
			return WpfImages.ForEachLoop.ToImage();

		if (description.Contains ("Introduce local "))
			return WpfImages.LocalVariable.ToImage();

		if (description.Contains ("Inline temporary ") || description.Contains ("Inline '"))
			return WpfImages.Collapse.ToImage();

		if (description.Contains ("Wrap "))
			return WpfImages.WordWrap.ToImage();

		if (description.Contains ("Unwrap "))
			return WpfImages.WordUnwrap.ToImage();

		if (description.Contains ("argument name"))
			return "x:".ToTextBlock (true, false, null, true);

		if (description.ToLowerInvariant().Contains ("reverse "))
			return WpfImages.Reverse.ToImage();

		if (description.Contains ("extension method"))
			return WpfImages.ExtensionMethod.ToImage();

		if (description.Contains ("parameter "))
			return WpfImages.Parameter.ToImage();

		if (description.StartsWith ("Merge "))
			return WpfImages.Merge.ToImage();

		return WpfImages.CompleteWord.ToImage();
	}

	/// <summary>
	/// Moves only if the caret is unchanged after the await and the offset lies inside the
	/// document; a cancelled search maps to null through OnCancellation.
	/// </summary>
	async void LocateNextFixableDiagnostic() {
		var caret = Editor.CaretOffset;

		var offset = await Editor.Services.GetNextFixableCodeChangeOffsetAsync (caret, _caretCancelSource.Token).OnCancellation (null);
		if (offset != null && Editor.CaretOffset == caret && Editor.DocumentLength > offset)
			Editor.MoveCaret (offset.Value, true, false, null);
	}

	/// <summary>
	/// Returns the offset the caret moved to, or null when nothing was found, the search was
	/// cancelled, or the caret moved meanwhile.
	/// </summary>
	public async Task<int?> LocateNextDiagnosticBSync (bool includeWarnings) {
		var caret = Editor.CaretOffset;

		var offset = await Editor.Services.GetNextDiagnosticOffsetAsync (caret, includeWarnings, _caretCancelSource.Token).OnCancellation (null);
		if (offset != null && Editor.CaretOffset == caret && Editor.DocumentLength > offset) {
			Editor.MoveCaret (offset.Value, true, true);

			return offset;
		}

		return null;
	}
}
