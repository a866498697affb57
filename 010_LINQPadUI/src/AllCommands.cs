/*
 * Builds the application's command catalogue and the keyboard shortcut tables around it. Factory
 * helpers (ForGlobal, ForMain, ForScript, ForEditor, ForNone, External, Submenu) create or adopt
 * each command, add it to its menu group and record it in the global list, and editor-bound ones
 * also go in the editor list. InitCore runs once on first access to CommandsByName, All,
 * AllCentral or AllCentralNonEditor. It merges those lists with editor commands, appends the
 * recent-file entries, snapshots default gestures, then applies platform remapping and the user's
 * custom bindings. ResetAllGestures replays that last part from the snapshot, and
 * GetAllGlobalBindings builds the window bindings and checks for clashing shortcuts.
 */
using LINQPad.SumTypes;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using QuaneniaSoftware.Windows;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor;
using LINQPad.IO;
using LINQPad.UI;
using LINQPad.UI.Dialogs;

namespace LINQPad.UI;

#pragma warning disable CA2211, CS0419

internal static partial class AllCommands
{
	/// <summary>
	/// Holds icons for commands adopted through External, which have no Icon property of their own;
	/// OnThemeChanged reloads these entries by image name.
	/// </summary>
	public static readonly Dictionary<ICommand, ImageSource> SpecialImageLookup = [];
	public static readonly HashSet<ICommand> SpecialSeparatorLookup = [];
	
	/// <summary>
	/// Filled together by InitCore; a non-null _allCommandsArray is the marker that initialisation
	/// has already run.
	/// </summary>
	static RoutedUICommand [] _allCommandsArray, _allCentralArray, _allCentralNonEditorArray;
	/// <summary>
	/// Snapshot of each command's gestures, taken before TweakCommands and custom bindings change
	/// them, so ResetAllGestures can restore it. It stays null until InitCore has run, and the
	/// DefaultCommandGestures property does not trigger InitCore.
	/// </summary>
	static Dictionary<RoutedUICommand, InputGesture []> _defaultCommandGestures;
	
	public static Dictionary<string, RoutedUICommand> _commandsByName;
	
	/// <summary>
	/// Each of these accessors forces the one-time InitCore before returning its array or
	/// dictionary, so callers never see them unset.
	/// </summary>
	public static Dictionary<string, RoutedUICommand> CommandsByName
		=> InitCore().AndReturn(_commandsByName);

	public static RoutedUICommand [] All
		=> InitCore().AndReturn(_allCommandsArray);

	public static RoutedUICommand [] AllCentral
		=> InitCore().AndReturn(_allCentralArray);

	public static RoutedUICommand [] AllCentralNonEditor
		=> InitCore().AndReturn(_allCentralNonEditorArray);

	public static Dictionary<RoutedUICommand, InputGesture []> DefaultCommandGestures
		=> _defaultCommandGestures;
	
	/// <summary>
	/// Cached index from key and modifiers to the non-editor commands bound to them. A command with
	/// two key gestures appears under both keys, and several commands can share a key.
	/// ResetAllGestures clears the cache so it is rebuilt from the current gestures.
	/// </summary>
	static ILookup <(Key, ModifierKeys), RoutedUICommand> _nonEditorCommandsByGesture;
	public static ILookup <(Key, ModifierKeys), RoutedUICommand> NonEditorCommandsByGesture
		=> _nonEditorCommandsByGesture ??= AllCentralNonEditor
			.SelectMany(cmd => cmd.InputGestures.OfType<KeyGesture>(), (cmd, kg) => (Cmd: cmd, KeyGesture: kg))
			.ToLookup (x => (x.KeyGesture.Key, x.KeyGesture.Modifiers), x => x.Cmd);

	/// <summary>
	/// Order matters here. Default gestures are captured after the editor key bindings exist but
	/// before TweakCommands and ReadCustomKeyBindings change them. Name keys from GetName must be
	/// unique, because ToDictionary throws on a duplicate. Returning Nothing lets the properties
	/// chain the call with AndReturn.
	/// </summary>
	static Nothing InitCore()
	{
		if (_allCommandsArray != null) return Nothing.Instance;
	
		// Union drops commands present in both the global and editor sets, and ToArray runs the
		// lazy Create, which also inserts the recent-file menu items.
		_allCommandsArray = Create(_globallyDefinedCommands.Union(GetNonGlobalCommands())).ToArray();
		_allCentralArray = _allCommandsArray
			.Where (c => c is CustomUICommand {HasCentralHandler: true})
			.ToArray();
			
		// Built from the global list rather than the full array, so editor-only commands,
		// recent-file items and non-global editor commands are all left out.
		_allCentralNonEditorArray = _globallyDefinedCommands
			.Where (c => c is CustomUICommand {HasCentralHandler: true})
			.Except (_editorScopedCommands)
			.ToArray();
		
		_commandsByName = _allCommandsArray.ToDictionary(c => c.GetName());

		CustomSyntaxEditor.CreateGlobalKeyBindings();

		_defaultCommandGestures = _allCommandsArray
			.Where (c => c.InputGestures.Any())
			.ToDictionary (c => c, c => c.InputGestures.Cast <InputGesture>().ToArray());
			
		TweakCommands();		
		KeyboardManager.ReadCustomKeyBindings();

		return Nothing.Instance;
	}
	
	public static readonly RoutedUICommand NewScript, NewScriptSameProps, NewFile, Open, Close, CloseAll, CloseAllUnmodified, CloseAllUntitled, Save,
		SaveAs, Clone, Revert, RenameScript, UploadToShare, OpenFileInExplorer, OpenRecentlyUsedFile, OpenMyExtensions, RestartApplication, Exit, ExitAndShelve, SetMyScriptsFolder,
		Undo, Redo, Cut, Copy, CopyNoFormat, CopyMarkdown, Paste, PasteEscapedString, DuplicateLine, SelectAll;

	/// <summary>
	/// Submenu commands for the lower part of the Edit menu.
	/// </summary>
	static readonly SubmenuCommand [] _subEditBottomGroup;

