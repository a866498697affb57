/*
 * Options panel where the user picks how numbers and dates are formatted: an invariant-culture
 * switch for numbers, a Default / group-separator / Custom choice for integral and real numbers,
 * and a Default / year-month-day / Custom choice for dates and times, with one custom format per
 * date/time type. The constructor builds the layout and hooks each radio button and custom text
 * box to EnableControls, which enables the custom boxes only when Custom is chosen and redraws the
 * sample outputs. Number radio buttons get lambdas that read and write UserOptions, while the
 * date/time ones get null for both and are handled only in ReadControls and WriteControls.
 */
namespace LINQPad.UI.Dialogs;

using System.Runtime.InteropServices;

class OptionsPanelDataFormatting : OptionsPanel
{
	/// <summary>
	/// Top and bottom margin for each text box in the date/time grid, applied by cnf and cnh.
	/// </summary>
	const double controlVerticalPadding = 1.5;
	
	CheckBoxWithReset             chkInvariantNumbers;
	RadioButton                   rbGroupSeparatorIntegrals, rbCustomIntegrals;
	TextBox                       txtCustomIntegrals;
	Label                         lblSampleIntegrals;
	RadioButton                   rbGroupSeparatorReals, rbCustomReals;
	TextBox                       txtCustomReals;
	Label                         lblSampleReals;
	RadioButton                   rbDefaultDateTime, rbYMD, rbCustomDateTime;
	TextBox                       txtCustomDateTime, txtCustomDateTimeOffset, txtCustomDateOnly, txtCustomTimeOnly;
	/// <summary>
	/// Created by cnh as read-only text boxes, not labels; EnableControls writes the sample text
	/// into them.
	/// </summary>
	TextBox                       lblSampleDateTime, lblSampleDateTimeOffset, lblSampleDateOnly, lblSampleTimeOnly;

	public const string
		PanelText = "Data Formatting";
	/// <summary>
	/// Also the content of rbYMD, which GetDateTimeFormatString reads back as the pattern, so
	/// editing this changes both the caption and the format.
	/// </summary>
	const string
		DateYMDFormat = "yyyy-MM-dd HH:mm:ss";

