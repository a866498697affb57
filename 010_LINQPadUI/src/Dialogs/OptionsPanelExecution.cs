/*
 * Builds the Execution page of the options dialog. Most check boxes are bound by name to
 * SerializableOptions properties, and the base panel loads and stores those. The Dev Drive box and
 * the environment-variable text box have no binding, so ReadControls and WriteControls copy them
 * by hand before calling the base. They read from and write to LocalUserOptionsLive and the
 * ProcessClient alias ES.
 */
using System.Windows.Controls;


using ES = LINQPad.ExecutionModel.ProcessClient;

namespace LINQPad.UI.Dialogs
{

class OptionsPanelExecution : OptionsPanel
{
	/// <summary>
	/// Stays null on macOS because the Dev Drive box is never created there, so every use checks
	/// for null first.
	/// </summary>
	CheckBoxWithReset chkDevDrive;
	TextBox txtVars;

	public OptionsPanelExecution() : base ("Execution")
	{
		this.AddChildren(
			ControlFactory.ContainerStack(
				NewCheckBox("Always use a fresh process between executions", false, nameof(SerializableOptions.FreshAppDomains)).AutoDescription(),
				NewCheckBox("Always try to preserve the process between executions", false, nameof(SerializableOptions.PreserveAppDomains)).AutoDescription()
			),

			ControlFactory.ContainerStack(

				NewCheckBox("Enable Execute Selection",   true, nameof(SerializableOptions.DisableExecuteSelection)).AutoDescription("selected"),
				IsMac ? null : (chkDevDrive = NewCheckBox("Use Windows Dev Drive for compilation output if available", true).AutoDescription()),
				IsMac ? null : (NewCheckBox("Run scripts on MTA threads", false, nameof(SerializableOptions.MTAThreadingMode)).AutoDescription()),
				NewCheckBox("Use MARS with database scripts", false, nameof(SerializableOptions.MARS)).AutoDescription()
			),
			ControlFactory.ContainerStack(
				ControlFactory.InternalHeading("Environment Variables (Name=Value)").AutoDescription("shell"),
				txtVars = new TextBox {
					AcceptsReturn = true, AcceptsTab = true, Height = 300,
					FontFamily = ThemerX.FixedFontFamily, FontSize = ThemerX.FixedFontSize,
				}.SetMargin(bottom: 4),
				ControlFactory.InternalNote("These will be applied to all script processes that LINQPad creates")
			)
		);
	}

	public override void ReadControls()
	{
		if (chkDevDrive is not null)
			chkDevDrive.CheckBox.IsChecked = LocalUserOptionsLive.Instance.DisableDevDrive == false;

		txtVars.Text = ES.EnvironmentVariableStrings;

		base.ReadControls();
	}

	public override bool WriteControls()
	{
		if (chkDevDrive is not null)
			LocalUserOptionsLive.Instance.DisableDevDrive = chkDevDrive.CheckBox.IsChecked == false;

		// Trimming drops leading and trailing blank lines and spaces before the text is stored.
		ES.EnvironmentVariableStrings = txtVars.Text.Trim();

		return base.WriteControls();
	}
}

}