	public static readonly RoutedUICommand Find, Replace, FindNext, FindPrevious, UseSelectionForFind, UseSelectionForReplace, FindNextSelection, FindPreviousSelection, SearchAllScripts, SearchOpenDocuments,
		NavigateBack, NavigateForward, GoToLastEditPosition, GoToLine, GoToMember, GoToMatchingBracket, GoToNextError, GoToNextDiagnostic, GoToErrorInReferencedFile, GoToDefinition, GoToPreviousSymbolReference, GoToNextSymbolReference, GoToPreviousMethod, GoToNextMethod, NavigateToScript,
		CompleteWord, ListMembers, CompleteParameters, QuickInfo, QuickInfo2, ShowCodeFixes, InsertSnippet, SurroundCodeWithSnippet, CreateSnippet, EditSnippet, AIComplete, AIEditorAgent, AIErrorHelp, AIChat,
		SelectAIPanel, ConvertSqlToLinq, AISettings, ApplyAIChanges, CopySelectedCodeToAIWindow, ToggleReasoningPanel, ExecuteSqlToLinqSql, CancelSqlToLinqSql, 
		RenameSymbol, ToggleOutliningExpansion, ToggleTopLevelOutlining, ToggleAllOutlining, CollapseToDefinition,
		ToggleBookmark, GoToNextBookmark, GoToPreviousBookmark, ClearAllBookmarks, SetBookmark1, SetBookmark2, SetBookmark3, SetBookmark4, SetBookmark5, SetBookmark6, SetBookmark7, SetBookmark8, SetBookmark9, GoToBookmark1, GoToBookmark2,
		GoToBookmark3, GoToBookmark4, GoToBookmark5, GoToBookmark6, GoToBookmark7, GoToBookmark8, GoToBookmark9, AddCursorAtNextMatch, MoveLastCursorToNextMatch, 
		RemoveLastCursor, AddCursorsAtAllMatches, MultiCursorHelp, MoveSelectedLinesUp, MoveSelectedLinesDown, SelectWord, BracifyLines, FormatDocument, FormatSelection, 
		ToggleCommentSelection, CommentSelection, UncommentSelection, BuildSelectedCodeWithRoslyn, ExecuteShellCommand, ExecuteBashCommand, ExecuteZshCommand, 
		ToggleFullScreenMode, ToggleHideResults, ToggleHideEditor, ToggleUndockResults, ToggleHideExplorers, ToggleVerticalResultLayout, ToggleResultLayoutAndExplorers, HideErrorPanel, 
		_focus, FocusCodeEditor, FocusResults, FocusSchemaExplorer, FocusScriptTrees, IncreaseEditorTextSize, DecreaseEditorTextSize, 
		SelectPreviousResultsPanel, SelectNextResultsPanel, _resultsOutlining, CollapseResultsToLevel0, CollapseResultsToLevel1, CollapseResultsToLevel2, CollapseResultsToLevel3, CollapseResultsToLevel4, ShowAllResultLevels, 
		ShowAIPanel1, ShowAIPanel2, ShowAIPanel3, ShowAIPanel4, ShowAIPanel5, ShowAIPanel6, ShowAIPanel7, ShowAIPanel8, ShowAIPanel9,
		_subScrollResults, 
		ScrollResultsLeft, ScrollResultsRight, ScrollResultsUp, ScrollResultsDown, ScrollResultsHalfPageUp, ScrollResultsHalfPageDown, ScrollResultsPageUp, ScrollResultsPageDown, ScrollResultsToStart, ScrollResultsToEnd, ToggleAutoScrollResults,
		SelectPreviousTab, SelectNextTab, SelectMostRecentlyUsedTab, SelectLeastRecentlyUsedTab, ListAllTabs, 
		CloseCustomOutputPane, SelectOutputPanel, SelectResultsPanel, SelectLambdaPanel, SelectSqlPanel, SelectILPanel, SelectSyntaxTreePanel, SelectDebugPanel, ToggleDarkTheme, ToggleWordWrap, ToggleShowWhitespace, ToggleShowLineNumbers, 
		PreviousItemInList, NextItemInList, Execute, ExecuteSelection, Cancel, CancelAndKillProcess, CancelAndExecute, ResetAllScripts, TextResults, GridResults, ToggleAutoHeadings, ToggleOptimizations,
		ShowScriptProperties, ShowNuGetPackageManager, ShowNamespaceImports, ToggleExecutionTracking, JumpToExecutionPoint, TriggerGarbageCollection, ReflectScript, AddXunitSupport, RunXunitTests, BenchmarkSelectedCode, AddProgrammaticBenchmarking,
		UseSelectedConnectionInCurrentScript, ToggleMyExtensionsEnabled,
		SetLanguageCSharpExpression, SetLanguageCSharpStatements, SetLanguageCSharpProgram, SetLanguageVBExpression, SetLanguageVBStatements, SetLanguageVBProgram, 
		SetLanguageSql, SetLanguageFSharpExpression, SetLanguageFSharpProgram,
		ExecuteMain1, ExecuteMain2, ExecuteMain3, ExecuteMain4, ExecuteMain5, ExecuteMain6, ExecuteMain7, ExecuteMain8, ExecuteMain9,
		RestoreNuGetDependencies, Break, ExecuteWithoutDebugger, StepInto, StepOver, StepOut, StepAllThreadsInto, StepAllThreadsOver, RunToCursor, RunToCursorNoBreakpoints, SetNextStatement, ToggleBreakpoint, ToggleAllBreakpoints, ClearAllBreakpoints, AddSelectedExpressionToWatch, ShowNextStatement, ToggleUnhandledExceptionBreaking, ToggleFirstChanceExceptionBreaking,
		ShowRegexEvaluator, ShowPasswordManager, ViewAccessTokens, ShowProcessMonitor, AntiVirusTest, ToggleInternalProfiling,
		CustomizeKeyboardShortcuts, ShowSettings, ToggleAutoSaveFiles,
		SearchAllLINQPadFeatures, SearchCommands, SearchHelp, BrowseHelp, ShowWhatsNew, HelpOnCurrentMember, ReflectCurrentMember, ShowCommandLineHelp, 
		ReportBug, MakeSuggestion, CustomerService, LINQPadForum, CSharpInANutshell, ActivatePaidFeatures, ManageActivations, CheckForUpdates, ShowFAQ, ShowAboutDialog, 
		MinimizeApplication,
		RefreshConnection, AddConnection, EditDataInGrid, AddRowToGrid, DeleteRowsFromGrid, SaveChangesToGrid, InsertNullIntoGrid, InsertNewLineIntoGrid, InsertGuidIntoGrid, FaultApplication, FaultApplicationBackground, FaultApplicationterminal;