	public OptionsPanelDataFormatting() : base(PanelText)
	{
		this.AddChildren(
			ControlFactory.ContainerStack(
				chkInvariantNumbers = NewCheckBox(
					"Use invariant culture when formatting and parsing numbers",
					false,
					nameof(UserOptions.UseInvariantFormatWithNumbers)
				)
				.AutoDescription()
			),
			ControlFactory.ContainerStack(
				ControlFactory.InternalHeading("Integral number formatting (int, uint, long, ulong)")
					.AutoDescription("format string thousands group separator culture"),
				NewRadioButton("Default", rb => rb.IsChecked = !UserOptions.UseGroupSeparatorsWithIntegrals && !UserOptions.UseCustomFormatWithIntegrals, null, rb => this.EnableControls()),
				rbGroupSeparatorIntegrals = NewRadioButton("With thousands/group separator [N0]", rb => rb.IsChecked = UserOptions.UseGroupSeparatorsWithIntegrals, rb => UserOptions.UseGroupSeparatorsWithIntegrals = rb.IsChecked.GetValueOrDefault(), rb => this.EnableControls()),
				rbCustomIntegrals = NewRadioButton("Custom", rb => rb.IsChecked = UserOptions.UseCustomFormatWithIntegrals, rb => UserOptions.UseCustomFormatWithIntegrals = rb.IsChecked.GetValueOrDefault(), rb => this.EnableControls()),
				txtCustomIntegrals = new TextBox().SetMargin(top: 3),
				lblSampleIntegrals = ControlFactory.InternalNote("")
			),
			ControlFactory.ContainerStack(
				ControlFactory.InternalHeading("Real number formatting (float, double, decimal)")
					.AutoDescription("format string thousands group separator culture"),
				NewRadioButton("Default", rb => rb.IsChecked = !UserOptions.UseGroupSeparatorsWithReals && !UserOptions.UseCustomFormatWithReals, null, rb => this.EnableControls()),
				rbGroupSeparatorReals = NewRadioButton("With thousands/group separator [#,##0.###################################]", rb => rb.IsChecked = UserOptions.UseGroupSeparatorsWithReals, rb => UserOptions.UseGroupSeparatorsWithReals = rb.IsChecked.GetValueOrDefault(), rb => this.EnableControls()),
				rbCustomReals = NewRadioButton("Custom", rb => rb.IsChecked = UserOptions.UseCustomFormatWithReals, rb => UserOptions.UseCustomFormatWithReals = rb.IsChecked.GetValueOrDefault(), rb => this.EnableControls()),
				txtCustomReals = new TextBox().SetMargin(top: 3),
				lblSampleReals = ControlFactory.InternalNote("")
			),
			ControlFactory.ContainerStack(
				ControlFactory.InternalHeading("Date/Time formatting")
					.AutoDescription("format string culture date time DateTime DateTimeOffset TimeOnly DateOnly"),
				rbDefaultDateTime = NewRadioButton("Default (use current culture)", null, null, rb => this.EnableControls()),
				rbYMD = NewRadioButton(DateYMDFormat, null, null, rb => this.EnableControls()),
				rbCustomDateTime = NewRadioButton("Custom", null, null, rb => this.EnableControls()),
				new Grid().SetMargin(top: 3).AddRowDefinitions(5).AddColumnDefinitions(GridLength.Auto, new GridLength(85, GridUnitType.Star), new GridLength(100, GridUnitType.Star)).AddChildren(
					cne("DateTime").SetRowColumn(row: 1),
					cne("DateTimeOffset").SetRowColumn(row: 2),
					cne("DateOnly").SetRowColumn(row: 3),
					cne("TimeOnly").SetRowColumn(row: 4),
					cne("Custom Format String", true).SetRowColumn(column: 1),
					txtCustomDateTime = cnf().SetRowColumn(row: 1, column: 1),
					txtCustomDateTimeOffset = cnf().SetRowColumn(row: 2, column: 1),
					txtCustomDateOnly = cnf().SetRowColumn(row: 3, column: 1),
					txtCustomTimeOnly = cnf().SetRowColumn(row: 4, column: 1),
					cne("Sample", true).SetRowColumn(column: 2),
					lblSampleDateTime = cnh().SetRowColumn(row: 1, column: 2),
					lblSampleDateTimeOffset = cnh().SetRowColumn(row: 2, column: 2),
					lblSampleDateOnly = cnh().SetRowColumn(row: 3, column: 2),
					lblSampleTimeOnly = cnh().SetRowColumn(row: 4, column: 2)
				)
			)
		);
		this.EnableControls();
		// Only the number boxes are hooked here; cnf hooks each date/time box, so any edit redraws
		// its sample.
		this.txtCustomIntegrals.TextChanged += (_, _) => this.EnableControls();
		this.txtCustomReals.TextChanged += (_, _) => this.EnableControls();
	}

	public override void ReadControls()
	{
		base.ReadControls();
		// Filled whatever mode is selected, so a saved custom string reappears when the user
		// switches back to Custom.
		txtCustomIntegrals.Text = UserOptions.NumericFormatStringForIntegrals;
		txtCustomReals.Text = UserOptions.NumericFormatStringForReals;

		rbYMD.IsChecked = UserOptions.IsDateTimeUsingYMD;
		// Custom is chosen when YMD is off and any of the four date/time strings is non-empty; for
		// example, YMD off with only a TimeOnly format "HH:mm" saved still selects Custom.
		rbCustomDateTime.IsChecked = (!rbYMD.IsChecked).GetValueOrDefault() && (!(string.IsNullOrEmpty(UserOptions.DateTimeFormatString) && string.IsNullOrEmpty(UserOptions.DateTimeOffsetFormatString) && string.IsNullOrEmpty(UserOptions.DateOnlyFormatString)) || !string.IsNullOrEmpty(UserOptions.TimeOnlyFormatString));
		// Default is the leftover case, so exactly one of the three date/time buttons ends up
		// checked.
		rbDefaultDateTime.IsChecked = rbYMD.IsChecked == false && rbCustomDateTime.IsChecked == false;

		// In Default or YMD mode the boxes are not touched and keep whatever text they already
		// had.
		if (rbCustomDateTime.IsChecked == true)
		{
			txtCustomDateTime.Text = UserOptions.DateTimeFormatString ?? "";
			txtCustomDateTimeOffset.Text = UserOptions.DateTimeOffsetFormatString ?? "";
			txtCustomDateOnly.Text = UserOptions.DateOnlyFormatString ?? "";
			txtCustomTimeOnly.Text = UserOptions.TimeOnlyFormatString ?? "";
		}

		this.EnableControls();
	}

