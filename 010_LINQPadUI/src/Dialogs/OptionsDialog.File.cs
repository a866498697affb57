/*
 * Builds the file-management options page: shelving on exit, handling of externally modified and
 * read-only files, auto-save, and how My Scripts open. Each checkbox is bound by name to an option
 * property, so loading and saving are left to the base panel. The only logic here keeps the two
 * shelving choices from both being on.
 */
using System.Windows.Controls;

namespace LINQPad.UI.Dialogs;

internal class OptionsPanelFile : OptionsPanel
{
	/// <summary>
	/// Held as fields so that each shelving checkbox's handler can clear the other one.
	/// </summary>
	CheckBoxWithReset chkAlwaysShelve;
	CheckBoxWithReset chkNeverShelve;

	#region serializer

	public OptionsPanelFile() : base( "File Management")
	{
		// Checking either shelving box clears the other, while unchecking changes nothing, so both
		// can be off. The auto-save box is bound to LocalUserOptions rather than UserOptions.
		this.AddChildren (
			ControlFactory.ContainerStack (
				chkAlwaysShelve = NewCheckBox( "Always shelve changes on exit", false, nameof( UserOptions.AlwaysShelveOnExit), onCheckedChanged: chkAlways => { if (chkAlways.IsChecked ?? false) chkNeverShelve.CheckBox.IsChecked = false; })
					.AutoDescription("prompt save close quit reload files startup restore"),
				chkNeverShelve = NewCheckBox( "Never shelve changes on exit", false, nameof( UserOptions.NeverShelveOnExit), onCheckedChanged: chkNever => { if (chkNever.IsChecked ?? false) chkAlwaysShelve.CheckBox.IsChecked = false; })
					.AutoDescription("prompt save close quit reload files startup restore"),
				NewCheckBox( "Detect external changes to files", true, nameof( UserOptions.IgnoreExternallyModifiedFiles))
					.AutoDescription( "modified"),
				NewCheckBox( "Automatically reload modified files", false, nameof( UserOptions.AutoReloadExternallyModifiedFiles))
					.AutoDescription(),
				NewCheckBox( "Never allow read-only files to be overwritten", false, nameof( UserOptions.ProhibitReadOnlyOverwrite))
					.AutoDescription("readonly")
			),
			ControlFactory.ContainerStack (
				ControlFactory.InternalHeading("Auto-save"),
				NewCheckBox( "Automatically save files as you type", false, nameof (LocalUserOptions.AutoSaveFiles), LocalUserOptions).AutoDescription("autosave"),
				NewCheckBox( "Include a toggle switch on the status bar to enable/disable this option", false, nameof (UserOptions.AutoSaveFilesToggleSwitch))
			),
			ControlFactory.ContainerStack (
				ControlFactory.InternalHeading("My Scripts"),
				NewCheckBox( "Open scripts on single click", true,nameof( UserOptions.DoubleClickToOpenMyScripts)).AutoDescription("double tab"),
				NewCheckBox( "Always open scripts in separate tab", false,nameof( UserOptions.OpenMyScriptsInNewTab)).AutoDescription("pin")
			)
		);
	}
	#endregion

	/// <summary>
	/// Adds nothing to the base load, because every control on this page is bound.
	/// </summary>
	public override void ReadControls()
	{
		base.ReadControls();
	}

	public override bool WriteControls()
	{
		return base.WriteControls();
	}
}