	public static RoutedUICommand [] BasicCursorMovementCommands;

	public static CommandGroup File, Edit, View, ListNavigation, Script, Debug, Help, DataGrid, Internal, Autocompletion, AI, Refactoring, Outlining, Bookmarks, Schema, Tools, Window;
	
	/// <summary>
	/// Top-level menus are built first because the sub-groups below take them as parents, and
	/// Submenu later adds each sub-group's entry to that parent.
	/// </summary>
	public static class Menus
	{
		public static bool IsNavigateTopLevel => true;

		public static CommandGroup
			App = new CommandGroup("Application", true),
			File = new CommandGroup("File", true),
			Edit = new CommandGroup("Edit", true),
			Navigate = new CommandGroup("Navigate", true),
			View = new CommandGroup("View", true), 
			Script = new CommandGroup("Script", true),
			Debug = new CommandGroup("Debug", true),
			Tools = new CommandGroup("Tools", true),
			AI = new CommandGroup("AI", true),
			Help = new CommandGroup("Help", true);
	
		public static CommandGroup
			EditFind = new CommandGroup("Find", true, Edit),
			EditAdvanced = new CommandGroup("Edit", true, Edit),
			Autocompletion = new CommandGroup("Autocompletion", true, Edit),
			Refactoring = new CommandGroup("Refactoring", true, Edit),
			Outlining = new CommandGroup("Outlining", true, Edit),
			Bookmarks = new CommandGroup("Bookmarks", true, Edit),
			EditMultiCursors = new CommandGroup("Multiple Cursors", true, Edit),
			Focus = new CommandGroup("Focus", true, View),
			ResultsOutlining = new CommandGroup("Results Outlining", true, View),
			ScrollResults = new CommandGroup("Scroll Results from Editor", true, View);
	}
	

	/// <summary>
	/// Every factory method appends here as commands are created; InitCore reads the lists, so
	/// commands created after the first InitCore call are not in All.
	/// </summary>
	static List <RoutedUICommand> _globallyDefinedCommands = [], _editorScopedCommands = [];

	/// <summary>
	/// Lazily yields the given commands, then adds nine recent-file slots to the File menu. The
	/// slots are only added when OpenRecentlyUsedFile is on that menu.
	/// </summary>
	internal static IEnumerable <RoutedUICommand> Create (IEnumerable <RoutedUICommand> commands)
	{
		foreach (var cmd in commands) yield return cmd;

		// The slots are inserted at index, index+1 and so on, so they appear in order just before
		// the OpenRecentlyUsedFile entry. If that entry is at 4, slot 1 lands at 4, slot 2 at 5,
		// and the entry ends up at 13.
		int index = Menus.File.IndexOf(OpenRecentlyUsedFile);
		if (index == -1) yield break;

		// Images are loaded up front because SetMruMenuItem looks icons up in
		// NavigateToWindow.Images.
		LINQPad.UI.Dialogs.NavigateToWindow.PopulateImages();

		for (int i = 0; i < 9; ++i)
		{
			// A for-loop variable is shared by all iterations, so capturing i directly would make
			// every lambda see 9 after the loop. The copy pins each slot to its own index.
			int capturedI = i;

			var navCmd = new CustomUICommand($"Recently used file #{i + 1}", "", File, null, null, true, _ => OpenMru(capturedI), null, cmd => SetMruMenuItem(cmd, capturedI)) 
			{ExcludeFromSearch = true};

			Menus.File.Insert(index + i, navCmd);

			yield return navCmd;
		}
	}
	
	/// <summary>
	/// Refreshes slot index from the MRU list each time the menu is shown. A slot beyond the list's
	/// length is hidden rather than removed.
	/// </summary>
	internal static void SetMruMenuItem(CustomUICommand cmd, int index)
	{
		string [] mru = MRU.QueryNames.GetNames();
		string path = index >= mru.Length ? null : mru[index];

		if (path == null)
		{
			cmd.IsVisible = false;
			return;
		}

		cmd.IsVisible = true;

		// Paths under the default script folder are shown relative to it. For example, with
		// default folder C:\Scripts, the path C:\Scripts\Reports\Sales.linq becomes
		// Reports\Sales.linq once the leading separator is dropped.
		if (!string.IsNullOrWhiteSpace(QueryFolder.DefaultQueryFolder) && path.StartsWithOrdinal(QueryFolder.DefaultQueryFolder, true))
		{
			path = path.Substring(QueryFolder.DefaultQueryFolder.Length);
			if (path.StartsWith("/") || path.StartsWith("\\")) path = path.Substring(1);
		}

		// WPF menu text treats an underscore as an access-key marker, so literal underscores are
		// doubled to show as one.
		string s = PathUtil.EncodeFolder(path).Replace("_", "__");
		s = s.Replace("<Personal>", "<Documents>");

		// Strips the standard script folder prefixes in both token spellings. The replacement is
		// case-insensitive, and Regex.Escape keeps the backslashes literal.
		s = Regex.Replace(s, Regex.Escape("<Documents>\\LINQPad Scripts\\"), "", RegexOptions.IgnoreCase);
		s = Regex.Replace(s, Regex.Escape("<MyDocuments>\\LINQPad Scripts\\"), "", RegexOptions.IgnoreCase);

		s = Regex.Replace(s, Regex.Escape("<Documents>\\LINQPad Queries\\"), "", RegexOptions.IgnoreCase);
		s = Regex.Replace(s, Regex.Escape("<MyDocuments>\\LINQPad Queries\\"), "", RegexOptions.IgnoreCase);

		// Only paths with more than five separators and over 60 characters are shortened. The
		// lookarounds keep the text through the third separator and from the second-to-last
		// separator on, and replace the middle with an ellipsis; one pass handles backslash paths
		// and the other forward slashes.
		if (s.Count(c => c == '/' || c == '\\') > 5 && s.Length > 60)
		{
			s = Regex.Replace(s, @"(?<=\\.*\\.*\\).*(?=.*\\.*\\)", "...");
			s = Regex.Replace(s, @"(?<=/.*/.*/).*(?=.*/.*/)", "...");
		}

		// Off Mac, the "_1 " to "_9 " prefix makes the digit the menu access key; slot 0 shows as
		// "_1 Reports\Sales.linq".
		cmd.Text = (!GlobalConstants.IsMac ? "_" + (index + 1) + " " : "") + s;

		// The icon is left unchanged when the extension yields no image key.
		string extKey = MyQueries.FileNode.GetImageKeyFromFileExtension(Path.GetExtension(path));

		if (!string.IsNullOrEmpty(extKey))
		{
			cmd.Icon = NavigateToWindow.Images.GetValueOrDefault (extKey);
		}
	}
	
