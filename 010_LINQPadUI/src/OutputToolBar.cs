/*
 * Builds the toolbar above the output pane. A left WrapPanel holds an arrange popup followed by
 * the panel-selector buttons, and a right StackPanel holds action buttons such as find, zoom,
 * format, export and the layout toggles. Grid and plugin buttons are added at runtime into the
 * left panel just before the lambda button, and each kind is also tracked in its own list so it
 * can be found, selected or cleared later. Previous/next navigation walks the live left-panel
 * children, so the child order set up in the constructor matters to it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Documents;

using LINQPad.UI.RemoteGrid;

using QuaneniaSoftware.Windows.Controls; //PopupButton

namespace LINQPad.UI;

class OutputToolBar : Border, IApplyTheme
{
	/// <summary>
	/// Base height for toolbar items; SetToolElementHeight sizes each element so that its height
	/// plus its vertical margins adds up to this value.
	/// </summary>
	public static double StandardItemLength => GlobalConstants.IsMac ? 21 : 21;
	
	public readonly ContentPresenter UtilityPresenter = new ContentPresenter().SetDock(Dock.Right);  // A local Control used in the output panels
	/// <summary>
	/// Every button in this list is also a child of _left; the add, insert, remove and clear
	/// methods update both together so they stay in step.
	/// </summary>
	readonly List<ToolButton> _pluginWinButtons = []; // A list of the dynamically created Windows buttons
	/// <summary>
	/// Kept in step with _left.Children in the same way as the plugin buttons, so grid buttons can
	/// be looked up without scanning the visual tree.
	/// </summary>
	readonly List<GridButton> _gridButtons = [];

	// We combine these together into a single visual layout tree under _mainDock.
	// These are the two main bits:
	StackPanel _right;
	/// <summary>
	/// Child 0 is btnArrange; the previous/next navigation methods rely on that and never return
	/// index 0.
	/// </summary>
	WrapPanel _left;
	/// <summary>
	/// Only added to the layout when running under XPF, but ApplyTheme always sets its background.
	/// </summary>
	Border _xpfHackBorder;
	DockPanel _mainDock;

	public Control dummyFocusTarget;
		
	public PopupButton btnArrange;
	
	public ToolButton btnResults, btnLambda, btnSql, btnIL, btnSyntaxTree, btnAI, btnDebug, btnFind, btnZoomIn, btnZoomOut;
	public PopupButton btnFormat, btnExport, btnAnalyze;

	public ToolButton btnShowCSharp1, btnShowNativeDisassembly, btnActivateAutocompletion;
	public ToolButton btnHideEditor, btnExpandResults, btnHideResults, btnSplitHorizontally, btnSplitVertically;

	public MenuItem miHideResults, miUndock, miArrangeVertical, miAutoScroll, miScrollStart, miScrollEnd, miKeyboardShortcuts;
	
	public MenuItem miOpenSQLQueryNewTab, miOpenInSSMS;
	
	public MenuItem miExportExcelTables, miExportExcelNoFormat, miExportExcel, miExportMoreOptions,
	                miExportWordNoFormat, miExportWord, miExportHtml;
	
	public MenuItem mi1NestingLevel, mi2NestingLevels, mi3NestingLevels, mi4NestingLevels, miAllNestingLevels;
		
	public MenuItem miResultFormattingPreferences;
	
	/// <summary>
	/// Snapshot of the fixed selector buttons taken in the constructor, before any grid or plugin
	/// button exists, so it never contains dynamic buttons.
	/// </summary>
	readonly ToolButton[] _standardPanelSelectorButtons;
	
	public OutputToolBar()
	{
		var isDark = ThemerX.IsDark;
		
		// The right buttons:
		_right = new StackPanel
						{
					Orientation         = Orientation.Horizontal,
					VerticalAlignment   = VerticalAlignment.Top,
						}.SetDock(Dock.Right);

		// The left (selection) buttons:
		_left = new WrapPanel {Orientation = Orientation.Horizontal};

		//We put this invisible border under the toolbar to cover the bottom (2px) border that will appear
		//when a toolbutton is moused over.
		_xpfHackBorder  = new Border {IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Bottom}.SetDock(Dock.Bottom).SetMargin(bottom: -2);

		// This is our main contents:
		Child = _mainDock = new DockPanel().AddChildren(_right, UtilityPresenter, _left);
		// The bottom-docked border must be added after the other children, or it would not be part
		// of this dock layout.
		if (GlobalConstants.IsXPF)
			_mainDock.AddChildren(_xpfHackBorder);

		// Left panel selector buttons:
		btnArrange = ControlFactory.ToolBarPopupButton(WpfImages.DropArrow.ToImage(false, "WpfImages.DropArrow"), WpfMenuBuilder.CreateDeferred(builder => builder.AddRange(
				AllCommands.ToggleHideResults,
				AllCommands.ToggleHideEditor,
				AllCommands.ToggleUndockResults,
				AllCommands.ToggleVerticalResultLayout)
				.AddSeparator()
				.AddRange(
				AllCommands.ScrollResultsToStart,
				AllCommands.ScrollResultsToEnd)
				.AddSeparator()
				.Add(AllCommands.ToggleAutoScrollResults)
				.AddSeparator()
				.AddRange(
				AllCommands.SelectPreviousResultsPanel,
				AllCommands.SelectNextResultsPanel)), noChevron: true);
		
		// AddLeft returns its argument, which lets the padding be set inline; btnArrange becomes
		// child 0 of _left.
		AddLeft(btnArrange).Padding = new Thickness(2);

		AddLeft(btnResults = new ToolButton("_Results", 3) { IsChecked = true });
		AddLeft(btnLambda = new ToolButton(" λ ", 3));
		AddLeft(btnSql = new ToolButton("S_QL", 3));
		AddLeft(btnIL = new ToolButton(GlobalConstants.IsMac ? "IL" : "IL+Native", 3));
		AddLeft(btnSyntaxTree = new ToolButton("S_yntax", 3));
		// The label depends on what QueryControl.ValidateAI(true) returns while the toolbar is
		// being built; it is not updated later.
		AddLeft(btnAI = new ToolButton(QueryControl.ValidateAI(true) ? "A_I Chat" : "AI", 3));
		AddLeft(btnDebug = new ToolButton("De_bugger", 3));
		
		// One more invisible control
		AddLeft(dummyFocusTarget = new Control());

		// Must run after every selector button above exists, because it sets all of their
		// tooltips.
		NotifyKeyboardShortcutsChanged();

		// Skip(1) drops the first ToolButton child; GetPanelSelectorButtons puts btnResults back
		// at the front with Prepend.
		_standardPanelSelectorButtons = _left.Children.OfType<ToolButton>().Skip(1).ToArray();

		// Right panel buttons:

		btnFind = new (WpfImages.Search.ToImage(false, "WpfImages.Search"), false, 2) { ToolTip = "Find (" + AllCommands.Find.GetGestureString() + ")" };
		// The right StackPanel is horizontal, so buttons appear left to right in the order they
		// are added; the number is the gap to the previous item.
		AddRight(btnFind, 6);
		
		btnZoomOut = new (WpfImages.ZoomOut.ToImage(false, "WpfImages.ZoomOut"), false, 2) { ToolTip = "Zoom out" };
		AddRight(btnZoomOut, 9);

		btnZoomIn = new (WpfImages.ZoomIn.ToImage(false, "WpfImages.ZoomIn"), false, 2) { ToolTip = "Zoom in" };
		AddRight(btnZoomIn);

		btnFormat = ControlFactory.ToolBarPopupButton("Format", new WpfMenuBuilder()
				.AddRange(
				AllCommands.CollapseResultsToLevel0,
				AllCommands.CollapseResultsToLevel1,
				AllCommands.CollapseResultsToLevel2,
				AllCommands.CollapseResultsToLevel3,
				AllCommands.CollapseResultsToLevel4,
				AllCommands.ShowAllResultLevels)
				.AddSeparator()
				.Add(out miResultFormattingPreferences, "Result Formatting Settings...")
				.ToContextMenu());
		AddRight(btnFormat, 5);

		btnExport = ControlFactory.ToolBarPopupButton("Export", new WpfMenuBuilder()
				.Add(out miExportExcelTables, (GlobalConstants.IsMac ? "to spreadsheet via .xlsx" : "to Excel via .xlsx") + " (all tables)", WpfImages.SpreadsheetImage)
				.Add(out miExportExcelNoFormat, "to Excel via HTML (everything)", WpfImages.SpreadsheetImage)
				.Add(out miExportExcel, "to Excel via HTML (everything + formatting)", WpfImages.SpreadsheetImage)
				.Add(out miExportMoreOptions, "to spreadsheet - more options", WpfImages.SpreadsheetImage)
				.AddSeparator()
				.Add(out miExportWord, "to Word", WpfImages.Word.ToImage(false, "WpfImages.Word"))
				.Add(out miExportWordNoFormat, "to Word with formatting", WpfImages.Word.ToImage(false, "WpfImages.Word"))
				.AddSeparator(out var seperator)
				.Add(out miExportHtml, "to HTML", WpfImages.HTMLEndTag.ToImage(false, "WpfImages.HTMLEndTag"))
				.ToContextMenu());
		AddRight(btnExport, 2);

		// On Mac the HTML-to-Excel and Word export items and their separator are hidden, leaving
		// only the .xlsx, more-options and HTML entries.
		if (GlobalConstants.IsMac)
		{
			miExportExcelNoFormat.SetVisible(false);
			miExportExcel.SetVisible(false);
			miExportWord.SetVisible(false);
			miExportWordNoFormat.SetVisible(false);
			seperator.SetVisible(false);
		}

		btnAnalyze = ControlFactory.ToolBarPopupButton("A_nalyze SQL", new WpfMenuBuilder()
				.Add(out miOpenSQLQueryNewTab, "Open as SQL Script in New tab", WpfImages.Open.ToImage(false, "WpfImages.Open"))
				.Add(out miOpenInSSMS, "Open in SQL Management Studio", WpfImages.SSMS.ToImage(false, "WpfImages.SSMS"))
				.ToContextMenu());
		AddRight(btnAnalyze, 2);
		if (GlobalConstants.IsMac)	miOpenInSSMS.SetVisible(false);
		
		btnShowCSharp1 = new ToolButton("Show C# 1", 3);
		AddRight(btnShowCSharp1, 4);

		btnShowNativeDisassembly = new ToolButton("Show Native Disassembly", 3);
		AddRight(btnShowNativeDisassembly, 4);


		btnActivateAutocompletion = new ToolButton("Activate Autocompletion", 3) {FontWeight = FontWeights.Bold};
		AddRight(btnActivateAutocompletion, 2);
		btnActivateAutocompletion.BindToTheme(TextElement.ForegroundProperty, "BlueTextBrush");

		btnSplitVertically = new (WpfImages.SplitScreenVertically.ToImage(16, false, "WpfImages.SplitScreenVertically"), false, 2) { ToolTip = "Split Panels Vertically (" + AllCommands.ToggleVerticalResultLayout.GetGestureString() + ")" };
		AddRight(btnSplitVertically, 4);

		btnSplitHorizontally = new(WpfImages.SplitScreenHorizontally.ToImage(16, false, "WpfImages.SplitScreenHorizontally"), false, 2) { ToolTip = "Split Panels Horizontally (" + AllCommands.ToggleVerticalResultLayout.GetGestureString() + ")" };
		AddRight(btnSplitHorizontally, 4);

		btnHideEditor = new (WpfImages.HideEditor.ToImage(false, "WpfImages.HideEditor"), false, 2);
		AddRight(btnHideEditor, 4);

		btnExpandResults = new (WpfImages.FullScreen.ToImage(false, "WpfImages.FullScreen"), false, 2);
		AddRight(btnExpandResults, 4);

		btnHideResults = new (WpfImages.Close.ToImage(false, "WpfImages.Close"), false, 0) { ToolTip = "Hide Results (" + AllCommands.ToggleHideResults.GetGestureString() + ")" };
		AddRight(btnHideResults, 4);

		// Called last so that every child button already exists and gets themed.
		ApplyTheme(true);
	}

	/// <summary>
	/// Gives the element the standard height and a right-hand gap, then appends it to the left
	/// panel.
	/// </summary>
	T AddLeft<T>(T element, int rightMargin = 0) where T : FrameworkElement
	{
		element.VerticalAlignment = VerticalAlignment.Stretch;
		SetToolElementHeight(element);
		element.SetMargin(right: rightMargin);
		_left.AddChildren(element);
		return element;
	}

	/// <summary>
	/// Gives the element the standard height and passes the margin as SetMargin's first argument,
	/// which by its name is the left gap, then appends it to the right panel.
	/// </summary>
	T AddRight<T>(T element, int leftMargin = 0) where T : FrameworkElement
	{
		element.VerticalAlignment = VerticalAlignment.Stretch;
		SetToolElementHeight(element);
		element.SetMargin(leftMargin);
		_right.AddChildren(element);
		return element;
	}

	/// <summary>
	/// Three cases that keep each element's outer height at StandardItemLength. If
	/// TextBottomMarginAdjustment were 2, a popup would get height 19 plus a bottom margin of 2,
	/// and a text ToolButton would get height 19, margins of 1 and 1, and a bottom padding of 4.
	/// Image buttons take the full height with no vertical margin.
	/// </summary>
	void SetToolElementHeight(FrameworkElement element)
	{
		if (element is PopupButton)
		{
			element.Height = StandardItemLength - ThemerX.TextBottomMarginAdjustment;
			element.SetMargin(top: 0, bottom: ThemerX.TextBottomMarginAdjustment);
		}
		else if (element is ToolButton tb && tb.Text is not null)
		{
			element.Height = StandardItemLength - 2;
			element.SetMargin(top: 1, bottom: 1);
			tb.Padding = new Thickness(2, 0, 2, ThemerX.TextBottomMarginAdjustment * 2);
		}
		else
		{
			element.Height = StandardItemLength;
			element.SetMargin(top: 0, bottom: 0);
		}
	}

	/// <summary>
	/// Raised at the end of ApplyTheme, after all child buttons have been rethemed.
	/// </summary>
	event Action ThemeApplied;

	public void ApplyTheme(bool init)
	{
		_xpfHackBorder.Background = ThemerX.AmbientBackgroundBrush;
	
		Padding = ThemerX.TabletMode ?
			new Thickness(0, 3, 4, 3) :
			new Thickness(0, 2, 4, 2);
		
		// Iterates the live children, so grid and plugin buttons added at runtime are themed too,
		// as long as they implement IApplyTheme.
		foreach (var t in _left.Children.OfType<IApplyTheme>().Concat(_right.Children.OfType<IApplyTheme>()))
			t.ApplyTheme(init);

		ThemeApplied?.Invoke();
	}

	/// <summary>
	/// Rebuilds each selector tooltip from the command's current input gestures, so call it again
	/// whenever key bindings change. In data-grid mode the Results button's tooltip names the
	/// Output panel and that command's shortcut instead.
	/// </summary>
	public void NotifyKeyboardShortcutsChanged(bool dataGridMode = false)
	{
		var b = btnResults;
		b.ToolTip = $"Select {(dataGridMode ? "Output" : "Results")} Panel ({(dataGridMode ? AllCommands.SelectOutputPanel : AllCommands.SelectResultsPanel).InputGestures.GetDisplayString()})";
		btnLambda.ToolTip = "See Fluent Syntax translation (" + AllCommands.SelectLambdaPanel.InputGestures.GetDisplayString() + ")";
		btnSql.ToolTip = "See SQL translation (" + AllCommands.SelectSqlPanel.InputGestures.GetDisplayString() + ")";
		btnIL.ToolTip = "See Intermediate Language translation (" + AllCommands.SelectILPanel.InputGestures.GetDisplayString() + ")";
		btnSyntaxTree.ToolTip = "See Roslyn Syntax Tree (" + AllCommands.SelectSyntaxTreePanel.InputGestures.GetDisplayString() + ")";
		btnAI.ToolTip = "Show AI Panel (" + AllCommands.SelectAIPanel.InputGestures.GetDisplayString() + ")";
		btnDebug.ToolTip = "Show Debugger Panel (" + AllCommands.SelectDebugPanel.InputGestures.GetDisplayString() + ")";
	}
	
#region Button collections
	/// <summary>
	/// Describes a change of the selected panel by giving the previously selected button and the
	/// newly selected one.
	/// </summary>
	public class PanelChangedEventArgs : EventArgs
	{
		public ToolButton OldButton;
		public ToolButton NewButton;
	}


	/// <summary>
	/// With includePlugins the live children are read, so grid and plugin buttons appear in their
	/// on-screen positions; otherwise only the constructor snapshot is used. btnResults is always
	/// first and is never filtered by visibleOnly.
	/// </summary>
	public IEnumerable<ToolButton> GetPanelSelectorButtons(bool includePlugins, bool visibleOnly)
	{
		var baseEntries = includePlugins ?
			_left.Children.OfType<ToolButton>().Skip(1) :
			_standardPanelSelectorButtons.AsEnumerable();

		if (visibleOnly)
			baseEntries = baseEntries.Where(b => b.Visible);

		return baseEntries.Prepend(btnResults);
	}

	public ToolButton GetSelectedPanelButton()
	{
		// Returns null when no visible selector button is checked.
		return GetPanelSelectorButtons(true, true).FirstOrDefault(b => b.IsChecked);
	}

	public ToolButton GetPreviousOutputButton(ToolButton button, bool wrap)
	{
		// Returns null for a button that is not in the left panel.
		var i = _left.Children.IndexOf(button);
		if (i < 0) return null;

		for (i--;; i--)
		{
			// Reaching index 0, the arrange button, either stops the search or jumps to the last
			// child. Clearing wrap means a second arrival at 0 returns null, so the loop ends even
			// when no visible button exists.
			if (i == 0)
			{
				if (!wrap) return null;
				wrap = false;
				i = _left.Children.Count - 1;
			}

			// Skips non-ToolButton children such as dummyFocusTarget and hidden buttons.
			if (_left.Children[i] is not ToolButton currentButton || !currentButton.IsVisible) continue;
			return currentButton;
		}
	}
	public ToolButton GetNextOutputButton(ToolButton button, bool wrap)
	{
		var i = _left.Children.IndexOf(button);
		if (i < 0) return null;

		for (i++;; i++)
		{
			// Wrapping restarts at index 1, just past the arrange button. For example, moving next
			// from Debugger passes dummyFocusTarget, reaches Count and wraps to Results.
			if (i == _left.Children.Count)
			{
				if (!wrap) return null;
				wrap = false;
				i = 1;
			}

			if (_left.Children[i] is not ToolButton currentButton || !currentButton.IsVisible) continue;
			return currentButton;
		}
	}	

	public IEnumerable<GridButton> AllGridButtons => _gridButtons;
	public bool HasGridButtons => _gridButtons.Any();

	/// <summary>
	/// Matches by reference to the client object, not by equality.
	/// </summary>
	public GridButton FindGridButton(GridClient gridClient) => _gridButtons.FirstOrDefault(b => ReferenceEquals(b.GridClient, gridClient));

	public GridButton FindGridButton(int? objectID) => _gridButtons.FirstOrDefault(b => b.GridClient.DataSource.GridServer.ObjectID == objectID);

	public bool IsGridSelected() => _gridButtons.Any(b => b.IsChecked);

	public GridButton GetSelectedGridButton() => _gridButtons.FirstOrDefault(b => b.IsChecked);

	public void AddGridButton(GridButton button)
	{
		SetToolElementHeight(button);
		_gridButtons.Add(button);
		// Inserting before btnLambda places the new button after btnResults and after every grid
		// or plugin button added earlier, so the dynamic buttons keep the order in which they were
		// added.
		_left.Children.Insert(_left.Children.IndexOf(btnLambda), button);
	}

	public void InsertGridButtonAfterCurrent(GridButton button)
	{
		SetToolElementHeight(button);

		var selectedButton = GetSelectedPanelButton();
		// A position after the current one is used only when a grid button is selected; otherwise,
		// or when nothing is selected, the button goes to the end of the dynamic group.
		var currentIndex = selectedButton is GridButton selectedGridButton ? _gridButtons.IndexOf(selectedGridButton) : -1;
		var visibleIndex = _left.Children.IndexOf(selectedButton);
		if (currentIndex < 0 || visibleIndex < 0)
		{
			AddGridButton(button);
		}
		else
		{
			// For example, with grids [G1, G2] and G1 selected as child 2, the new button takes
			// list index 1 and child index 3, which puts it between G1 and G2 in both.
			_gridButtons.Insert(currentIndex + 1, button);
			_left.Children.Insert(visibleIndex + 1, button);
		}
	}

	public void RemoveGridButton(GridButton button)
	{
		_gridButtons.Remove(button);
		_left.Children.Remove(button);
	}

	public void ClearGridButtons()
	{
		// Detaches every grid button from the layout before emptying the list, so none is left on
		// screen untracked.
		foreach (var b in _gridButtons) _left.Children.Remove(b);
		
		_gridButtons.Clear();
	}

	public bool HasPluginButtons => _pluginWinButtons.Any();

	/// <summary>
	/// Plugin buttons are identified by a Guid stored in Tag; a boxed Guid with the same value
	/// compares equal.
	/// </summary>
	public ToolButton FindPluginButton(Guid picID) => _pluginWinButtons.FirstOrDefault(b => picID.Equals(b.Tag));

	public ToolButton FirstPluginWinButton => _pluginWinButtons.FirstOrDefault();

	public bool IsPluginSelected()
	{
		return _pluginWinButtons.Any(b => b.IsChecked);
	}

	public void AddPluginWinButton(ToolButton button)
	{
		SetToolElementHeight(button);
		
		_pluginWinButtons.Add(button);
		_left.Children.Insert(_left.Children.IndexOf(btnLambda), button);
	}

	public void InsertPluginWinButtonAfterCurrent(ToolButton button)
	{
		SetToolElementHeight(button);

		var selectedButton = GetSelectedPanelButton();
		// IndexOf returns -1 when the selected button is not a plugin button or nothing is
		// selected, which leads to the append path below.
		var currentIndex = _pluginWinButtons.IndexOf(selectedButton);
		var visibleIndex = _left.Children.IndexOf(selectedButton);
		if (currentIndex < 0 || visibleIndex < 0)
		{
			AddPluginWinButton(button);
		}
		else
		{
			_pluginWinButtons.Insert(currentIndex + 1, button);
			_left.Children.Insert(visibleIndex + 1, button);
		}
	}

	public void RemovePluginButton(ToolButton button)
	{
		_pluginWinButtons.Remove(button);
		_left.Children.Remove(button);
	}

	public void ClearPlugins()
	{
		// Same order as ClearGridButtons: remove each button from the layout, then empty the list.
		foreach (var b in _pluginWinButtons) _left.Children.Remove(b);
		
		_pluginWinButtons.Clear();
	}
#endregion
}

/// <summary>
/// A text selector button tied to one GridClient, which FindGridButton later uses to locate it by
/// reference or by the server's ObjectID.
/// </summary>
class GridButton : ToolButton
{
	public readonly GridClient GridClient;

	public GridButton(GridClient gridClient, string text)
		: base(text, 3)
	{
		GridClient = gridClient;
	}
}
