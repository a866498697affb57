/*
 * Builds the Results page of the options dialog. The constructor assembles grouped controls and
 * keeps the ones it needs later in fields. ReadControls fills those controls from UserOptions,
 * LocalUserOptionsLive and the custom style-sheet files. WriteControls saves the values back and
 * removes the custom style sheets when Default is chosen. The Mac layout passes null in place of
 * several groups, so fields created only inside those groups stay null there.
 */
using QuaneniaSoftware.Windows.Controls.Editors;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace LINQPad.UI.Dialogs;

class OptionsPanelResults : OptionsPanel
{
	public OptionsPanelResults() : base("Results")
	{
		// Within each radio group, only the last button gets a write callback. For destination,
		// Data Grids stores its own checked state. For column order, the third button works out
		// the mode from the other two: if Ordinal is unchecked and Alphabetical is checked,
		// Alphabetical is stored; if neither is checked, AlphabeticalForExternalTypes is stored.
		// The Retail Edge box is given no option key, so ReadControls and WriteControls load and
		// save it by hand.
		this.AddChildren(
			IsMac ? null : ControlFactory.ContainerStack(
				ControlFactory.InternalHeading("Default results destination for new scripts"),
				NewRadioButton("Rich Text (HTML)", rb => rb.IsChecked = !UserOptions.ResultsInGrids).SetDescription("Set default results mode to Rich Text (HTML)"),
				NewRadioButton("Data Grids", rb => rb.IsChecked = UserOptions.ResultsInGrids, rb => UserOptions.ResultsInGrids = rb.IsChecked.GetValueOrDefault()).SetDescription("Set default results mode to Data Grids", "datagrid")
			),
			ControlFactory.ContainerStack(
 				ControlFactory.InternalHeading("Column ordering").SetDescription("Set column ordering to ordinal or alphabetical", "field property"),
				rbMemberOrderOrdinal = NewRadioButton("Ordinal", rb => rb.IsChecked = UserOptions.MemberOrderMode == UserOptions.MemberOrderModes.Ordinal),
				rbMemberOrderAlphabetical = NewRadioButton("Alphabetical", rb => rb.IsChecked = UserOptions.MemberOrderMode == UserOptions.MemberOrderModes.Alphabetical),
				NewRadioButton("Alphabetical for external types", rb => rb.IsChecked = UserOptions.MemberOrderMode == UserOptions.MemberOrderModes.AlphabeticalForExternalTypes,
					rb => UserOptions.MemberOrderMode = rbMemberOrderOrdinal.IsChecked.GetValueOrDefault() ? UserOptions.MemberOrderModes.Ordinal : rbMemberOrderAlphabetical.IsChecked.GetValueOrDefault() ? UserOptions.MemberOrderModes.Alphabetical : UserOptions.MemberOrderModes.AlphabeticalForExternalTypes),
				new WpfLinkLabel(() => MBox.ShowInfo("You can also enable or disable alphabetical column ordering on a case-by-case basis by calling Dump(alpha:true) or Dump(alpha:false).\r\n\r\nFor controlling column order in SQL database tables, right-click the SQL connection and choose 'Properties'.\"")) 
				{ Text = "More options...",  }.SetMargin(null, 2, null, null)
			),
 			ControlFactory.ContainerStack(
				ControlFactory.InternalHeading("Maximum rows to display").AutoDescription(),
				udMaxRowsHtml = NewInt32EditBox(1000, 100, 10000, 1000, tbMinRows1 = "In rich text mode".ToTextBlock(), null, "N0"),
				udMaxRowsDataGrids = NewInt32EditBox(25000000, 100, 25000000, 1000000, tbMinRows2 = "In data grid mode ".ToTextBlock(), null, "N0")
			),
			ControlFactory.ContainerStack(
				udMaxColumnWidths = NewInt32EditBox(null, 100, 1000000, 100, "Maximum column width in lists", "characters", null).SetDescription("Maximum column width in lists", "characters limit")
			),
			ControlFactory.ContainerStack(
				ControlFactory.InternalHeading("Use a fixed-pitch font").SetDescription("Use fixed-pitched font for data", "monospace proportional"),
				NewCheckBox("For data outside tables", true, "UseProportionalFontForDataOutsideTables"),
				IsMac ? null : NewCheckBox("For data inside tables", false, "UseFixedFontForDataInsideTables")
			),
			ControlFactory.ContainerStack(
				ControlFactory.InternalHeading("CSS styles for text (HTML) results").AutoDescription(),
				rbDefaultStyleSheet = NewRadioButton("Default"),
				rbCustomStyleSheet = NewRadioButton(new TextBlock { Text = "Custom  " }.AddChildren(
							llLaunchEditor = new Hyperlink(new Run("Launch editor"))))
			),
			ControlFactory.ContainerStack(
				NewCheckBox("Make automatic headings the default when Dumping (for new scripts)", false, "AutoGenDumpHeading").SetDescription("Make automatic headings the default when Dumping")
			),
			IsMac ? null : ControlFactory.ExternalHeading("Advanced"),
			IsMac ? null : ControlFactory.ContainerStack(
				chkRetailEdge = base.NewCheckBox("Use Retail Edge instead of WebView2 for results rendering", false).AutoDescription()!,
				chkUseMSIE = NewCheckBox("Use legacy Trident (IE) engine for results rendering", false, "UseMSIE", LocalUserOptions, chk => EnableControls()).AutoDescription()!,
				chkRepeatingHeaders = NewCheckBox("Repeat column headers every page", true, "DisableRepeatingColumnHeaders").AutoDescription()!
            )
		);

		// Ties the first label's minimum width to the second label's actual width, so the two
		// row-limit boxes start at the same horizontal position.
		tbMinRows1.AddBinding(MinWidthProperty, nameof(ActualWidth), tbMinRows2);

		llLaunchEditor.Click += (_, _) =>
		{
			// Selects Custom before opening the editor; otherwise a Default selection would make
			// WriteControls delete the sheets the editor saves.
			rbCustomStyleSheet.IsChecked = true;
			ResultsStyleWindow.Launch();
		};
	}