	/// <summary>
	/// Opens the file in MRU slot index. An out-of-range slot does nothing, and a file that no
	/// longer exists is reported and dropped from the MRU list so its slot stops showing.
	/// </summary>
	internal static void OpenMru(int index)
	{
		string [] mru = MRU.QueryNames.GetNames();

		string path = index >= mru.Length ? null : mru[index];

		if (path == null)
			return;

		if (!System.IO.File.Exists(path))
		{
			MBox.Show("That file no longer exists.");
			MRU.QueryNames.Unregister(path);
			return;
		}

		MainForm.Instance.OpenQuery(path);
	}

	
	/// <summary>
	/// Platform names for modifier keys. Command maps to ModifierKeys.Windows, and Option, Alt and
	/// AltOrOption all map to Alt, so gestures can be written in either platform's terms.
	/// </summary>
	static ModifierKeys Shift => ModifierKeys.Shift;
	static ModifierKeys Control => ModifierKeys.Control;
	static ModifierKeys AltOrOption => ModifierKeys.Alt;
	static ModifierKeys WindowsControl => ModifierKeys.Control;
	static ModifierKeys MacControl => ModifierKeys.Control;
	static ModifierKeys Alt => ModifierKeys.Alt;
	static ModifierKeys Option => ModifierKeys.Alt;
	static ModifierKeys Command => ModifierKeys.Windows;
		
	static ModifierKeys AltShift => Alt | Shift;
	static ModifierKeys ControlAlt => Control | Alt;
	
	// Commands assigned to the default primary command modifier:

	public static ModifierKeys Primary => GlobalConstants.IsMac ? Command : Control;

	public static ModifierKeys Secondary => Primary | Shift;
	/// <summary>
	/// On Mac this is Command+Option; elsewhere it is Alt+Shift rather than Primary-based.
	/// </summary>
	public static ModifierKeys Tertiary => GlobalConstants.IsMac ? Command | Option : Alt | Shift;
	public static ModifierKeys FullHouse => Primary | Shift | AltOrOption;
	
	// 'function key' style commands:
	
	public static ModifierKeys FKMod1 => Shift;
	/// <summary>
	/// Modifiers for function-key style shortcuts. The combined forms below are bitwise unions, so
	/// FKMod12 is Shift plus Primary, for example Shift+Control on Windows.
	/// </summary>
	public static ModifierKeys FKMod2 => Primary;
	public static ModifierKeys FKMod3 => AltOrOption;
	public static ModifierKeys FKMod4Mac => MacControl;
		
	public static ModifierKeys FKMod12 => FKMod1 | FKMod2;
	public static ModifierKeys FKMod13 => FKMod1 | FKMod3;
	public static ModifierKeys FKMod14 => FKMod1 | FKMod4Mac;
	public static ModifierKeys FKMod23 => FKMod2 | FKMod3;
	
	/// <summary>
	/// On Mac, results scrolling uses Control+Command; elsewhere it uses Alt alone.
	/// </summary>
	static ModifierKeys ResultsScrollMod => GlobalConstants.IsMac ? MacControl | Command : Alt;
	static ModifierKeys AcceleratorMod => XPConfig.AcceleratorModifiers;

	/// <summary>
	/// Digit shortcuts use Control when the keyboard settings allow Control+digit, and otherwise
	/// the configured accelerator modifiers.
	/// </summary>
	public static ModifierKeys DigitAccelerator => KeyboardManager.AllowControlDigitShortcuts ? Control : AcceleratorMod;
		
	
	static KeyGestureEx KeyGesture (Key key, ModifierKeys modifierKeys = ModifierKeys.None)
		=> new KeyGestureEx (key, modifierKeys);
	
	/// <summary>
	/// Flattens several gesture specifications of any supported form into one array.
	/// </summary>
	static InputGesture [] Multi (params Either <Key, (Key, ModifierKeys), IEnumerable <(Key, ModifierKeys)>, InputGesture, InputGesture []> [] inputParams)
		=> inputParams.SelectMany (ToInputGestureArray).ToArray();

	/// <summary>
	/// On Unix hosts the specification becomes null, which ToInputGestureArray turns into a null
	/// gesture array; MacOnly is the reverse.
	/// </summary>
	static Either <Key, (Key, ModifierKeys), IEnumerable <(Key, ModifierKeys)>, InputGesture, InputGesture []> WindowsOnly (Either <Key, (Key, ModifierKeys), IEnumerable <(Key, ModifierKeys)>, InputGesture, InputGesture []> inputParams)
		=> GlobalConstants.IsUnix ? null : inputParams;

	static Either <Key, (Key, ModifierKeys), IEnumerable <(Key, ModifierKeys)>, InputGesture, InputGesture []> MacOnly (Either <Key, (Key, ModifierKeys), IEnumerable <(Key, ModifierKeys)>, InputGesture, InputGesture []> inputParams)
		=> GlobalConstants.IsUnix ? inputParams : null;
	
