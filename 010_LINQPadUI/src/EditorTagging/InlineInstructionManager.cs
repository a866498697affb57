/*
 * Drives a single inline AI prompt shown inside the query editor and runs its request.
 * InlineInstructionManager keeps separate prompt text for normal, error-help and external modes
 * and picks an anchor offset. It adds one InlineInstructionTag to TagManager.InlineInstruction and
 * remembers the anchor line, so a restore reopens there only if that line's text is unchanged. Any
 * insertion or deletion in the document clears the prompt, and emptying the tag collection cancels
 * a running request. The tag passes the prompt, snapshot, selection and errors to an AIAgent,
 * streams progress into its properties and the thinking text, then shows a reply or applies code
 * through ChangesPanel as diffs.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using QuaneniaSoftware.Windows.Controls.SyntaxEditor;
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Text.Tagging;
using QuaneniaSoftware.Text.Searching.Implementation;

using LINQPad.UI.AI;

using AllCommands = LINQPad.UI.AllCommands;
using AILog = LINQPad.AI.AILog;
using Brushes = System.Windows.Media.Brushes;
using Cursors = System.Windows.Input.Cursors;
using FontFamily = System.Windows.Media.FontFamily;
using ListSortDirection = System.ComponentModel.ListSortDirection;
using Window = System.Windows.Window;
using Parser = QuaneniaSoftware.Text.Languages.CSharp.Implementation.Parser;
using TextRange = QuaneniaSoftware.Text.TextRange;
using Diff = LINQPad.UI.AI.AIAgent.Diff;
using NewCode = LINQPad.UI.AI.AIAgent.NewCode;

namespace LINQPad.UI.EditorTagging;

/// <summary>
/// Shared by the tag and its UI; Editor stays null until Connect runs, and most members depend on
/// it.
/// </summary>
internal class InlineInstructionManager(QueryControl qc, ChangesPanelBase changesPanel) : INotifyPropertyChanged
{
	public readonly QueryControl QueryControl = qc;
	public readonly ChangesPanelBase ChangesPanel = changesPanel;
	
	public QueryEditor Editor;

	/// <summary>
	/// Saved on each fresh Show: the anchor offset, its line number, that line's text and the
	/// selection, which a later restore checks and reuses.
	/// </summary>
	int _lastOffset, _lastLine;
	string _lastOffsetLine;
	TextRange _lastTextRange;
	InlineInstructionTag _inlineInstructionTag;

	string _text, _errorHelptext, _externalModeText; // For restoration when switching between modes
	
	public event PropertyChangedEventHandler PropertyChanged;

	void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

	protected ITextSnapshot TextSnapshot => Editor.Document.CurrentSnapshot;
	protected IEditorViewSelection EditorSelection => Editor.ActiveView.Selection;
	protected ITextSnapshotLineCollection EditorLines => TextSnapshot.Lines;
	protected TextPosition CaretPosition => EditorSelection.CaretPosition;
	protected TagManager TagManager => QueryControl?.TagManager;

	// Manage Historian
	public void RegisterEntryForHistory() => _historian.AcceptEntry(Text);
	
	public void CancelEntryForHistory() => _historian.CancelEntry();
	
	public void HandleArrowKeysForHistory(TextBox txt, KeyEventArgs e) => _historian.HandleArrowKeys(txt, e);
	
	#region External State
	
	public bool InErrorHelpMode { get; private set; }
	public bool InExternalMode { get; private set; }
	/// <summary>
	/// True only when a tag is in the collection and keyboard focus is inside that tag's UI.
	/// </summary>
	public bool IsInlineInstructionActive => TagManager?.InlineInstruction is not null && TagManager.InlineInstruction.Any() is true && _inlineInstructionTag?.UI?.IsKeyboardFocusWithin is true;
	
	public readonly ModelSelectorProps ModelSelectorProps = new(ModelSelectorDefault);
	
	#endregion

	TextBoxHistorian _historian = new TextBoxHistorian();

	#region Public

	public string Text
	{
		// External mode takes precedence over error-help mode, and the setter writes only the
		// active mode's field, so switching modes brings back each mode's own text.
		get => InExternalMode ? _externalModeText : InErrorHelpMode ? _errorHelptext : _text;
		set
		{
			if (Text == value) return;

			if (InExternalMode)
				_externalModeText = value;
			else if (InErrorHelpMode)
				_errorHelptext = value;
			else
				_text = value;

			OnPropertyChanged(nameof(Text));
		}
	}

	public void Connect(QueryEditor editor)
	{
		// Only the first editor is connected, so the two handlers below are subscribed once.
		if (Editor != null) return;
		Editor = editor;
		
		// Edits with no inserted or deleted characters leave the prompt open; otherwise it closes,
		// and the editor takes focus only if focus was inside the prompt.
		Editor.DocumentTextChanged += (s, e) => { if (e.TextChange.Operations.Any(x => x.InsertionLength > 0 || x.DeletionLength > 0)) Clear(_inlineInstructionTag?.UI?.IsKeyboardFocusWithin == true); };
		// Fires however the collection empties, including Clear, so removing the prompt stops its
		// request.
		TagManager.InlineInstruction.CollectionChanged += (s, e) => { if (TagManager.InlineInstruction.Count == 0) _inlineInstructionTag?.Cancel(); };
	}

	public void Clear(bool focusEditor)
	{
		if (Editor is null) return;
		
		// Layout is refreshed only when a tag was actually removed; the pending history entry is
		// cancelled either way.
		if (TagManager.InlineInstruction.Any())
		{
			TagManager.InlineInstruction?.Clear();
			Editor.UpdateLayout();
		}
		if (focusEditor) Editor.Focus();

		CancelEntryForHistory();
	}
	
	/// <summary>Show prompt</summary>
	public async void Show(QueryEditor editor, bool restore, bool forErrors, string? initialMessage = null, bool externalMode = false)
	{
		// If the current tag is still shown and running, it is refocused rather than replaced.
		if (_inlineInstructionTag is not null && TagManager?.InlineInstruction is not null && TagManager.InlineInstruction.Any() && _inlineInstructionTag.IsRunning)
		{
			FocusTag();
			return;
		}
		
		if (restore)
			await Task.Delay(50);

		Connect(editor);

		// Anchor is the caret with no selection, else the selection start, clamped to the snapshot
		// length.
		var offset = editor.ActiveView.Selection.IsZeroLength ? Editor.CaretOffset : Editor.ActiveView.Selection.FirstOffset;
		if (offset > TextSnapshot.Length)
			offset = Math.Max(0, TextSnapshot.Length);

		var line = editor.Document.CurrentSnapshot.OffsetToPosition(offset).Line;
		if (line == editor.Document.CurrentSnapshot.Lines.Count - 1)
		{
			if (line > 0)
			{
				line--;
				offset = editor.Document.CurrentSnapshot.Lines[line].EndOffset;
			}
			else
			{
				editor.Document.AppendText(TextChangeTypes.Custom, "\n");
				editor.CaretOffset = offset;
			}
		}
			
		if (restore)
		{
			// A restore needs saved state that still fits the snapshot and an unchanged saved
			// line; otherwise nothing is shown, and when it passes, the saved offset replaces the
			// one computed above.
			if (_lastOffsetLine is not null && _lastOffset <= TextSnapshot.Length && _lastLine < TextSnapshot.Lines.Count)
			{
				if (TextSnapshot.Lines[_lastLine].Text != _lastOffsetLine)
					return;
				
				offset = _lastOffset;
				Editor.ActiveView.Selection.CaretOffset = offset;
			}
			else return;
		}
		
		// A restore keeps the modes of the previous Show; only a fresh Show sets them.
		if (!restore) 
		{
			InErrorHelpMode = forErrors; 
			InExternalMode = externalMode;
		}
		
		if (forErrors)
		{
			// The standard error prompt replaces text that is blank, already standard, or mentions
			// none of "error" (any case), "bug", "fix" or "issue"; the singular form is used when
			// an error lies near the caret line.
			if ((string.IsNullOrWhiteSpace(Text) || Text.Trim() == AIAgent.ErrorHelpText || Text.Trim() == AIAgent.ErrorHelpTextPlural) ||
			    (!Text.Contains("error", StringComparison.OrdinalIgnoreCase) && !Text.Contains("bug") && !Text.Contains("fix") && !Text.Contains("issue")))
				initialMessage = QueryControl.HasErrorForAINearLine(CaretPosition.Line) ? AIAgent.ErrorHelpText : AIAgent.ErrorHelpTextPlural;
		}

		_inlineInstructionTag = new InlineInstructionTag(this);
		_inlineInstructionTag.Key = _inlineInstructionTag; // Must be unique
		if (initialMessage is not null)
			Text = initialMessage;
		// External mode puts the caret at the start of the text; an initial message or error-help
		// mode puts it at the end.
		if (externalMode)
			_inlineInstructionTag.FocusTextAtStart = true;
		else if (initialMessage is not null || InErrorHelpMode)
			_inlineInstructionTag.FocusTextAtEnd = true;
		
		// A zero-length range at the anchor, turned into a version range so the tag follows later
		// snapshots.
		var range = new TextSnapshotRange(TextSnapshot, offset, offset);
		
		var versionRange = range.ToVersionRange(TextRangeTrackingModes.MaintainIncludeAll);
		
		// Removes any earlier tag first, so after the Add the collection holds only this tag.
		Clear(false);
		TagManager.InlineInstruction.Add(new(versionRange, _inlineInstructionTag));
		
		if (restore)
		{
			// Restore reselects the saved selection if it is non-empty and still within the
			// document; the saved fields are not overwritten, so repeated restores reuse the first
			// anchor.
			if (_lastTextRange.Length > 0 && _lastTextRange.LastOffset <= TextSnapshot.Length)
				DispatcherExtensions.RunBackground(() => editor.ActiveView.Selection.TextRange = _lastTextRange);
			
			FocusTag();

			return;
		}
		
		_lastOffset = offset;
		_lastLine = TextSnapshot.OffsetToPosition(offset).Line;
		_lastOffsetLine = TextSnapshot.Lines[_lastLine].Text;
		_lastTextRange = editor.ActiveView.Selection.TextRange;
		
		// Starts a history entry that RegisterEntryForHistory accepts when a run starts and Clear
		// cancels.
		_historian.StartEntry(Text);
		FocusTag();
	}
	
	void FocusTag()
	{
		if (_inlineInstructionTag is null) return;
		// Nothing to focus once the tag has been removed from the collection.
		if (TagManager.InlineInstruction.Any() is false) return;
		
		if (_inlineInstructionTag.UI is { } ui)
			ui.FocusInstruction();
		else
		{
			// Without a UI yet, focus is deferred to AddAdornment, and the anchor is scrolled into
			// view; for multi-line text the view first scrolls up to 7 lines below it, clamped to
			// the last line, to make room.
			_inlineInstructionTag.FocusPending = true;
			
			var pos = Editor.Document.CurrentSnapshot.OffsetToPosition(_lastOffset);
			
			if (Text?.Contains('\n') == true)
			{
				var lastPos = new TextPosition(Math.Min(Editor.Document.CurrentSnapshot.Lines.Count - 1, pos.Line + 7), pos.Character);
				ScrollIntoView(Editor.ActiveView, lastPos);
			}
			
			ScrollIntoView(Editor.ActiveView, pos);
		}
	}

	public void ScrollIntoView(IEditorView view, TextPosition position) => Editor.ActiveView.Scroller.ScrollIntoView(position, true);

	public void UpdateControls() => _inlineInstructionTag?.UI?.UpdateControls();
	
	#endregion
	
	
	public static readonly ModelSelectorDefault ModelSelectorDefault = new ChatModelSelectorDefault();
}

/// <summary>
/// Holds one prompt's run state and reply, reserves space above its line through the spacer
/// margins, and owns the cancellation of its request.
/// </summary>
class InlineInstructionTag : INotifyPropertyChanged, IIntraLineSpacerTag
{
	public readonly	InlineInstructionManager Manager;
	
	public InlineInstructionTag(InlineInstructionManager manager)
	{
		Manager = manager;
		// Space reserved above the line starts at MinMargin.
		TopMargin = MinMargin;
	}
	
	public event PropertyChangedEventHandler PropertyChanged;

	void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

	
	/// <summary>
	/// Read on each call from the current line height, e.g. 16 px lines give 32.
	/// </summary>
	public double MinMargin => Editor.ActiveView.DefaultLineHeight * 2;

	/// <summary>For focusing on panel after adornment is created.</summary>
	public bool FocusPending, FocusTextAtStart, FocusTextAtEnd;

	public QueryEditor Editor => Manager.Editor;

	public AIAgent AIInlineContext { get; private set; }

	/// <summary>
	/// Changing IsRunning refreshes the UI's controls but raises no PropertyChanged.
	/// </summary>
	bool _isRunning;
	public bool IsRunning
	{
		get => _isRunning;
		private set
		{
			if (_isRunning == value) return;
			_isRunning = value;
			UI?.UpdateControls();
		}
	}
	
	/// <summary>
	/// Replaced by Cancel after it fires, so the next run gets an uncancelled token while the
	/// cancelled run keeps its own.
	/// </summary>
	CancellationTokenSource _cancelTokenSource = new CancellationTokenSource();
			
	string _progressActions;
	public string ProgressSteps { get => _progressActions; set { if (_progressActions == value) return; _progressActions = value; OnPropertyChanged(nameof(ProgressSteps)); } }

	int _charsReceived;
	public int CharsReceived { get => _charsReceived; set { if (_charsReceived == value) return; _charsReceived = value; OnPropertyChanged(nameof(CharsReceived)); } }

	string _reply;
	public string Reply { get => _reply;
		set
		{
			if (_reply == value) return;
			var prev = _reply;
			_reply = value;
			// Controls refresh only when the reply switches between blank and non-blank; any
			// non-null reply schedules a remeasure.
			if (string.IsNullOrWhiteSpace(prev) != string.IsNullOrWhiteSpace(value))
				UI?.UpdateControls();
			OnPropertyChanged(nameof(Reply));
			if (value is not null) RemeasureAfterDelay();
		}
	}
	
	bool _hasThinking;
	public bool HasThinking { get => _hasThinking; set { if (_hasThinking == value) return; _hasThinking = value; OnPropertyChanged(nameof(HasThinking)); } }

	// IIntraLineSpacerTag
	public double TopMargin { get; set; }
	public double BottomMargin { get; set; }
	public object Key { get; set; }
	
	internal InlineInstructionUI UI;
	
	public async void StartBSync()
	{
		// A blank prompt does nothing, and a missing model shows an error instead of running.
		if (string.IsNullOrWhiteSpace(Manager.Text))
			return;

		if (Manager.ModelSelectorProps.SelectedModel is null)
		{
			MBox.ShowError("Please select a model in the dropdown.");
			return;
		}

		// The prompt is saved to history before the IsRunning check, so it is recorded even when a
		// run is already in progress.
		Manager.RegisterEntryForHistory();
		
		Manager.QueryControl.AutoSwitchToFromProgramMode(includeCodeFileIfEditing: false, sqlIfSqlEditor: true);
		if (IsRunning) return;
		IsRunning = true;
		Manager.QueryControl.SetThinkingText("");
		
		await RunCoreBSync();
		
		// Called whenever RunCoreBSync returns, whether the run produced changes, a reply, an
		// error or was cancelled.
		Manager.QueryControl.NotifyInlineAIComplete();
	}
	
	async Task RunCoreBSync()
	{
		// Per-run display state is reset before the agent starts.
		CharsReceived = 0;
		ProgressSteps = "";
		Reply = null;
		HasThinking = false;
		// The token is captured now, so a later Cancel that swaps the source still affects this
		// run.
		var token = _cancelTokenSource.Token;
		
		// The thinking log opens with a line naming the model ID, followed by " Effort:" and the
		// effort only when there is one.
		var _thinkingText = new StringBuilder($"Model: {Manager.ModelSelectorProps.SelectedModel.ID}{Manager.ModelSelectorProps.EffortDescription.PrefixWithIfNotEmpty(" Effort:")}" + "\n");
		
		// The debug log is built only on a dev machine; elsewhere the agent gets null.
		var log = LogCore.DevMachine
			? new AILog((key, value) => Manager.QueryControl.ShowDebugHtml(Util.ToHtmlString(true, true, Util.WithHeading(value, key)), true))
			: null;

		// Selection bounds are null for a zero-length selection; code length is the trivia-free
		// length when Services exists, else the trimmed text length.
		var context = AIInlineContext = new AIAgent(Manager.ModelSelectorProps, Manager.Text, Manager.Editor.Document.CurrentSnapshot,
			Manager.Editor.CaretOffset,
			Manager.Editor.ActiveView.Selection.IsZeroLength ? null : Manager.Editor.ActiveView.Selection.FirstOffset,
			Manager.Editor.ActiveView.Selection.IsZeroLength ? null : Manager.Editor.ActiveView.Selection.LastOffset,
			InlineInstructionStaticDefaults.IncludeDataContext,
			InlineInstructionStaticDefaults.WriteUnitTests,
			Manager.QueryControl.Query,
			Manager.QueryControl.HasMainMethod(),
			Manager.Editor.Services?.GetTriviaFreeLength() ?? Manager.Editor.Document.CurrentSnapshot.GetText().Trim().Length,
			Manager.QueryControl.GetAllErrorOffsetAndTextForAi(),
			new Progress<AIAgent.MessageProgress>(s =>
			{
				// Progress<T> invokes this callback on the synchronization context current when it
				// was constructed.
				CharsReceived += s.NewCharCount;

				if (!string.IsNullOrEmpty(s.ThinkingText))
				{
					_thinkingText.Append(s.ThinkingText);

					// On the first thinking chunk, if ToggleReasoningPanel has a shortcut, the
					// thinking placeholder in ProgressSteps is replaced by a hint naming that
					// shortcut; HasThinking then blocks repeats.
					if (!HasThinking && AllCommands.ToggleReasoningPanel.InputGestures.Any())
						ProgressSteps = (ProgressSteps.Replace(AIInlineContext.ThinkingText, "").Trim() +
						                 "\n" + AllCommands.ToggleReasoningPanel.InputGestures.GetDisplayString()).Trim() +
						                 " to show reasoning";

					HasThinking = true;

					Manager.QueryControl.SetThinkingText(_thinkingText.ToString());
				}

				if (!string.IsNullOrEmpty(s.NewStep))
				{
					// Each new step drops the thinking and responding placeholders and is appended
					// on its own line; the thinking log records it in angle brackets on a fresh
					// line.
					ProgressSteps = (ProgressSteps.Replace(AIInlineContext.ThinkingText, "")
						.Replace(AIInlineContext.RespondingText, "").Trim() + "\r\n" + s.NewStep).Trim();

					if (_thinkingText.Length > 0 && _thinkingText[^1] is not '\n')
						_thinkingText.Append("\n");

					_thinkingText.Append("<" + s.NewStep + ">\n");

					Manager.QueryControl.SetThinkingText(_thinkingText.ToString());
				}
			}), token, log);

		var result = await context.GetResponseBSync().OnCancellation(null);

		// A cancelled run leaves IsRunning alone, since a newer run may now own it.
		if (token.IsCancellationRequested) return;

		IsRunning = false;

		if (result is null) return; // Cancelled


		// Three outcomes: an error is shown in a message box, a plain message becomes the reply,
		// and code output is applied below.
		if (result.If(out var error, out var success))
		{
			MBox.ShowError(error.Message);
		}
		else if (success.If(out var responseMessage, out var diffsOrNewCode))
		{
			Reply = responseMessage;
		}
		else
		{
			Manager.QueryControl.WhitelistDownloadedNuGets(context.DownloadedNuGets);
			
			// Compared with the value after the change to decide whether the mode switch should
			// include the code file.
			var hadMainMethodBefore = Manager.QueryControl.HasMainMethod();

			var snapshot = Manager.Editor.Document.CurrentSnapshot;
			var promoteToChat = () => Manager.QueryControl.PromoteToChat(context);
			var source = snapshot.GetText();
			if (diffsOrNewCode.If(out var newCode, out var diffs))
			{
				// A read-only document gets the new code as a fenced block in the reply instead of
				// an edit.
				if (Manager.Editor.Document.IsReadOnly)
				{
					Reply = newCode.Explanation;
					if (newCode?.Code is not null)
						Reply = Reply.SuffixWithIfNotEmpty("\n\n") + "```\n" + newCode.Code.TrimEnd() + "\n```";
					
				}
				else if (newCode?.Code is not null)
				{
					// An empty document receives the whole new code as one diff at offset 0;
					// otherwise a unified diff of the trimmed old and new text is applied.
					if (string.IsNullOrWhiteSpace(source))
						Manager.ChangesPanel.AddDiff(Manager.Editor, 0, 0, newCode.Code, true, null, annotation: newCode.Explanation, promoteToChat: promoteToChat);
					else
					{
						var patch = DiffUtil.CompareText(source.TrimEnd(), newCode.Code.TrimEnd());
						Manager.ChangesPanel.ApplyUnifiedDiff(Manager.Editor, patch, true, new BatchKey(), null, newCode.Explanation, promoteToChat);
					}
				}
				else if (!string.IsNullOrEmpty(newCode?.Explanation))
					Reply = newCode.Explanation;
			}
			else
			{
				if (Manager.Editor.Document.IsReadOnly)
				{
					// A read-only document shows only the first raw diff.
					Reply = diffs.Explanation.SuffixWithIfNotEmpty("\n\n") + "```diff\n" + diffs.RawDiffs.FirstOrDefault() + "\n```";
					return;
				}
				else
				{
					// Invalid diffs end the run without applying anything or setting the revert,
					// chat or mode state below.
					if (Manager.ChangesPanel.ValidateUnifiedDiffs(Manager.Editor, [diffs.Patch]) is false) return;
					var batchKey = new BatchKey();
					Manager.ChangesPanel.ApplyUnifiedDiff(Manager.Editor, diffs.Patch, true, batchKey, null, diffs.Explanation, promoteToChat);
				}
			}
			
			// After a change, reverting it restores the prompt, and the discussion action promotes
			// this agent's context to chat.
			Manager.ChangesPanel.RestoreInlineInstructionOnRevert = true;
			Manager.ChangesPanel.DiscussionAction = promoteToChat;

			var hasMainMethodNow = Manager.QueryControl.HasMainMethod();
			
			// A script kind chosen by the agent is set on the query before the mode switch.
			if (context.TargetScriptKind is { } tk)
				Manager.QueryControl.Query.QueryKind = tk;

			Manager.QueryControl.AutoSwitchToFromProgramMode(includeCodeFileIfEditing: hadMainMethodBefore != hasMainMethodNow, sqlIfSqlEditor: false); // If Main method removed or added, switch mode

			await context.ApplyCodeFixesBSync(Manager.Editor);
		}
	}
	
	public void Cancel()
	{
		// Does nothing when idle; IsRunning is cleared here because a cancelled run returns
		// without touching it.
		if (!IsRunning) return;
		IsRunning = false;
		
		_cancelTokenSource.Cancel();
		_cancelTokenSource = new();
	}
	
	async void RemeasureAfterDelay()
	{
		// Waits 50 ms before remeasuring, and skips it if the UI is missing or not loaded.
		await Task.Delay(50);
		if (UI?.IsLoaded != true) return;
		UI.InvalidateMeasure();
	}
}
