/*
 * A WPF panel where the user types SQL, can test-run it against the current query's connection,
 * and asks an AI agent to convert it to LINQ. The constructor builds the layout (toolbar, SQL
 * editor with a hint overlay, instructions and shape toggle, status and steps area, Convert
 * button) and attaches T-SQL language services to the editor. Run builds a SqlToLinqAgent whose
 * progress callbacks feed the status line, character count, reasoning, steps and draft source into
 * this panel and the QueryControl. On success, the final reply replaces the query source.
 * `_running` and `_cancelSource` govern the conversion, and `_sideChannelRunning` separately
 * governs the SQL test run.
 */
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation;
using LINQPad.UI.AI;
using System.Diagnostics;
using System.Windows.Input;

namespace LINQPad.UI;

internal class SqlToLinqElement : Border
{
	/// <summary>
	/// Handled in OnPreviewKeyDown, so it works only while focus is inside this panel; its display
	/// string is added to the Convert button under the same condition.
	/// </summary>
	private static readonly KeyGesture _runGesture = new(Key.Return, AllCommands.Secondary);
	private static ModelSelectorDefault _modelDefault = new ChatModelSelectorDefault();

	private DockPanel
		panMain;

	private Border
		tbTop, tbBottom;

	private Button
		btnConvert;

	private ToolButton
		btnExecuteSql, btnCancelSql;

	private TextBlock
		tbHint, tbStatus, tbCharsReceived;

	private SqlEditor sqlEditor;
	private TextBox txtUserInstructions;
	private MarkdownViewer txtSteps;
	private ToggleSwitch chkShaped;
	private FrameworkElement panStatus;
	private IModelSelector _modelSelector;

	/// <summary>
	/// Only a real change triggers a layout refresh, which resets the right margin and rebuilds the
	/// Convert button's chevrons.
	/// </summary>
	public bool IsVerticalLayout
	{
		get => _isVerticalLayout;
		set
		{
			if(_isVerticalLayout==value) return;
			_isVerticalLayout = value;
			UpdateVerticalLayout();
		}
	}
	public string Sql
	{
		get => sqlEditor.Text;
		set => sqlEditor.Text = value;
	}

	private ModelSelectorProps _modelProps = new(_modelDefault);
	/// <summary>
	/// Used by both the model selector control and each SqlToLinqAgent, so the model picked in the
	/// toolbar is the one the agent uses.
	/// </summary>
	public ModelSelectorProps ModelSelectorProps { get; } = new(new ChatModelSelectorDefault());

	/// <summary>
	/// `_running` tracks the AI conversion and `_sideChannelRunning` tracks the SQL test run; each
	/// can be active while the other is.
	/// </summary>
	private bool _isVerticalLayout, _running, _sideChannelRunning;
	private CancellationTokenSource _cancelSource;
	private SqlToLinqAgent _agent;
	public readonly QueryControl QueryControl;
	private LINQPad.LanguageServices.EditorServices _editorServices;