	/// <summary>
	/// Editor command whose action runs only when MainForm.Instance.ShowLicensee is true. Otherwise
	/// it calls ActivateAutocompletion instead. Nothing happens when there is no main form.
	/// </summary>
	static CustomUICommand ForEditorPro (CommandGroup group, string text, ImageSource image, Either <Key, (Key, ModifierKeys), IEnumerable <(Key, ModifierKeys)>, InputGesture, InputGesture []> gestures, Action <QueryControl> execute = null,
		Func <QueryControl, bool> canExecute = null, Action <QueryControl, CustomUICommand> onMenuShow = null, [CallerMemberName] string name = null)
	{
		return
			ForEditor (group, text, image, gestures, qc => 
			{
				if (MainForm.Instance == null) return;

				if (!MainForm.Instance.ShowLicensee)
					MainForm.Instance.ActivateAutocompletion();

				else
					execute(qc);
				
			}, canExecute, onMenuShow, name);
	}


	static CustomUICommand ForEditor (CommandGroup group, string text, Either <Key, (Key, ModifierKeys), IEnumerable <(Key, ModifierKeys)>, InputGesture, InputGesture []> gestures, Action <QueryControl> execute = null,
									  Func <QueryControl, bool> canExecute = null, Action <QueryControl, CustomUICommand> onMenuShow = null, [CallerMemberName] string name = null)
		=> ForEditor (group, text, null, gestures, execute, canExecute, onMenuShow, name);
	
	
	/// <summary>
	/// Wraps a script command so it acts only when the query control's editor has focus. CanExecute
	/// is false without focus, and otherwise defaults to true. Recording the command in
	/// _editorScopedCommands keeps it out of AllCentralNonEditor and the non-editor gesture lookup.
	/// </summary>
	static CustomUICommand ForEditor (CommandGroup group, string text, ImageSource image, Either <Key, (Key, ModifierKeys), IEnumerable <(Key, ModifierKeys)>, InputGesture, InputGesture []> gestures, Action <QueryControl> execute = null,
									  Func <QueryControl, bool> canExecute = null, Action <QueryControl, CustomUICommand> onMenuShow = null, [CallerMemberName] string name = null)
	{
		var cmd = ForScript (group, text, image, gestures, qc =>
		{
			if (qc.IsEditorFocused())
				execute?.Invoke(qc);
		}, 
		qc =>
		{
			if (qc.IsEditorFocused()) 
				return canExecute?.Invoke(qc) ?? true;
			else 
				return false;
		}, 
		onMenuShow, name);
		
		_editorScopedCommands.Add (cmd);

		return cmd;
	}

	static CustomUICommand ForScript (CommandGroup group, string text, Either <Key, (Key, ModifierKeys), IEnumerable <(Key, ModifierKeys)>, InputGesture, InputGesture []> gestures, Action <QueryControl> execute,
		Func <QueryControl, bool> canExecute = null, Action <QueryControl, CustomUICommand> onMenuShow = null, [CallerMemberName] string name = null)
		=> ForScript (group, text, null, gestures, execute, canExecute, onMenuShow, name);

	/// <summary>
	/// Routes execute, canExecute and menu-show to the current query control. With no main form or
	/// no open query, execute and onMenuShow do nothing and CanExecute reports false.
	/// </summary>
	static CustomUICommand ForScript (CommandGroup group, string text, ImageSource image, Either <Key, (Key, ModifierKeys), IEnumerable <(Key, ModifierKeys)>, InputGesture, InputGesture []> gestures, Action <QueryControl> execute = null, Func <QueryControl, bool> canExecute = null, Action <QueryControl, CustomUICommand> onMenuShow = null, [CallerMemberName] string name = null)
		=> ForGlobal (group, text, image, gestures,
			() => 
			{
				if (MainForm.Instance?.CurrentQueryControl != null)
					execute?.Invoke(MainForm.Instance.CurrentQueryControl);
			}, 
			() => 
			{
				if (MainForm.Instance?.CurrentQueryControl != null)
					return canExecute?.Invoke(MainForm.Instance.CurrentQueryControl) ?? true;
				else 
					return false;
			}, 
			cmd =>
			{
				if (MainForm.Instance?.CurrentQueryControl != null)
					onMenuShow?.Invoke(MainForm.Instance.CurrentQueryControl, cmd);
			}, name);
	
	/// <summary>
	/// Passing null on when canExecute is null makes ForGlobal's default apply, so the command is
	/// always enabled. Otherwise it is disabled while there is no main form.
	/// </summary>
	static CustomUICommand ForMain (CommandGroup group, string text, ImageSource image, Either <Key, (Key, ModifierKeys), IEnumerable <(Key, ModifierKeys)>, InputGesture, InputGesture []> gestures, Action <MainForm> execute = null, Func <MainForm, bool> canExecute = null, Action <MainForm, CustomUICommand> onMenuShow = null, [CallerMemberName] string name = null)
		=> ForGlobal (group, text, image, gestures, 
			() => 
			{
				if (MainForm.Instance != null)
					execute?.Invoke(MainForm.Instance);
			}, 
			
			canExecute == null ? null :
			() => MainForm.Instance != null && canExecute(MainForm.Instance),

			cmd =>
			{
				if (MainForm.Instance != null)
					onMenuShow?.Invoke(MainForm.Instance, cmd);
			}, name);

	
	/// <summary>
	/// Every other factory ends here. It converts the gestures, creates the command with its
	/// CallerMemberName-derived name, adds it to its menu group and to the global list. A missing
	/// canExecute makes CanExecute true.
	/// </summary>
	static CustomUICommand ForGlobal (CommandGroup group, string text, ImageSource image, Either <Key, (Key, ModifierKeys), IEnumerable <(Key, ModifierKeys)>, InputGesture, InputGesture []> gestures, Action execute = null, 
		Func <bool> canExecute = null, Action <CustomUICommand> onMenuShow = null, [CallerMemberName] string name = null)
	{
		var actualGestures = ToInputGestureArray (gestures);

		var c = new CustomUICommand(name, text, group, image, actualGestures, group.OnMenu, 
			_ => execute?.Invoke(), 
			args => args.CanExecute = canExecute?.Invoke() ?? true, onMenuShow);

		group.Add (c);

		_globallyDefinedCommands.Add (c);
			
		return c;
	}
	
