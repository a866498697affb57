/*
 * Builds the Debugger page of the options dialog: a heading, two exception-break check boxes that
 * each start unchecked and carry a key string, and a note about attaching.
 */
using System.Windows.Controls;

namespace LINQPad.UI.Dialogs;

class OptionsPanelDebugger : OptionsPanel
{
	public OptionsPanelDebugger() : base("Debugger")
	{
		this.AddChildren(
			ControlFactory.ExternalHeading("Default Settings").SetDescription("Debugger default settings"),
			ControlFactory.ContainerStack(
				NewCheckBox("Break when exception is unhandled", false, "BreakWhenExceptionUnhandled").AutoDescription("debug"),
				NewCheckBox("Break when exception is thrown", false, "BreakWhenExceptionThrown").AutoDescription("debug"),
				ControlFactory.InternalNote("Enabling either of these options makes the debugger attach to your scripts by default.")));
	}
}