	public SqlToLinqElement(QueryControl qc)
	{
		QueryControl = qc;

		this.BindToTheme(BorderBrushProperty, "BorderBrushMainWindow");

		// Providers are refreshed before the selector is created from these props.
		ModelSelectorProps.UpdateProviders();

		_modelSelector = IModelSelector.Create(ModelSelectorProps, true);
		_modelSelector.SetSingleRowLayout(25);

		Child = panMain = new DockPanel().SetMargin(null, .5, null, null).AddChildren(

			tbTop = new Border { Height = 25, BorderThickness = new(1, 1, 1, 0) }
				.BindToTheme(BorderBrushProperty, "BorderBrushMainWindow")
				.SetDock(Dock.Top)
				.AddChildren(
					new DockPanel { LastChildFill = false }.AddChildren(
						btnExecuteSql = new ToolButton($"Execute SQL ({AllCommands.ExecuteSqlToLinqSql.GetGestureString()})", 3.5, WpfImages.Play.ToImage().SetMargin(null, 1, null, -1)) { Height = 20, ToolTip = "Test your SQL" }
							.SetMargin(2, null, null, null)
							.SetDock(Dock.Left)
							.VerticallyCentered(),
						btnCancelSql = new ToolButton("Cancel SQL", 3.5, WpfImages.Stop.ToImage().SetMargin(null, 1, null, -1)) { Height = 20, IsEnabled = false, Opacity = .5, ToolTip = AllCommands.CancelSqlToLinqSql.GetGestureString() }
							.SetMargin(5, null, null, null)
							.SetDock(Dock.Left)
							.VerticallyCentered(),
						_modelSelector.AsFrameworkElement().SetDock(Dock.Right)
						)),
			btnConvert = new Button { Content = "Convert" }
				.SetDock(Dock.Bottom)
				.SetMargin(1, 5, 1, .5)
				.AddClickHandler(_ => Run()),
			new StackPanel().SetDock(Dock.Bottom).SetMargin(1, null, 1, null).AddChildren(
				panStatus = ControlFactory.LeftRight(tbStatus = "".ToTextBlock(true, true, null, true), tbCharsReceived = "".ToTextBlock().BindToTheme(TextBlock.ForegroundProperty, "PurpleTextBrush"), false, false)
					.SetMargin(null, 3, null, null)
					.SetVisible(false),
				txtSteps = new MarkdownViewer { Background = Brushes.Transparent, BorderThickness = new(), VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 130 }
					.SetMargin(null, -1, null, null)
					.SetVisible(false)
					),
			new DockPanel()
				.SetDock(Dock.Bottom)
				.SetMargin(null, 4, null, null)
				.AddChildren(
					chkShaped = new ToggleSwitch { Content = "Emit shaped data".ToTextBlock(true), IsChecked = !UserOptionsLive.Instance.LastSqlToLinqFlatData }.SetDock(Dock.Right).SetMargin(8, null, null, null),
					txtUserInstructions = new TextBox().WithMultilineProps().WithHint("Additional instructions")
					),
			new Grid().AddChildren(
				sqlEditor = new(),
				tbHint = "Enter your SQL here".ToTextBlock().SetMargin(10, 6, null, null).BindToTheme(TextBlock.ForegroundProperty, "GreenTextBrush")
				)
		);

		_modelSelector.AsFrameworkElement().SetValue(TextBlock.FontSizeProperty, ThemerX.DefaultFontSize - 0.5);

		// Must run after btnConvert exists, because it rebuilds that button's content.
		UpdateVerticalLayout();

		btnExecuteSql.Click += async (sender, args) => ExecuteSql();
		btnCancelSql.Click += (sender, args) => CancelSql();
		// The stored option is the inverse of the toggle: flat data means "not shaped".
		chkShaped.IsCheckedChanged += (s, e) => UserOptionsLive.Instance.LastSqlToLinqFlatData = !chkShaped.IsChecked;

		// Lets clicks on the overlaid hint pass through to the editor underneath.
		tbHint.IsHitTestVisible = false;

		// Called with null once to set the hint's initial visibility without sending a text-change
		// notification to editor services, which don't exist yet.
		EditorUpdated(null);
		sqlEditor.DocumentTextChanged += (sender, args) => EditorUpdated(args);

		// Most callbacks are no-ops, so AI completion, bulbs and namespace imports are disabled
		// here; schema providers and dialect come from the query so completion knows the
		// connection's tables.
		_editorServices = LINQPad.LanguageServices.EditorServices.Create(LINQPad.LanguageServices.EditorLanguage.TSQLForCSharp, new LINQPad.LanguageServices.EditorServiceOptions
		{
			Editor = sqlEditor,
			IsStatementsMode = () => false,
			IsProgramMode = () => false,
			IsCsFileMode = () => false,
			IsSourceGenerated = () => false,
			LanguageOptions = qc?.GetLanguageOptions(),
			RuntimeVersion = () => qc?.Query.FrameworkResolver.MajorMinorString,
			GetQueryPath = () => qc?.Query.FilePath,
			ClearNoteBulbIndicator = () => { },
			SetBulbNoteIndicator = (line, newBulbType) => { },
			AddNamespaces = (namespaces) => { },
			StartAutoAICompletion = (options) => { },
			CancelAICompletion = () => { },
			AcceptAICompletion = () => false,
			OutliningCompleted = hasNodes =>
			{
				qc?.NotifyOutliningCompleted(hasNodes);
			},
			UserProgramProvider = (ct, timeout) => null,
			SchemaProvider = qc?.GetSchemaProvider(),
			SupplementarySchemaProvider = qc?.GetSupplementarySchemaProvider,
			GetDatabaseDialect = () => qc.Query?.Repository?.GetDialect(),
		});

		// Intercepted in preview so these gestures open completion and parameter info for this SQL
		// editor.
		sqlEditor.PreviewKeyDown += (s, e) =>
		{
			if(AllCommands.CompleteWord.InputGestures.Matches(e))
			{
                e.Handled = true;

                _editorServices?.ShowMemberListBSync(LINQPad.LanguageServices.MemberListMode.CtrlSpace);
            }
			else if(AllCommands.CompleteParameters.InputGestures.Matches(e))
			{
                e.Handled = true;

                _editorServices?.ShowParamsBSync();
            }
		};

		FocusManager.SetFocusedElement(this, sqlEditor);
	}