	/// <summary>
	/// Registers a command with no execute, can-execute or menu handlers; it takes part in menus
	/// and gestures only.
	/// </summary>
	static CustomUICommand ForNone (CommandGroup group, string text, ImageSource image, Either <Key, (Key, ModifierKeys), IEnumerable <(Key, ModifierKeys)>, InputGesture, InputGesture []> gestures, [CallerMemberName] string name = null)
	{
		var actualGestures = ToInputGestureArray (gestures);
		var c = new CustomUICommand(name, text, group, image, actualGestures, group.OnMenu, null, null, null);
		
		group.Add (c);

		_globallyDefinedCommands.Add (c);

		return c;
	}
	
	/// <summary>
	/// The child group must have a Parent; the submenu entry is added to that parent group, not to
	/// the child.
	/// </summary>
	static SubmenuCommand Submenu (string text, CommandGroup child)
	{
		var cmd = new SubmenuCommand(text, child);
		child.Parent.Add (cmd);
		return cmd;
	}
	
	/// <summary>
	/// Adopts an existing routed command instead of creating one. It overwrites its text, and
	/// replaces its gestures only when a non-null gesture set is given, so null keeps the built-in
	/// shortcuts. The image goes in SpecialImageLookup because RoutedUICommand has no icon.
	/// </summary>
	static RoutedUICommand External (CommandGroup group, RoutedUICommand inner, string text, ImageSource image, Either <Key, (Key, ModifierKeys), IEnumerable <(Key, ModifierKeys)>, InputGesture, InputGesture []> gestures)
	{
		var actualGestures = ToInputGestureArray (gestures);

		inner.Text = text;

		if (actualGestures != null)
		{
			inner.InputGestures.Clear();
			inner.InputGestures.AddRange (actualGestures);
		}

		if (image != null)
			SpecialImageLookup[inner] = image;

		group.Add (inner);

		_globallyDefinedCommands.Add (inner);

		return inner;
	}

	/// <summary>
	/// Each Match folds one alternative into a later one until an InputGesture array remains. A
	/// bare key becomes (key, None) and tuples become KeyGestureEx instances, so Key.F5 yields one
	/// F5 gesture with no modifiers. A null specification returns null.
	/// </summary>
	public static InputGesture[] ToInputGestureArray (Either<Key, (Key, ModifierKeys), IEnumerable<(Key, ModifierKeys)>, InputGesture, InputGesture[]> gestures)
		=> gestures?.Match(key => (key, ModifierKeys.None))
				    .Match(tuple => tuple.ArrayOfOne().AsEnumerable())
					.Match(gesture => gesture.Array(false))
				  	.Match(tuples => tuples.Select (tuple => (InputGesture) KeyGesture (tuple.Item1, tuple.Item2)).ToArray());

	/// <summary>
	/// Two-step shortcut: Primary plus key1, followed by key2.
	/// </summary>
	public static ChordGesture Chord (Key key1, Key key2) => new ChordGesture(Primary, key1, key2);
	
	public static ChordGesture ControlChord (Key key1, Key key2) => new ChordGesture(Control, key1, key2);

	/// <summary>
	/// Commands sharing a key gesture with another central command; it is set by
	/// CheckForDuplicateKeys on the first GetAllGlobalBindings call.
	/// </summary>
	public static IList <RoutedUICommand> DuplicateGestureCommands {get; private set;}

	static CommandBinding [] _allGlobalBindings;
		
	/// <summary>
	/// Built once and cached, and the clash checks run only on that first build. Commands whose
	/// GetGlobalBinding returns null get no binding.
	/// </summary>
	public static CommandBinding [] GetAllGlobalBindings()
	{
		if (_allGlobalBindings != null) return _allGlobalBindings;

		_allGlobalBindings = AllCentral
			.OfType<CustomUICommand>()
			.Select (c => c.GetGlobalBinding())
			.Where (b => b != null)
			.ToArray();

		CheckForDissonantChords();
		CheckForDuplicateKeys();

		return _allGlobalBindings;
	}
	
	/// <summary>
	/// Clears every command's gestures, restores the snapshot from InitCore, and reapplies platform
	/// remapping and the user's custom bindings in the same order as at start-up. It then drops the
	/// cached gesture lookup and tells each query control that shortcuts changed.
	/// </summary>
	public static void ResetAllGestures()
	{
		foreach (var cmd in All) cmd.InputGestures.Clear();
		foreach (var pair in _defaultCommandGestures) pair.Key.InputGestures.AddRange (pair.Value);

		TweakCommands();
		KeyboardManager.ReadCustomKeyBindings();
		_nonEditorCommandsByGesture = null;
		
		foreach (var qc in MainForm.Instance.GetQueryControlsWithCache())
			qc.NotifyKeyboardShortcutsChanged();
	}


	/// <summary>
	/// Development machines only: reports commands whose plain key gesture equals the first step of
	/// some chord, so the same keystroke both triggers a command and starts a chord.
	/// </summary>
	static void CheckForDissonantChords()
	{
		if (!LogCore.DevMachine) return;

		var chordStarts = All
			.OfType<CustomUICommand>()
			.SelectMany (cmd => cmd.InputGestures.OfType<ChordGesture>().Select (c => c.Gestures.First()))
			.Select (cmd => (cmd.Key, cmd.Modifiers))
			.Distinct()
			.ToArray();

		var chordPrepInConflict = All.OfType<RoutedUICommand>()
			.Select (cmd => (cmd, clashKeys: cmd.InputGestures.OfType<KeyGesture>().Where (k => chordStarts.Contains ((k.Key, k.Modifiers))).ToArray()))
			.Where (a => a.clashKeys.Any())
			.Select (a => (a.cmd, a.clashKeys))
			.ToArray ();
		
		if (chordPrepInConflict.Any())
			MBox.Show("Keyboard shortcut chord clashes:\n\n   " + string.Join("\n   ", chordPrepInConflict.Select (c => c.Item1.Text + " " + c.Item2.First().GetDisplayStringForCulture (CultureInfo.CurrentCulture))));
	}