	public override bool WriteControls()
	{
		// Number strings are saved trimmed in every mode, so a custom string survives while
		// Default or group separators is selected.
		UserOptions.NumericFormatStringForIntegrals = txtCustomIntegrals.Text.Trim();
		UserOptions.NumericFormatStringForReals = txtCustomReals.Text.Trim();
		// Each date/time field follows the same order: Custom with non-blank text stores that
		// trimmed text; otherwise YMD stores a fixed pattern; otherwise null. A blank box in
		// Custom mode falls through to the YMD test, which is false, so it stores null.
		UserOptions.DateTimeFormatString = rbCustomDateTime.IsChecked.GetValueOrDefault() && txtCustomDateTime.Text.Trim().Length > 0 ? txtCustomDateTime.Text.Trim() : rbYMD.IsChecked.GetValueOrDefault() ? DateYMDFormat : null;
		// The offset variant adds " zzz" so the UTC offset, for example "+02:00", is printed after
		// the time.
		UserOptions.DateTimeOffsetFormatString = rbCustomDateTime.IsChecked.GetValueOrDefault() && txtCustomDateTimeOffset.Text.Trim().Length > 0 ? txtCustomDateTimeOffset.Text.Trim() : rbYMD.IsChecked.GetValueOrDefault() ? "yyyy-MM-dd HH:mm:ss zzz" : null;
		// In YMD mode DateOnly and TimeOnly store an empty string, not null; the IsNullOrEmpty
		// checks in ReadControls treat the two alike.
		UserOptions.DateOnlyFormatString = rbCustomDateTime.IsChecked.GetValueOrDefault() && txtCustomDateOnly.Text.Trim().Length > 0 ? txtCustomDateOnly.Text.Trim() : rbYMD.IsChecked.GetValueOrDefault() ? "" : null;
		UserOptions.TimeOnlyFormatString = rbCustomDateTime.IsChecked.GetValueOrDefault() && txtCustomTimeOnly.Text.Trim().Length > 0 ? txtCustomTimeOnly.Text.Trim() : rbYMD.IsChecked.GetValueOrDefault() ? "" : null;

		// The result comes from the base class once all fields above are written.
		return base.WriteControls();
	}
	