	private bool _areSideChannelResultsVisible;
	/// <summary>
	/// Reentry is ignored while a test run is active. A selection longer than five characters runs
	/// alone, so selecting "SELECT" (6) runs just that, while a 3-character selection runs the
	/// whole text. The finally block restores both buttons even if the query throws.
	/// </summary>
	public async void ExecuteSql()
	{
		if(_sideChannelRunning)
			return;

		_sideChannelRunning = true;
		btnExecuteSql.IsEnabled = false;
		btnExecuteSql.Opacity = .5;
		btnCancelSql.IsEnabled = true;
		btnCancelSql.Opacity = 1;

		try
		{
			// Clears the previous result before the new run.
			QueryControl?.SetSideChannelHtmlBSync("");

			var result = await QueryControl?.RunSideChannelSqlQuery(sqlEditor.ActiveView.SelectedText.Length > 5 ? sqlEditor.ActiveView.SelectedText : sqlEditor.Text);
			if(result != null)
				QueryControl?.SetSideChannelHtmlBSync(result);
		}
		finally
		{
			_sideChannelRunning = false;
			btnExecuteSql.IsEnabled = true;
			btnExecuteSql.Opacity = 1;
			btnCancelSql.IsEnabled = false;
			btnCancelSql.Opacity = .5;
		}
	}

	/// <summary>
	/// Does nothing unless a test run is active.
	/// </summary>
	public void CancelSql()
	{
		if(!_sideChannelRunning)
			return;

		QueryControl.CancelSideChannelSqlQuery();
	}

	public void UpdateVerticalLayout(bool areSideChannelResultsVisible = false)
	{
		// The flag is sticky through `|=`: once results have been shown, later calls with false
		// keep it true.
		_areSideChannelResultsVisible |= areSideChannelResultsVisible;
		// The right margin is 6 only in horizontal layout with no test results shown; otherwise it
		// is 0.
		this.SetMargin(null, null, (IsVerticalLayout || _areSideChannelResultsVisible) ? 0 : 6, null);

		UpdateExecuteButton();
	}

	private void UpdateControls()
	{
		UpdateExecuteButton();
	}