	/// <summary>
	/// Groups key gestures of central commands by key and modifiers; any group with more than one
	/// command is a clash. For example, two commands both on Control+K both land in
	/// DuplicateGestureCommands. ListAllTabs and SearchOpenDocuments are exempt.
	/// </summary>
	static void CheckForDuplicateKeys()
	{
		var dupes =
			from cmd in AllCentral.Where (cmd => cmd != ListAllTabs && cmd != SearchOpenDocuments).OfType <RoutedUICommand>()
			from g in cmd.InputGestures.OfType<KeyGesture>()
			select (g.Key, g.Modifiers, cmd);

		var tmp = from x in dupes
			group x by new { x.Key, x.Modifiers }
			into g
			where g.Count() > 1
			select g;

		DuplicateGestureCommands = tmp.SelectMany (g => from x in g select x.cmd).ToList();

		// DuplicateGestureCommands is filled on every machine, while the message box is for
		// development machines only.
		if (!LogCore.DevMachine) return;

		// Clashes on digits 1 to 9, Return and A are left out of the report.
		var strs = tmp.Where (cmd =>
		{
			var k = cmd.Key.Key;
			return k < Key.D1 || k > Key.D9;
		}).Where (cmd => cmd.Key.Key != Key.Return && cmd.Key.Key != Key.A).Select (g => g.Key.Modifiers
			+ " " + g.Key.Key + ": " + string.Join (", ", 
			                                        from x in g 
			                                        select (x.cmd is IEditAction ? "editor." : "") + (string.IsNullOrEmpty (x.cmd.Name) ? x.cmd.Text : x.cmd.Name)))
			.ToArray();

		if (strs.Any())
			MBox.Show("Keyboard shortcut clashes:\n\n   " + string.Join("\n   ", strs));
	}



	/// <summary>
	/// Runs at start-up and on every reset. It clears built-in Print, PrintPreview and Find
	/// shortcuts and copies editor movement shortcuts onto the matching WPF editing commands. Under
	/// the Control or Option remapping settings, it also moves Command-based defaults to those
	/// modifiers.
	/// </summary>
	static void TweakCommands()
	{
		ApplicationCommands.Print.InputGestures.Clear();
		ApplicationCommands.PrintPreview.InputGestures.Clear();
		ApplicationCommands.Find.InputGestures.Clear();
		
		// EditorCommands has additional shortcuts for some of these, so add them in:
		
		EditingCommands.MoveToLineStart.InputGestures.AddRange (EditorCommands.MoveToLineStart.InputGestures);
		EditingCommands.MoveToLineEnd.InputGestures.AddRange (EditorCommands.MoveToLineEnd.InputGestures);
		EditingCommands.MoveLeftByWord.InputGestures.AddRange (EditorCommands.MoveToPreviousWord.InputGestures);
		EditingCommands.MoveRightByWord.InputGestures.AddRange (EditorCommands.MoveToNextWord.InputGestures);
		EditingCommands.SelectToLineStart.InputGestures.AddRange (EditorCommands.SelectToLineStart.InputGestures);
		EditingCommands.SelectToLineEnd.InputGestures.AddRange (EditorCommands.SelectToLineEnd.InputGestures);
		EditingCommands.SelectLeftByWord.InputGestures.AddRange (EditorCommands.SelectToPreviousWord.InputGestures);
		EditingCommands.SelectRightByWord.InputGestures.AddRange (EditorCommands.SelectToNextWord.InputGestures);
		EditingCommands.MoveToDocumentStart.InputGestures.AddRange (EditorCommands.MoveToDocumentStart.InputGestures);
		EditingCommands.MoveToDocumentEnd.InputGestures.AddRange (EditorCommands.MoveToDocumentEnd.InputGestures);
		EditingCommands.SelectToDocumentStart.InputGestures.AddRange (EditorCommands.SelectToDocumentStart.InputGestures);
		EditingCommands.SelectToDocumentEnd.InputGestures.AddRange (EditorCommands.SelectToDocumentEnd.InputGestures);
		
		// Index of default key gestures to the commands owning them. It is built from the
		// snapshot, so Remove and Reassign calls consult defaults, not the gestures as they are
		// being changed.
		var defaultLookup = _defaultCommandGestures
			.SelectMany (pair => pair.Value.OfType <KeyGesture>(), (pair, gesture) => (gesture, pair.Key))
			.ToLookup (x => (x.gesture.Key, x.gesture.Modifiers), x => x.Key);

		if (KeyboardManager.MapControlKeyToWindowsCommands)
		{
			// With Control remapping, the default Control+B, E, M and K gestures are removed from
			// whichever commands had them.
			RemoveDefaultGesture (Key.B, ModifierKeys.Control, ref defaultLookup);
			RemoveDefaultGesture (Key.E, ModifierKeys.Control, ref defaultLookup);
			RemoveDefaultGesture (Key.M, ModifierKeys.Control, ref defaultLookup);
			RemoveDefaultGesture (Key.K, ModifierKeys.Control, ref defaultLookup);
		}

		if (KeyboardManager.MapControlKeyToWindowsCommands || KeyboardManager.MapOptionKeyToWindowsCommands)
		{
			// Considers each default gesture that includes Command. Command alone with a reserved
			// letter replaces other owners. Command+Shift with a letter or Backspace, and any
			// Command gesture on F1 to F12, plus, minus, quote, a digit or Backspace, are added
			// only where the new key is free in the defaults.
			foreach (var commandGestures in _defaultCommandGestures)
			foreach (var gesture in commandGestures.Value.OfType<KeyGesture>())
				if ((gesture.Modifiers & Command) != 0)
				{
					bool noModifier = gesture.Modifiers == Command;
					bool shift = (gesture.Modifiers == (Command | Shift));
					bool reservedLetter = noModifier && IsReservedCommandLetter (gesture.Key);

					if (reservedLetter ||
					    shift && gesture.Key is >= Key.A and <= Key.Z or Key.Back ||
					    gesture.Key is 
						    >= Key.F1 and <= Key.F12 or 
						    Key.OemPlus or Key.OemMinus or Key.OemQuotes or 
						    >= Key.D0 and <= Key.D9 or 
						    Key.Back)
					{
						// XOR drops Command, then Control is ORed in (^ binds tighter than |).
						// Command+S becomes Control+S, and Command+Shift+K becomes
						// Control+Shift+K. Gestures that already contain Control are skipped.
						if (KeyboardManager.MapControlKeyToWindowsCommands)
							if (!((gesture.Modifiers | Control) == gesture.Modifiers))
								ReassignGesture (commandGestures.Key, gesture.Key, gesture.Modifiers ^ Command | Control, reservedLetter, ref defaultLookup);

						if (KeyboardManager.MapOptionKeyToWindowsCommands)
							if (!((gesture.Modifiers | Option) == gesture.Modifiers))
								ReassignGesture (commandGestures.Key, gesture.Key, gesture.Modifiers ^ Command | Option, reservedLetter, ref defaultLookup);
					}
				}

			if (KeyboardManager.MapControlKeyToWindowsCommands)
			{
				// Under Control remapping these editor commands lose all their shortcuts, and the
				// fixed Control gestures below take over the letters L, R and Y.
				EditorCommands.SelectLeft.InputGestures.Clear();
				EditorCommands.DeleteToLineEnd.InputGestures.Clear();

				ReassignGesture (EditorCommands.CutLineToClipboard, Key.L, Control, true, ref defaultLookup);
				ReassignGesture (ToggleHideResults, Key.R, Control, true, ref defaultLookup);

				ReassignGesture (Redo, Key.Y, Control, true, ref defaultLookup);
			}

			if (KeyboardManager.MapOptionKeyToWindowsCommands)
			{
				ReassignGesture (Redo,		Key.Y, Option, true, ref defaultLookup);
				ReassignGesture (GoToLine,	Key.G, Option, true, ref defaultLookup);
				ReassignGesture (ToggleHideResults,	Key.R, Option, true, ref defaultLookup);
				
				ReassignGesture (SearchAllLINQPadFeatures,	Key.Q, Option, true, ref defaultLookup);
				ReassignGesture (NavigateToScript,	Key.OemComma, Option, true, ref defaultLookup);
			}
		
			
			// Adds Shift plus Control or Option with digits 1 to 9 to set bookmarks. Control wins
			// when both remapping settings are on.
			var shiftControlOrShiftOption = (KeyboardManager.MapControlKeyToWindowsCommands ? Shift | Control : Shift | Option);
		
			SetBookmark1.InputGestures.Add (new KeyGestureEx (Key.D1, shiftControlOrShiftOption));
			SetBookmark2.InputGestures.Add (new KeyGestureEx (Key.D2, shiftControlOrShiftOption));
			SetBookmark3.InputGestures.Add (new KeyGestureEx (Key.D3, shiftControlOrShiftOption));
			SetBookmark4.InputGestures.Add (new KeyGestureEx (Key.D4, shiftControlOrShiftOption));
			SetBookmark5.InputGestures.Add (new KeyGestureEx (Key.D5, shiftControlOrShiftOption));
			SetBookmark6.InputGestures.Add (new KeyGestureEx (Key.D6, shiftControlOrShiftOption));
			SetBookmark7.InputGestures.Add (new KeyGestureEx (Key.D7, shiftControlOrShiftOption));
			SetBookmark8.InputGestures.Add (new KeyGestureEx (Key.D8, shiftControlOrShiftOption));
			SetBookmark9.InputGestures.Add (new KeyGestureEx (Key.D9, shiftControlOrShiftOption));
		}
	}

