using System.Diagnostics;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor;
using LINQPad.UI.Dialogs;

namespace LINQPad.UI;

/// <summary>
/// The commands that the other files read, each in its menu group, defined before InitCore first
/// runs. A command whose target no built part holds yet is made with ForNone: it has its text and
/// gesture, and stays disabled.
/// </summary>
internal static partial class AllCommands
{
	static AllCommands()
	{
		var M = File = Menus.File;
		NewScript = ForMain (M, "_New Query", null, (Key.N, Primary), mf => mf.NewQuery(), name: nameof (NewScript));
		NewScriptSameProps = ForMain (M, "New Query, Same _Properties", null, (Key.N, Secondary), mf => mf.NewQuery (mf.CurrentQuery), name: nameof (NewScriptSameProps));
		Open = ForMain (M, "_Open...", null, (Key.O, Primary), OpenQueryFiles, name: nameof (Open));
		Clone = ForScript (M, "Clo_ne Query", null, null, qc => MainForm.Instance.NewQuery (qc.Query, qc.Query.Source), name: nameof (Clone));
		Close = ForScript (M, "_Close", null, Multi ((Key.F4, Primary), (Key.W, Primary)), qc => MainForm.Instance.CloseQuery (qc), name: nameof (Close)).Separate();
		CloseAll = ForMain (M, "Close _All", null, (Key.F4, Secondary), mf => mf.CloseAll(), name: nameof (CloseAll));
		CloseAllUnmodified = ForMain (M, "Close All _Unmodified", null, null,
			mf => mf.CloseAll (mf.GetQueryControlsWithCache().Where (qc => qc.IsModified).Select (qc => qc.Query).ToArray()), name: nameof (CloseAllUnmodified));
		CloseAllUntitled = ForMain (M, "Close All Un_titled", null, null,
			mf => mf.CloseAll (mf.GetQueryControlsWithCache().Where (qc => qc.Query.FilePath != null).Select (qc => qc.Query).ToArray()), name: nameof (CloseAllUntitled));
		Save = ForScript (M, "_Save", null, (Key.S, Primary), qc => qc.Save(), name: nameof (Save)).Separate();
		SaveAs = ForScript (M, "Save _As...", null, (Key.S, Secondary), qc => qc.SaveAs(), name: nameof (SaveAs));
		Revert = ForScript (M, "Re_vert", null, null, qc => qc.Revert(), qc => qc.Query.FilePath != null && qc.IsModified, name: nameof (Revert));
		RenameScript = ForScript (M, "_Rename...", null, null, qc => qc.Rename(), qc => qc.Query.FilePath != null, name: nameof (RenameScript));
		UploadToShare = ForScript (M, "Upload to Share...", null, null, qc => { if (new ShareConfirmationDialog().ShowDialog (true) == true) new ShareUploadWindow (qc.Query, Task.Run (MyExtensionsManager.GetReferencesAndPackages)).ShowDialog (true); }, name: nameof (UploadToShare));
		OpenFileInExplorer = ForScript (M, "Open Containing _Folder", null, null, qc => OpenContainingFolder (qc.Query.FilePath), qc => qc.Query.FilePath != null, name: nameof (OpenFileInExplorer));
		OpenRecentlyUsedFile = ForNone (M, "Recently Used Files", null, null, name: nameof (OpenRecentlyUsedFile)).Separate().AlwaysHide();
		SetMyScriptsFolder = ForMain (M, "Set My Queries _Folder...", null, null, mf => new OptionsWindow (null, "Folders").ShowDialog (true), name: nameof (SetMyScriptsFolder)).Separate();
		AddConnection = ForMain (M, "Add C_onnection...", null, null, mf => { if (ChooseDriverWindow.NewConnection() is { } cx) mf.SchemaTree.AddRepository (cx); }, name: nameof (AddConnection));
		OpenMyExtensions = ForMain (M, "_My Extensions", null, null, mf => mf.OpenQuery (MyExtensionsManager.CreateIfMissing()), name: nameof (OpenMyExtensions));
		RestartApplication = ForMain (M, "Restart", null, null, mf => mf.Restart(), name: nameof (RestartApplication)).Separate();
		Exit = ForMain (M, "E_xit", null, null, mf => mf.Close(), name: nameof (Exit));
		ExitAndShelve = ForNone (M, "Exit and Shelve", null, null, name: nameof (ExitAndShelve));

		M = Menus.Edit;
		Undo = External (M, ApplicationCommands.Undo, "_Undo", null, null);
		Redo = External (M, ApplicationCommands.Redo, "_Redo", null, null);
		Cut = External (M, ApplicationCommands.Cut, "Cu_t", WpfImages.Cut, null).Separate();
		Copy = External (M, ApplicationCommands.Copy, "_Copy", WpfImages.Copy, null);
		Paste = External (M, ApplicationCommands.Paste, "_Paste", WpfImages.Paste, null);
		SelectAll = External (M, ApplicationCommands.SelectAll, "Select _All", null, null);
		MoveSelectedLinesUp = ForEditor (M, "Move Lines Up", (Key.Up, Alt), qc => EditorCommands.MoveSelectedLinesUp.Execute (null, qc.Editor), name: nameof (MoveSelectedLinesUp)).Separate();
		MoveSelectedLinesDown = ForEditor (M, "Move Lines Down", (Key.Down, Alt), qc => EditorCommands.MoveSelectedLinesDown.Execute (null, qc.Editor), name: nameof (MoveSelectedLinesDown));
		ToggleCommentSelection = ForEditor (M, "Toggle Comment", (Key.OemQuestion, Primary), qc => qc.Editor.ToggleCommentSelection(), name: nameof (ToggleCommentSelection)).Separate();
		CommentSelection = ForEditor (M, "Comment Selection", null, qc => EditorCommands.CommentLines.Execute (null, qc.Editor), name: nameof (CommentSelection));
		UncommentSelection = ForEditor (M, "Uncomment Selection", null, qc => EditorCommands.UncommentLines.Execute (null, qc.Editor), name: nameof (UncommentSelection));
		Submenu ("_Find", Menus.EditFind).Separate();
		Submenu ("_Autocompletion", Menus.Autocompletion);
		Submenu ("_Refactoring", Menus.Refactoring);

		M = Menus.Navigate;
		NavigateBack = ForEditor (M, "Navigate _Backward", (Key.OemMinus, Primary), qc => qc.Editor.Navigator.NavigateBack(), qc => qc.Editor.Navigator.CanNavigateBack, name: nameof (NavigateBack));
		GoToNextError = ForEditor (M, "Go to Next _Error", null, qc => qc.Editor.SmartTag.LocateNextDiagnosticBSync (false).ReportErrors(), name: nameof (GoToNextError));
		GoToNextDiagnostic = ForEditor (M, "Go to Next _Diagnostic", null, qc => qc.Editor.SmartTag.LocateNextDiagnosticBSync (true).ReportErrors(), name: nameof (GoToNextDiagnostic));
		NavigateForward = ForEditor (M, "Navigate _Forward", (Key.OemMinus, Secondary), qc => qc.Editor.Navigator.NavigateForward(), qc => qc.Editor.Navigator.CanNavigateForward, name: nameof (NavigateForward));
		GoToLine = ForNone (M, "Go to _Line...", null, (Key.G, Primary), name: nameof (GoToLine));
		NavigateToScript = ForNone (M, "Navigate to _Query...", null, (Key.OemComma, Primary | Shift), name: nameof (NavigateToScript));

		M = Menus.EditFind;
		Find = ForEditor (M, "_Find...", WpfImages.Search, (Key.F, Primary), qc => EditorCommands.Find.Execute (null, qc.Editor), name: nameof (Find));
		Replace = ForEditor (M, "_Replace...", null, (Key.H, Primary), qc => EditorCommands.Replace.Execute (null, qc.Editor), name: nameof (Replace));
		FindNext = ForEditor (M, "Find _Next", Key.F3, qc => EditorCommands.FindNext.Execute (null, qc.Editor), name: nameof (FindNext));
		FindPrevious = ForEditor (M, "Find _Previous", (Key.F3, Shift), qc => EditorCommands.FindPrevious.Execute (null, qc.Editor), name: nameof (FindPrevious));
		FindNextSelection = ForEditor (M, "Find Next Selected", (Key.F3, Primary), qc => EditorCommands.FindNextSelected.Execute (null, qc.Editor), name: nameof (FindNextSelection));
		FindPreviousSelection = ForEditor (M, "Find Previous Selected", (Key.F3, Secondary), qc => EditorCommands.FindPreviousSelected.Execute (null, qc.Editor), name: nameof (FindPreviousSelection));

		M = Menus.Bookmarks;
		SetBookmark1 = ForNone (M, "Set Bookmark 1", null, null, name: nameof (SetBookmark1));
		SetBookmark2 = ForNone (M, "Set Bookmark 2", null, null, name: nameof (SetBookmark2));
		SetBookmark3 = ForNone (M, "Set Bookmark 3", null, null, name: nameof (SetBookmark3));
		SetBookmark4 = ForNone (M, "Set Bookmark 4", null, null, name: nameof (SetBookmark4));
		SetBookmark5 = ForNone (M, "Set Bookmark 5", null, null, name: nameof (SetBookmark5));
		SetBookmark6 = ForNone (M, "Set Bookmark 6", null, null, name: nameof (SetBookmark6));
		SetBookmark7 = ForNone (M, "Set Bookmark 7", null, null, name: nameof (SetBookmark7));
		SetBookmark8 = ForNone (M, "Set Bookmark 8", null, null, name: nameof (SetBookmark8));
		SetBookmark9 = ForNone (M, "Set Bookmark 9", null, null, name: nameof (SetBookmark9));

		M = Menus.Refactoring;
		RenameSymbol = ForEditor (M, "_Rename Symbol", null, qc => qc.Editor.RenameSymbol(), name: nameof (RenameSymbol));
		FormatDocument = ForEditor (M, "Format _Document", null, qc => qc.Editor.FormatCode (0, qc.Editor.DocumentLength), name: nameof (FormatDocument));
		FormatSelection = ForEditor (M, "Format _Selection", null, qc => qc.Editor.FormatCode (qc.Editor.ActiveView.Selection.TextRange.StartOffset, qc.Editor.ActiveView.Selection.TextRange.Length),
			qc => !qc.Editor.ActiveView.Selection.IsZeroLength, name: nameof (FormatSelection));

		// Complete Word, Code Fixes and AI Edit need a paid licence: in the free edition these show the
		// licence message (ForEditorPro) instead of reaching the editor services.
		M = Menus.Autocompletion;
		CompleteWord = ForEditorPro (M, "Complete _Word", null, (Key.Space, Primary), qc => qc.Editor.Services?.ShowMemberListBSync (LINQPad.LanguageServices.MemberListMode.CtrlSpace).ReportErrors(), name: nameof (CompleteWord));
		CompleteParameters = ForNone (M, "Parameter _Info", null, (Key.Space, Secondary), name: nameof (CompleteParameters));
		ShowCodeFixes = ForEditorPro (M, "Show Code _Fixes", null, (Key.OemPeriod, Primary), qc => qc.ActivateSmartTag (false, true), name: nameof (ShowCodeFixes));
		QuickInfo = ForEditor (M, "_Quick Info", null, null, qc => qc.ShowQuickInfo (false), name: nameof (QuickInfo));

		M = Menus.AI;
		AIComplete = ForNone (M, "AI _Complete", null, (Key.OemPeriod, Alt), name: nameof (AIComplete));
		AIEditorAgent = ForEditorPro (M, "AI _Edit...", null, (Key.I, Primary), qc => { if (QueryControl.ValidateAI (false)) qc.StartInlineInstruction(); }, name: nameof (AIEditorAgent));
		// The AI commands check the licence (QueryControl.ValidateAI), which shows its message in the free edition.
		AIChat = ForScript (M, "AI C_hat", null, (Key.I, Secondary), qc => qc.ActivateNewDefaultAiAssistant()?.ChatMessages.Last().FocusText(), name: nameof (AIChat));
		ConvertSqlToLinq = ForScript (M, "Convert _SQL to LINQ...", null, null, qc => { if (QueryControl.ValidateAI (false)) qc.ShowSqlToLinq(); }, name: nameof (ConvertSqlToLinq));
		AISettings = ForMain (M, "AI _Settings...", null, null, mf => new OptionsWindow (null, LINQPad.UI.AI.ProvidersUI.ProvidersPanel.PanelText).ShowDialog (true), name: nameof (AISettings)).Separate();
		AIErrorHelp = ForEditor (M, "Fix Error with AI", null, (Key.E, Tertiary), qc => { if (QueryControl.ValidateAI (false)) qc.StartInlineInstruction (forErrors: true); }, name: nameof (AIErrorHelp));
		SelectAIPanel = ForScript (M, "Show AI Panel", null, null, qc => (qc.ChatPanel ?? qc.ActivateNewDefaultAiAssistant())?.ChatMessages.Last().FocusText(), name: nameof (SelectAIPanel));
		ApplyAIChanges = ForScript (M, "Apply AI Changes", null, null, qc => qc.ChangesPanel.AcceptAll(), qc => qc.HasAIChanges, name: nameof (ApplyAIChanges));
		CopySelectedCodeToAIWindow = ForEditor (M, "Copy Selection to AI Chat", null, null, qc =>
		{
			if ((qc.ChatPanel ?? qc.ActivateNewDefaultAiAssistant())?.ChatMessages.Last() is not { } message) return;
			message.ChatText = (message.ChatText + "\n```\n" + qc.Editor.ActiveView.SelectedText + "\n```\n").TrimStart();
			message.FocusText();
		}, qc => !qc.Editor.ActiveView.Selection.IsZeroLength, name: nameof (CopySelectedCodeToAIWindow));
		ToggleReasoningPanel = ForScript (M, "Show Reasoning", null, (Key.R, Tertiary), qc => qc.ToggleReasoningPanel(), name: nameof (ToggleReasoningPanel));
		ExecuteSqlToLinqSql = ForScript (M, "Run SQL (SQL to LINQ)", null, null, qc => qc.SqlToLinq.ExecuteSql(), qc => qc.SqlToLinq != null, name: nameof (ExecuteSqlToLinqSql));
		CancelSqlToLinqSql = ForScript (M, "Cancel SQL (SQL to LINQ)", null, null, qc => qc.SqlToLinq.CancelSql(), qc => qc.SqlToLinq != null, name: nameof (CancelSqlToLinqSql));

		M = Menus.View;
		ToggleHideExplorers = ForMain (M, "Show _Explorer Trees", null, (Key.T, Secondary), mf => mf.IsExplorerVisible = !mf.IsExplorerVisible,
			onMenuShow: (mf, cmd) => cmd.IsChecked = mf.IsExplorerVisible, name: nameof (ToggleHideExplorers));
		ToggleHideEditor = ForScript (M, "Hide E_ditor", null, (Key.E, Secondary), qc => qc.HideEditor = !qc.HideEditor,
			onMenuShow: (qc, cmd) => cmd.IsChecked = qc.HideEditor, name: nameof (ToggleHideEditor));
		ToggleHideResults = ForScript (M, "Hide _Results", null, (Key.R, Primary), qc => qc.HideResults = !qc.HideResults,
			onMenuShow: (qc, cmd) => cmd.IsChecked = qc.HideResults, name: nameof (ToggleHideResults));
		ToggleWordWrap = ForMain (M, "Word _Wrap", null, (Key.W, Tertiary), mf => mf.SetWrap (!mf.WordWrap),
			onMenuShow: (mf, cmd) => cmd.IsChecked = mf.WordWrap, name: nameof (ToggleWordWrap)).Separate();
		ToggleUndockResults = ForNone (M, "Undock Results", null, (Key.F8, Primary), name: nameof (ToggleUndockResults)).Separate();
		ToggleVerticalResultLayout = ForScript (M, "Arrange Results Vertically", null, (Key.F8, Secondary), qc => qc.VerticalResultLayout = !qc.VerticalResultLayout,
			onMenuShow: (qc, cmd) => cmd.IsChecked = qc.VerticalResultLayout, name: nameof (ToggleVerticalResultLayout));
		HideErrorPanel = ForNone (M, "Hide Error Panel", null, null, name: nameof (HideErrorPanel));
		SelectResultsPanel = ForScript (M, "Results", null, (Key.D1, Tertiary), qc => qc.SelectResultsPanel(), name: nameof (SelectResultsPanel)).Separate();
		SelectOutputPanel = ForScript (M, "Output", null, null, qc => qc.SelectResultsPanel(), name: nameof (SelectOutputPanel));
		SelectLambdaPanel = ForNone (M, "Lambda", null, (Key.D2, Tertiary), name: nameof (SelectLambdaPanel));
		SelectSqlPanel = ForScript (M, "SQL", null, (Key.D3, Tertiary), qc => qc.SelectSqlPanel(), name: nameof (SelectSqlPanel));
		SelectILPanel = ForScript (M, "IL", null, (Key.D4, Tertiary), qc => qc.SelectILPanel(), name: nameof (SelectILPanel));
		SelectSyntaxTreePanel = ForScript (M, "Syntax Tree", null, (Key.D5, Tertiary), qc => qc.SelectSyntaxTreePanel(), name: nameof (SelectSyntaxTreePanel));
		SelectDebugPanel = ForScript (M, "Debugger", null, (Key.D6, Tertiary), qc => qc.SelectDebugPanel(), name: nameof (SelectDebugPanel));
		SelectNextResultsPanel = ForScript (M, "Next Results Panel", null, (Key.PageDown, Tertiary), qc => qc.SelectNextResultsPanel (true), name: nameof (SelectNextResultsPanel));
		SelectPreviousResultsPanel = ForScript (M, "Previous Results Panel", null, (Key.PageUp, Tertiary), qc => qc.SelectNextResultsPanel (false), name: nameof (SelectPreviousResultsPanel));
		Submenu ("Results _Outlining", Menus.ResultsOutlining);
		Submenu ("_Scroll Results", Menus.ScrollResults);
		SelectNextTab = ForMain (M, "Next Tab", null, (Key.Tab, Control), mf => mf.CycleQueries (false), name: nameof (SelectNextTab)).Separate();
		SelectPreviousTab = ForMain (M, "Previous Tab", null, (Key.Tab, Control | Shift), mf => mf.CycleQueries (true), name: nameof (SelectPreviousTab));
		ToggleDarkTheme = ForMain (M, "_Dark Theme", null, null, mf => mf.SetDarkTheme (!ThemerX.IsDark, 0), onMenuShow: (_, cmd) => cmd.IsChecked = ThemerX.IsDark, name: nameof (ToggleDarkTheme));
		Submenu ("_Focus", Menus.Focus);

		M = Menus.Focus;
		FocusCodeEditor = ForScript (M, "Query Editor", null, null, qc => qc.FocusQuery(), name: nameof (FocusCodeEditor));
		FocusSchemaExplorer = ForMain (M, "Connection Explorer", null, null, mf => { mf.IsExplorerVisible = true; mf.SchemaTree.Focus(); }, name: nameof (FocusSchemaExplorer));
		FocusScriptTrees = ForMain (M, "My Queries and Samples", null, null, mf => { mf.IsExplorerVisible = true; mf.MyQueriesSamples.Focus(); }, name: nameof (FocusScriptTrees));

		M = Menus.ResultsOutlining;
		CollapseResultsToLevel0 = ForNone (M, "Collapse to Level 0", null, (Key.D0, FullHouse), name: nameof (CollapseResultsToLevel0));
		CollapseResultsToLevel1 = ForNone (M, "Collapse to Level 1", null, (Key.D1, FullHouse), name: nameof (CollapseResultsToLevel1));
		CollapseResultsToLevel2 = ForNone (M, "Collapse to Level 2", null, (Key.D2, FullHouse), name: nameof (CollapseResultsToLevel2));
		CollapseResultsToLevel3 = ForNone (M, "Collapse to Level 3", null, (Key.D3, FullHouse), name: nameof (CollapseResultsToLevel3));
		CollapseResultsToLevel4 = ForNone (M, "Collapse to Level 4", null, (Key.D4, FullHouse), name: nameof (CollapseResultsToLevel4));
		ShowAllResultLevels = ForNone (M, "Expand All Levels", null, (Key.A, FullHouse), name: nameof (ShowAllResultLevels));

		M = Menus.ScrollResults;
		ScrollResultsToStart = ForScript (M, "Scroll Results to Start", null, (Key.Home, ResultsScrollMod), qc => qc.ScrollResultsToStart(), name: nameof (ScrollResultsToStart));
		ScrollResultsToEnd = ForScript (M, "Scroll Results to End", null, (Key.End, ResultsScrollMod), qc => qc.ScrollOutput (ScrollAmount.Bottom, true, false, false, 1, false), name: nameof (ScrollResultsToEnd));
		ToggleAutoScrollResults = ForNone (M, "Auto-scroll Results", null, null, name: nameof (ToggleAutoScrollResults));

		// A query runs in a query process (QueryControl.Run). Execute runs the selected text when there is a selection,
		// unless the user's options turn that off (then Execute Selection does it).
		M = Menus.Script;
		Execute = ForScript (M, "E_xecute", WpfImages.Play, Multi (Key.F5, (Key.E, Primary)), qc => qc.Run (!UserOptions.Instance.DisableExecuteSelection), qc => !qc.IsRunning, name: nameof (Execute));
		ExecuteSelection = ForScript (M, "Execute _Selection", null, (Key.F5, Shift), qc => qc.Run (true), qc => !qc.IsRunning, name: nameof (ExecuteSelection));
		Cancel = ForScript (M, "_Cancel", WpfImages.Stop, null, qc => qc.Cancel(), qc => qc.IsRunning, name: nameof (Cancel));
		CancelAndKillProcess = ForScript (M, "Cancel All Threads and _Reset", null, (Key.F5, Secondary), qc => qc.CancelAndKillProcess(), name: nameof (CancelAndKillProcess));
		ResetAllScripts = ForMain (M, "Reset All Queries", null, null, mf => { foreach (var qc in mf.GetQueryControlsWithCache()) qc.CancelAndKillProcess(); }, name: nameof (ResetAllScripts));
		ToggleOptimizations = ForMain (M, "Compile with _Optimizations", null, (Key.O, Tertiary), _ => MainForm.OptimizeScripts = !MainForm.OptimizeScripts,
			onMenuShow: (_, cmd) => cmd.IsChecked = MainForm.OptimizeScripts, name: nameof (ToggleOptimizations)).Separate();
		ShowScriptProperties = ForNone (M, "Query _Properties...", null, Key.F4, name: nameof (ShowScriptProperties)).Separate();
		ShowNuGetPackageManager = ForScript (M, "NuGet _Package Manager...", null, null, _ => NugetManagerWindow.ShowStandalone(), name: nameof (ShowNuGetPackageManager));
		UseSelectedConnectionInCurrentScript = ForScript (M, "Use Selected _Connection", null, null, qc => qc.Query.Repository = ((RepositoryNode)MainForm.Instance.SchemaTree.SelectedNode).Repository, _ => MainForm.Instance.SchemaTree.SelectedNode is RepositoryNode, name: nameof (UseSelectedConnectionInCurrentScript));
		SetLanguageCSharpExpression = ForScript (M, "C# E_xpression", null, null, qc => qc.Query.QueryKind = ScriptLanguage.Expression, onMenuShow: (qc, cmd) => cmd.IsChecked = qc.Query.QueryKind == ScriptLanguage.Expression, name: nameof (SetLanguageCSharpExpression)).Separate();
		SetLanguageCSharpStatements = ForScript (M, "C# _Statements", null, null, qc => qc.Query.QueryKind = ScriptLanguage.Statements, onMenuShow: (qc, cmd) => cmd.IsChecked = qc.Query.QueryKind == ScriptLanguage.Statements, name: nameof (SetLanguageCSharpStatements));
		SetLanguageCSharpProgram = ForScript (M, "C# _Program", null, null, qc => qc.Query.QueryKind = ScriptLanguage.Program, onMenuShow: (qc, cmd) => cmd.IsChecked = qc.Query.QueryKind == ScriptLanguage.Program, name: nameof (SetLanguageCSharpProgram));
		SetLanguageVBExpression = ForScript (M, "VB Expression", null, null, qc => qc.Query.QueryKind = ScriptLanguage.VBExpression, onMenuShow: (qc, cmd) => cmd.IsChecked = qc.Query.QueryKind == ScriptLanguage.VBExpression, name: nameof (SetLanguageVBExpression));
		SetLanguageVBStatements = ForScript (M, "VB Statements", null, null, qc => qc.Query.QueryKind = ScriptLanguage.VBStatements, onMenuShow: (qc, cmd) => cmd.IsChecked = qc.Query.QueryKind == ScriptLanguage.VBStatements, name: nameof (SetLanguageVBStatements));
		SetLanguageVBProgram = ForScript (M, "VB Program", null, null, qc => qc.Query.QueryKind = ScriptLanguage.VBProgram, onMenuShow: (qc, cmd) => cmd.IsChecked = qc.Query.QueryKind == ScriptLanguage.VBProgram, name: nameof (SetLanguageVBProgram));
		SetLanguageSql = ForScript (M, "S_QL", null, null, qc => qc.Query.QueryKind = ScriptLanguage.SQL, onMenuShow: (qc, cmd) => cmd.IsChecked = qc.Query.QueryKind == ScriptLanguage.SQL, name: nameof (SetLanguageSql));
		SetLanguageFSharpExpression = ForScript (M, "F# Expression", null, null, qc => qc.Query.QueryKind = ScriptLanguage.FSharpExpression, onMenuShow: (qc, cmd) => cmd.IsChecked = qc.Query.QueryKind == ScriptLanguage.FSharpExpression, name: nameof (SetLanguageFSharpExpression));
		SetLanguageFSharpProgram = ForScript (M, "F# Program", null, null, qc => qc.Query.QueryKind = ScriptLanguage.FSharpProgram, onMenuShow: (qc, cmd) => cmd.IsChecked = qc.Query.QueryKind == ScriptLanguage.FSharpProgram, name: nameof (SetLanguageFSharpProgram));

		// The debugger attaches to the query process when a query with breakpoints runs, or when stepping starts a run.
		M = Menus.Debug;
		ExecuteWithoutDebugger = ForScript (M, "Execute without Debugger", null, (Key.F5, Primary), qc => qc.ExecuteWithoutDebugger(),
			qc => !qc.IsRunning || qc.PausedDebugProcess != null, name: nameof (ExecuteWithoutDebugger));
		StepInto = ForScript (M, "Step _Into", null, Key.F11, qc => qc.Step (true, false), qc => !qc.IsRunning || qc.PausedDebugProcess != null, name: nameof (StepInto));
		StepOver = ForScript (M, "Step _Over", null, Key.F10, qc => qc.Step (false, false), qc => !qc.IsRunning || qc.PausedDebugProcess != null, name: nameof (StepOver));
		StepOut = ForScript (M, "Step Ou_t", null, (Key.F11, Shift), qc => qc.Step (false, true), qc => qc.PausedDebugProcess != null, name: nameof (StepOut));
		ToggleBreakpoint = ForEditor (M, "Toggle _Breakpoint", Key.F9, qc => qc.ToggleBreakpoint(), name: nameof (ToggleBreakpoint)).Separate();

		M = Menus.Tools;
		CustomizeKeyboardShortcuts = ForMain (M, "Customize _Keyboard Shortcuts...", null, null, mf => mf.OpenCustomKeyBindings (false, null), name: nameof (CustomizeKeyboardShortcuts));
		ShowSettings = ForMain (M, "_Settings...", null, (Key.OemComma, Primary), mf => new OptionsWindow().ShowDialog (true), name: nameof (ShowSettings));
		ShowProcessMonitor = ForMain (M, "_Process Monitor", null, null, _ => ProcessMonitorWindow.ShowInstance(), name: nameof (ShowProcessMonitor));

		M = Menus.Help;
		SearchAllLINQPadFeatures = ForNone (M, "Search All Features...", null, (Key.Q, Primary), name: nameof (SearchAllLINQPadFeatures));
		SearchCommands = ForMain (M, "Search _Commands...", null, null, mf => new AllCommandsWindow { Owner = mf }.Show(), name: nameof (SearchCommands));
		CheckForUpdates = ForMain (M, "Check for _Updates...", null, null, _ => new CheckForUpdatesWindow().ShowDialog (true), name: nameof (CheckForUpdates));
		ShowAboutDialog = ForMain (M, "_About LINQPad", null, null, mf => new AboutWindow().ShowDialog (true), name: nameof (ShowAboutDialog));

		// The grids' own commands (add, delete, save, insert …) are bound by each grid (GridClient); editing is for the
		// editions that allow it (GridClient.CanEdit).
		M = DataGrid = new CommandGroup ("Data Grid");
		EditDataInGrid = ForScript (M, "Edit Data", null, null, qc => qc.SelectedGridClient?.EditData(), qc => qc.SelectedGridClient?.CanEdit() == true, name: nameof (EditDataInGrid));
		AddRowToGrid = ForNone (M, "Add Row", null, (Key.Insert, Primary), name: nameof (AddRowToGrid));
		DeleteRowsFromGrid = ForNone (M, "Delete Rows", null, (Key.Delete, Primary), name: nameof (DeleteRowsFromGrid));
		SaveChangesToGrid = ForNone (M, "Save Changes", null, null, name: nameof (SaveChangesToGrid));
		InsertNullIntoGrid = ForNone (M, "Insert Null", null, (Key.D0, Primary), name: nameof (InsertNullIntoGrid));
		InsertNewLineIntoGrid = ForNone (M, "Insert New Line", null, (Key.Enter, Shift), name: nameof (InsertNewLineIntoGrid));
		InsertGuidIntoGrid = ForNone (M, "Insert New Guid", null, (Key.G, Secondary), name: nameof (InsertGuidIntoGrid));

		// Moving through lists (pop-up menus, drop-downs): KeyboardManager reads these gestures.
		M = ListNavigation = new CommandGroup ("List Navigation");
		NextItemInList = ForNone (M, "Next Item in List", null, MacOnly ((Key.N, MacControl)), name: nameof (NextItemInList));
		PreviousItemInList = ForNone (M, "Previous Item in List", null, MacOnly ((Key.P, MacControl)), name: nameof (PreviousItemInList));

		// Test faults: on the UI thread and on a background task they reach the error window; a terminal one ends the program.
		M = Internal = new CommandGroup ("Internal");
		FaultApplication = ForMain (M, "Fault Application", null, null, _ => throw new Exception ("User-initiated test fault"), name: nameof (FaultApplication));
		FaultApplicationBackground = ForMain (M, "Fault Application in Background", null, null, _ => Task.Run (() => throw new Exception ("User-initiated test fault - background")).ReportErrors(), name: nameof (FaultApplicationBackground));
		FaultApplicationterminal = ForMain (M, "Fault Application, Terminal", null, null, _ => throw new TerminalException(), name: nameof (FaultApplicationterminal));
	}

	/// <summary>Asks for query files (from the My Queries folder) and opens each in a tab.</summary>
	static void OpenQueryFiles (MainForm mf)
	{
		var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "LINQPad Queries|*.linq|All files|*.*", Multiselect = true, InitialDirectory = QueryFolder.GetDefaultQueryFolder() };
		if (dlg.ShowDialog (mf) == true)
			foreach (var path in dlg.FileNames) mf.OpenQuery (path);
	}

	static void OpenContainingFolder (string path)
	{
		if (OperatingSystem.IsWindows())
			Process.Start ("explorer.exe", "/select,\"" + path + "\"");
		else
			Process.Start (new ProcessStartInfo (Path.GetDirectoryName (path)) { UseShellExecute = true });
	}
}
