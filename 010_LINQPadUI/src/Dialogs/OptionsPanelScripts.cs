using System.Windows.Controls;

namespace LINQPad.UI.Dialogs;

/// <summary>
/// Whether scripts compile with optimizations when the program starts (MainForm.OptimizeScripts); the status bar's
/// Optimize switch opens this page with a right-click.
/// </summary>
class OptionsPanelScripts : OptionsPanel
{
	public OptionsPanelScripts() : base("Scripts")
	{
		this.AddChildren(
			ControlFactory.ExternalHeading("Compiler Optimization Default").SetDescription("Compiler optimization default"),
			ControlFactory.ContainerStack(
				NewCheckBox("Compile scripts with optimizations", true, nameof(UserOptions.DisableOptimizationByDefault)).AutoDescription("optimize"),
				ControlFactory.InternalNote("This applies from the next start; the Optimize switch in the status bar changes it until then.")));
	}
}