	/// <summary>
	/// The letters here make TweakCommands take the Command+letter shortcut away from any command
	/// already holding the remapped key.
	/// </summary>
	internal static bool IsReservedCommandLetter (Key key)
	{
		switch (key)
		{
			case Key.A:
			case Key.C:
			case Key.D:
			case Key.F:
			case Key.I:
			case Key.J:
			case Key.N:
			case Key.O:
			case Key.P:
			case Key.S:
			case Key.U:
			case Key.V:
			case Key.W:
			case Key.X:
			case Key.Z:
				return true;
		}
		
		return false;
	}

	/// <summary>
	/// Editor commands that have a shortcut, plus the syntax editor's usable commands, minus those
	/// it shadows.
	/// </summary>
	internal static IEnumerable<RoutedUICommand> GetNonGlobalCommands()
	{
		return EditorCommands.GetAll().OfType <RoutedUICommand>()
			.Where (c => c.InputGestures.Any())
			.Union (CustomSyntaxEditor.GetUsableCommands())
			.Except (CustomSyntaxEditor.GetShadowedCommands());
	}
	


	/// <summary>
	/// Removes the first matching key gesture from every command that owned (key, mods) by default.
	/// </summary>
	static void RemoveDefaultGesture (Key key, ModifierKeys mods, ref ILookup<(Key, ModifierKeys), RoutedUICommand> lookup)
	{
		foreach (var cmd in lookup [(key, mods)])
			cmd.InputGestures.Remove (cmd.InputGestures.OfType <KeyGesture> ().First (g => g.Key == key && g.Modifiers == mods));
	}

	/// <summary>
	/// With replaceExisting, every default owner of the gesture loses it and destination gains it.
	/// Without it, any existing default owner makes the call return and destination gets nothing.
	/// With no owner, destination simply gains the gesture.
	/// </summary>
	static void ReassignGesture (RoutedUICommand destination, Key key, ModifierKeys mods, bool replaceExisting, ref ILookup<(Key, ModifierKeys), RoutedUICommand> lookup)
	{
		foreach (var cmd in lookup [(key, mods)])
			if (replaceExisting)
				cmd.InputGestures.Remove (cmd.InputGestures.OfType <KeyGesture> ().First (g => g.Key == key && g.Modifiers == mods));
			else
				return;

		destination.InputGestures.Add (new KeyGestureEx (key, mods));
	}

	/// <summary>
	/// Reloads each command icon, and each icon in SpecialImageLookup, by the name stored on the
	/// old image, so it picks up the current theme. Images without a name are left as they are.
	/// </summary>
	public static void OnThemeChanged()
	{
		foreach (var cmd in All.OfType<RoutedUICommand>())
		{
			if (cmd is CustomUICommand { Icon: { } ico } && ico.GetValue (FrameworkElement.NameProperty) is string { Length: > 0 } iconName)
			{
				((CustomUICommand) cmd).Icon = WpfImages.GetImage (iconName);
			}
			else if (SpecialImageLookup.TryGetValue (cmd, out var specialIco) && specialIco?.GetValue (FrameworkElement.NameProperty) is string { Length: > 0 } specialIconName)
				SpecialImageLookup[cmd] = WpfImages.GetImage (specialIconName);
		}
	}
}

#pragma warning restore CA2211, CS0419
