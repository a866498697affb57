/*
 * Builds the NuGet page of the options dialog, with a button that opens the package-source dialog
 * and a text box for package IDs excluded from vulnerability checks. ReadControls copies the
 * stored exclusion string from UserOptions into the box, and WriteControls copies it back; each
 * then defers to the base class.
 */
using System.Windows;
using System.Windows.Controls;

namespace LINQPad.UI.Dialogs;

class OptionsPanelNuGet : OptionsPanel
{
	public const string PanelText = "NuGet Settings";
	
	public OptionsPanelNuGet() : base("NuGet Settings")
	{
		this.AddChildren(
			ControlFactory.ContainerStack(
				ControlFactory.InternalHeading("Custom package sources").SetDescription("Configure NuGet package sources"),
				NewButton("Configure NuGet Sources..", async () =>
				{
					// The call is modal, so the owning OptionsWindow refreshes its sources list
					// only after the sources dialog closes.
					new NuGetSettings(MainForm.Instance).ShowDialog(true);
					
					((OptionsWindow)Window.GetWindow(this)!).RefreshOldNuGetSources();

					// Pins the options window topmost for one second so it comes back in front
					// after the modal dialog closes.
					Window.GetWindow(this)!.Activate();
					Window.GetWindow(this)!.Topmost = true;
					await Task.Delay(1000);
					Window.GetWindow(this)!.Topmost = false;
				})),
			ControlFactory.ContainerStack(
				ControlFactory.InternalHeading("Package IDs to exclude from vulnerability checks").AutoDescription("warning"),
				txtPackageID = new TextBox().SetMargin(top: 0, bottom: 3),
				ControlFactory.InternalNote("Use a semicolon to separate package IDs.\nUse * to completely disable checking."))
		);
	}

	TextBox txtPackageID;

	public override void FocusFirstControl() => txtPackageID.Focus();

	public override void ReadControls()
	{
		txtPackageID.Text = UserOptions.Instance.NuGetVulnerabilityExclusions;

		base.ReadControls();
	}

	public override bool WriteControls()
	{
		UserOptions.Instance.NuGetVulnerabilityExclusions = txtPackageID.Text;
		return base.WriteControls();
	}
}