	public override void ReadControls()
	{
		UtilCore.Try(() => udMaxRowsHtml.EditBox.Value = UserOptions.ActualMaxQueryRows);
		UtilCore.Try(() => udMaxRowsDataGrids.EditBox.Value = UserOptions.ActualMaxQueryRowsForGrid);
		UtilCore.Try(() => udMaxColumnWidths.EditBox.Value = (int?)UserOptions.MaxColumnWidthInLists);
		// The field is null on Mac, because its assignment sits in a branch that only runs on
		// other platforms.
		if (chkRetailEdge is not null)
			chkRetailEdge.CheckBox.IsChecked = LocalUserOptionsLive.Instance.UseRetailEdge;

		// Default is checked first, so it stays selected unless a custom sheet exists for either
		// the dark or the light theme.
		rbDefaultStyleSheet.IsChecked = true;
		rbCustomStyleSheet.IsChecked = File.Exists(Settings.CustomStyleSheetLocationDark) || File.Exists(Settings.CustomStyleSheetLocationLight);

		base.ReadControls();
		// Runs after base.ReadControls, so the visibility of the repeating-headers box follows the
		// loaded legacy-engine setting.
		EnableControls();
	}

	public override bool WriteControls()
	{
		UserOptions.MaxQueryRows = udMaxRowsHtml.EditBox.Value;
		UserOptions.MaxQueryRowsForGrid = udMaxRowsDataGrids.EditBox.Value;
		UserOptions.MaxColumnWidthInLists = (uint?)udMaxColumnWidths.EditBox.Value;

		if (chkRetailEdge != null) LocalUserOptionsLive.Instance.UseRetailEdge = chkRetailEdge.CheckBox.IsChecked.GetValueOrDefault();

		// Deletion happens only on save and only when Default is selected; choosing Custom leaves
		// existing files untouched.
		if (rbDefaultStyleSheet.IsChecked.GetValueOrDefault())
			DeleteStyleSheet();

		return base.WriteControls();
	}

	void DeleteStyleSheet()
	{
		// Returns early when neither theme file exists, so styles are not reapplied needlessly.
		if (!File.Exists(Settings.CustomStyleSheetLocationDark) && !File.Exists(Settings.CustomStyleSheetLocationLight))
			return;

		// The && short-circuits. If deleting the dark sheet fails, the light sheet is not
		// attempted and the new styles are not applied.
		if (DeleteFile(Settings.CustomStyleSheetLocationDark) && 
			DeleteFile(Settings.CustomStyleSheetLocationLight))
			ResultsStyleWindow.ApplyNewStyles();
	}

	void EnableControls()
	{
		// On Mac both boxes are null, hence the guard. The repeating-headers option is shown only
		// while the legacy engine is checked.
		if (!IsMac)
			chkRepeatingHeaders.SetVisible(chkUseMSIE.CheckBox.IsChecked.GetValueOrDefault());
	}

	internal static bool DeleteFile(String path)
	{
		// A missing file counts as success, so clearing works when only one theme's sheet exists.
		if (!File.Exists(path))
			return true;

		try
		{
			File.Delete(path);
			return true;
		}
		catch (Exception ex)
		{
			// Reports the failure to the user and returns false, so the caller skips reapplying
			// styles.
			MBox.ShowError("Error writing to file " + path + ":\r\n" + ex.Message);
			return false;
		}
	}

	/// <summary>
	/// Edit boxes for the two row limits and the list column width. ReadControls and WriteControls
	/// copy their values to and from UserOptions.
	/// </summary>
	private Int32EditBoxWithReset udMaxRowsHtml;
	private Int32EditBoxWithReset udMaxRowsDataGrids;
	private Int32EditBoxWithReset udMaxColumnWidths;
	private RadioButton rbMemberOrderOrdinal, rbMemberOrderAlphabetical, rbCustomStyleSheet, rbDefaultStyleSheet;
	private Hyperlink llLaunchEditor;
	/// <summary>
	/// On Mac all three stay null.
	/// </summary>
	private CheckBoxWithReset chkUseMSIE, chkRepeatingHeaders, chkRetailEdge;
	/// <summary>
	/// The two labels whose widths are linked in the constructor.
	/// </summary>
	private TextBlock tbMinRows1, tbMinRows2;
}