	private void UpdateExecuteButton()
	{
		// While running, the button becomes Cancel; Run treats a click then as cancellation.
		if(_running)
			btnConvert.Content = "Cancel".ToTextBlock(false, false, null, true).BindToTheme(TextBlock.ForegroundProperty, "RedTextBrush");
		else
		{
			var keytext = IsKeyboardFocusWithin ? " " + _runGesture.GetDisplayString() : "";
			TextBlock txt;
			btnConvert.Content = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center }.AddChildren(
					IsVerticalLayout
						? null
						: WpfImages.DownChevron.ToImage(9, false).SetMargin(null, 1, 5, null),
				txt = "Convert to LINQ".ToTextBlock(false, false, null, true).AdjustPadding().BindToTheme(TextBlock.ForegroundProperty, "BlueTextBrush").SetMargin(null, null, 5, null)
					.AddChildren(new Run { Text = keytext, FontWeight = FontWeights.Normal }),
					(IsVerticalLayout ? WpfImages.RightChevron : WpfImages.DownChevron).ToImage(9, false).SetMargin(null, 1, null, null)
				);
			txt.FontSize = ThemerX.DefaultFontSize + 1;
		}
	}

	protected override void OnIsKeyboardFocusWithinChanged(DependencyPropertyChangedEventArgs e)
	{
		base.OnIsKeyboardFocusWithinChanged(e);
		// Rebuilds the button so the gesture hint appears or disappears with focus.
		UpdateExecuteButton();
	}

	/// <summary>
	/// Clears `_running` before cancelling, so Run's finally block sees the cancelled token and
	/// leaves "Cancelled" in place. Dispose passes false to skip the UI updates.
	/// </summary>
	public void Cancel(bool updateUI)
	{
		if(!_running)
			return;

		_running = false;
		_cancelSource.Cancel();

		if(updateUI)
		{
			tbStatus.BindToTheme(TextBlock.ForegroundProperty, "RedTextBrush");
			tbStatus.Text = "Cancelled";
			UpdateControls();
		}
	}

	private async void Run()
	{
		// A second Run during a conversion acts as Cancel.
		if(_running)
		{
			Cancel(true);
			return;
		}

		// Only the length check uses this trimmed text; the agent below receives the editor text
		// as it is.
		var sql = sqlEditor.Document.CurrentSnapshot.GetText().Trim();

		if(sql.Length<5)
		{
			MBox.ShowError("Enter SQL to convert into the TextBox");
			return;
		}
		if(GetRepository() == null)
		{
			MBox.ShowError("First, choose a connection using the Schema Explorer or Connection dropdown.");
			return;
		}

		_cancelSource?.Cancel();

		_running = true;
		// Each conversion gets its own source, so Cancel affects only the current run.
		_cancelSource = new CancellationTokenSource();
		var cancelToken = _cancelSource.Token;
		tbStatus.BindToTheme(TextBlock.ForegroundProperty, "GreenTextBrush");
		tbStatus.Text = "Running...";
		panStatus.SetVisible(true);
		txtSteps.Markdown = "";
		UpdateControls();

		var charsReceived = 0;
		var thinkingText = new StringBuilder();
		var steps = new StringBuilder();

		// Appends one markdown line, then yields so the new content is laid out before scrolling
		// to the end.
		async void AddStep(string step)
		{
			bool empty = steps.Length == 0;
			if(!empty) steps.Append("\n");
			steps.Append(step);
			txtSteps.Markdown = steps.ToString();
			txtSteps.SetVisible(true);
			await DispatcherExtensions.YieldBackground();
			txtSteps.ScrollToEnd();
		}
		void UpdateChars(int chars)
		{
			// Keeps a running total: chunks of 120 then 80 show "200 characters received".
			tbCharsReceived.Text = $"{charsReceived += chars} characters received";
		}

		void UpdateThinking(string thinking)
		{
			// The first reasoning chunk adds one step naming the gesture that opens the reasoning
			// panel, but only if that gesture is defined.
			if(thinkingText.Length == 0 && AllCommands.ToggleReasoningPanel.InputGestures.Any())
				AddStep(AllCommands.ToggleReasoningPanel.InputGestures.GetDisplayString() + " to show reasoning");

			thinkingText.Append(thinking);
			QueryControl?.SetThinkingText(thinkingText.ToString());
		}

		void UpdateStatus(string status) => tbStatus.Text = status;
		// Interim drafts from the agent go straight into the query source.
		void UpdateSql(string sql) => QueryControl.ReplaceSourceNondestructively(sql);

		void Debug(string key, object value)
		{
			QueryControl?.ShowDebugHtml(Util.ToHtmlString(true, true, Util.WithHeading(value, key)), true);
		}

		// Each Progress<T> captures the UI synchronization context here, so the agent's reports
		// run these handlers on the UI thread.
		var progress = new SqlToLinqAgent.OperationProgress(
			new Progress<int>(UpdateChars), new Progress<string>(UpdateThinking), new Progress<string>(UpdateStatus), new Progress<string>(AddStep), new Progress<string>(UpdateSql));

		// Debug logging to the query's HTML output is only enabled on a development machine.
		var log = LogCore.DevMachine ? new LINQPad.AI.AILog(Debug) : null;

		var agent = _agent = new SqlToLinqAgent(ModelSelectorProps, sqlEditor.Text, txtUserInstructions.Text.Trim(), chkShaped.IsChecked, GetRepository(), progress, cancelToken, log);

		var isError = false;
		try
		{
			var result = await agent.GetResponseBSync().OnCancellation();
			// A null result or a cancelled token skips all output handling.
			if(result != null && !cancelToken.IsCancellationRequested)
			{
				if(result.If(out var error, out var reply))
				{
					isError = true;
					AddStep(error.Message);
				}
				else
				{
					ProcessOutput(reply, agent.ModelSelectorProps.SelectedModel.Name);

					// The score is optional and is awaited only after the converted code has been
					// placed.
					if(agent.ScoreAsync != null)
					{
						var score = await agent.ScoreAsync.OnCancellation(null);
						if(!cancelToken.IsCancellationRequested && score?.Text != null)
							AddStep(score.Text);
					}

				}

				// Follow-up links are added only when there is at least one step to attach them
				// to.
				if(txtSteps.Document.Blocks.Count > 0)
				{
					AddHyperlinkStep(new Hyperlink(new Run("  Continue Discussion... ") { FontWeight = FontWeights.SemiBold }).AddClickHandler(_ => ContinueDiscussion(false)));
					// The fix link needs a finished score with accuracy or quality below 8; for
					// example, accuracy 9 and quality 7 shows it.
					if(agent.ScoreAsync is { IsCompletedSuccessfully: true, Result: {} score} && (score.accuracy < 8 || score.quality < 8))
						AddHyperlinkStep(new Hyperlink(new Run(" Ask model to fix these issues... ") { FontWeight = FontWeights.SemiBold }).AddClickHandler(_ => ContinueDiscussion(true)));
				}
			}
		}
		finally
		{
			// On cancellation, nothing here runs, because Cancel has already reset `_running` and
			// set the status.
			if(!cancelToken.IsCancellationRequested)
			{
				_running = false;
				tbStatus.Text = isError ? "Error" : "Complete";
				tbStatus.BindToTheme(TextBlock.ForegroundProperty, isError ? "RedTextBrush" : "GreenTextBrush");
				UpdateControls();
			}
		}
	}

	/// <summary>
	/// Appends the link inline to the last block. If that fails, for example because there are no
	/// blocks and Last throws, the link goes in a new paragraph instead.
	/// </summary>
	private void AddHyperlinkStep(Hyperlink h)
	{
		try
		{
			txtSteps.Document.Blocks.Last().AddChildren(h);
		}
		catch
		{
			txtSteps.Document.Blocks.Add(new Paragraph().AddChildren(h));
		}
	}

	private void ProcessOutput(string reply, string modelName)
	{
		// The LINQ runs as the kind (expression or statements) that it compiled as.
		QueryControl.Query.QueryKind = _agent.AssumedScriptKind;
		// The header line records which model produced the draft.
		QueryControl.ReplaceSourceNondestructively($"// SQL to LINQ conversion - final draft ({modelName})" + "\n\n" + reply);
	}

	private Repository GetRepository()
	{
		return QueryControl.Query.Repository;
	}

	internal async void FocusTextBox()
	{
		// Yields first so focus is set after pending dispatcher work has run.
		await DispatcherExtensions.YieldBackground();
		sqlEditor.Focus();
	}

	private void EditorUpdated(QuaneniaSoftware.Windows.Controls.SyntaxEditor.EditorSnapshotChangedEventArgs e)
	{
		var textEntered = sqlEditor.Document.CurrentSnapshot.Length > 0;

		// The hint shows only while the document is empty.
		tbHint.SetVisible(!textEntered);

		// Only real edits are forwarded to editor services; the constructor's null call skips
		// this.
		if(e != null)
			_editorServices?.NotifyTextChangedLate(new LINQPad.LanguageServices.TextChangeInfo(e.OldSnapshot, e.NewSnapshot, e.TextChange.Type, e.TypedText, e.TextChange.Operations));
	}

	/// <summary>
	/// Hands the agent to a chat; the fix variant seeds it with a request to fix the scored issues.
	/// </summary>
	private void ContinueDiscussion(bool fix) => QueryControl?.PromoteToChat(_agent, fix ? "Please fix these issues." : "");

	private bool _ignoreKeyUp;
	protected override void OnPreviewKeyUp(KeyEventArgs e)
	{
		// After the model selector handles an Alt shortcut, the matching Alt key-up is swallowed
		// once.
		if(_ignoreKeyUp && e.Key is Key.LeftAlt or Key.RightAlt)
		{
			e.Handled = true;
			_ignoreKeyUp = false;
		}
		base.OnPreviewKeyUp(e);
	}

	protected override void OnPreviewKeyDown(KeyEventArgs e)
	{
		// The run gesture is ignored during a conversion, so it never cancels; only the button
		// does.
		if(e.Key == _runGesture.Key && KeyboardManager.Modifiers == _runGesture.Modifiers && !_running)
		{
			e.Handled = true;
			Run();
		}
		else if(_modelSelector.HandleShortcutKeys(e))
		{
			_ignoreKeyUp = true;
		}
		base.OnPreviewKeyDown(e);
	}

	public void Dispose()
	{
		// Cancels any conversion without touching the UI, then releases the editor services.
		Cancel(false);
		_editorServices?.Dispose();
	}
}