	/// <summary>
	/// Re-run after every radio or text change: it recomputes enabled states and all six samples
	/// from the controls' current state rather than from UserOptions.
	/// </summary>
	void EnableControls()
	{
		txtCustomIntegrals.IsEnabled = rbCustomIntegrals.IsChecked.GetValueOrDefault();
		txtCustomReals.IsEnabled = rbCustomReals.IsChecked.GetValueOrDefault();

		txtCustomDateTime.IsEnabled = txtCustomDateTimeOffset.IsEnabled = txtCustomDateOnly.IsEnabled = txtCustomTimeOnly.IsEnabled = rbCustomDateTime.IsChecked.GetValueOrDefault();

		// Ten digits and a minus sign make group separators and sign handling visible, e.g. "N0"
		// with the invariant culture gives "-1,234,567,890".
		const int intSample = -1_234_567_890;
		// A null provider makes ToString use the current culture; if the format string throws, the
		// fallback text is shown.
		lblSampleIntegrals.Content = UtilCore.Try(() => "Sample:  " + intSample.ToString(GetIntegralsFormatString(), chkInvariantNumbers.CheckBox.IsChecked.GetValueOrDefault() ? CultureInfo.InvariantCulture : null), "<invalid format string>", 1);

		// Six fractional digits show how many decimals a pattern keeps or rounds away.
		const decimal realSample = -1_234_567.890123m;
		lblSampleReals.Content = UtilCore.Try(() => "Sample:  " + realSample.ToString(GetRealFormatString(), chkInvariantNumbers.CheckBox.IsChecked.GetValueOrDefault() ? CultureInfo.InvariantCulture : null), "<invalid format string>", 1);

		// December 31, 23:59:59.123 gives a two-digit month and day and an hour above 12, so
		// day/month order and 12- versus 24-hour patterns can be told apart.
		var sampleDate = new DateTime(DateTime.Now.Year, 12, 31, 23, 59, 59, 123);
		lblSampleDateTime.Text = UtilCore.Try(() => sampleDate.ToString(GetDateTimeFormatString(false)), "<invalid>", 1);
		// Built from a local DateTime, so the offset shown is the machine's local offset.
		lblSampleDateTimeOffset.Text = UtilCore.Try(() => new DateTimeOffset(sampleDate).ToString(GetDateTimeFormatString(true)), "<invalid>", 1);
		// YMD mode uses a date-only pattern here; in every other mode the trimmed custom text is
		// used, even when its box is disabled.
		lblSampleDateOnly.Text = UtilCore.Try(() => DateOnly.FromDateTime(sampleDate).ToString(rbYMD.IsChecked.GetValueOrDefault() ? "yyyy-MM-dd" : txtCustomDateOnly.Text.Trim()), "<invalid>", 1);
		lblSampleTimeOnly.Text = UtilCore.Try(() => TimeOnly.FromDateTime(sampleDate).ToString(rbYMD.IsChecked.GetValueOrDefault() ? "HH:mm:ss" : txtCustomTimeOnly.Text.Trim()), "<invalid>", 1);
	}

	/// <summary>
	/// The custom text is passed only when Custom is checked; UserOptions.GetIntegralFormatString
	/// turns the two arguments into the final pattern.
	/// </summary>
	string GetIntegralsFormatString() => UserOptions.GetIntegralFormatString(rbGroupSeparatorIntegrals.IsChecked.GetValueOrDefault(), rbCustomIntegrals.IsChecked.GetValueOrDefault() ? txtCustomIntegrals.Text.Trim() : "");

	string GetRealFormatString() => UserOptions.GetRealFormatString(rbGroupSeparatorReals.IsChecked.GetValueOrDefault(), rbCustomReals.IsChecked.GetValueOrDefault() ? txtCustomReals.Text.Trim() : "");

	string GetDateTimeFormatString(bool dto)
	{
		// rbYMD.Content holds DateYMDFormat; for an offset " zzz" is appended, giving "yyyy-MM-dd
		// HH:mm:ss zzz", the same string WriteControls saves. Appending null adds nothing.
		if (rbYMD.IsChecked.GetValueOrDefault())
			return (string)rbYMD.Content + (dto ? " zzz" : null);
		else if (rbCustomDateTime.IsChecked.GetValueOrDefault())
			return dto ? txtCustomDateTimeOffset.Text.Trim() : txtCustomDateTime.Text.Trim();
		
		// Default mode: an empty format makes DateTime and DateTimeOffset use the general "G"
		// pattern of the current culture.
		return "";
	}

	/// <summary>
	/// Row captions are right-aligned against their box; column headings (heading true) are
	/// left-aligned.
	/// </summary>
	static TextBlock cne(string text, bool heading = false) => new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = heading ? HorizontalAlignment.Left : HorizontalAlignment.Right, Margin = heading ? new(1, 0, 0, 0) : new(0, 0, 6, 0) }.WithThemeForeground();
	TextBox cnf() => new TextBox().SetMargin(top: controlVerticalPadding, bottom: controlVerticalPadding, left: 4).VerticallyCentered().With(x => x.TextChanged += (_, _) => EnableControls());
	/// <summary>
	/// Read-only, so the user cannot type into the samples; only EnableControls sets their text.
	/// </summary>
	static TextBox cnh() => new TextBox { VerticalAlignment = VerticalAlignment.Center, IsReadOnly = true }.VerticallyCentered().SetMargin(top: controlVerticalPadding, bottom: controlVerticalPadding);
}
