/*
 * Builds the vi-mode options page: the enable switch, its dependent vi settings, and links to the
 * bundled vi notes and a CapsLock remapping helper. The enable checkbox decides whether the other
 * checkboxes in the same stack can be edited, both when it is toggled and after options are
 * loaded.
 */
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using QuaneniaSoftware.Windows.Controls.Editors;
using LINQPad.UI.Interop;
using LINQPad.UI.Properties;

namespace LINQPad.UI.Dialogs;

internal class OptionsPanelVi : OptionsPanel
{
	CheckBoxWithReset    chkEnable;
	ContainerStack       containerStack;

	#region serializer
	public OptionsPanelVi() : base( "Editor → vi Mode")
	{
		// On Mac the Ctrl+F entry is passed as null instead of a checkbox, and the CapsLock link
		// is hidden.
		this.AddChildren (
			containerStack = ControlFactory.ContainerStack (
				chkEnable = NewCheckBox( "Enable vi emulator", false, nameof( UserOptions.ViEnabled), onCheckedChanged: chk => EnableControls()).SetDescription( "vi emulation settings", "vim emulator"),
				NewCheckBox( "Start in Insert mode with new documents", false, nameof( UserOptions.ViStartInInsertMode)),
				NewCheckBox( "Escape from insert mode with kj", false, nameof( UserOptions.ViEscapeWithKJ)).AutoDescription(),
				IsMac ? null : NewCheckBox( "Map Ctrl+F to PageDown (instead of Find)", false, nameof( UserOptions.ViCaptureCtrlF)),
				NewCheckBox( "Enter Visual mode when selecting text with Shift+arrow or mouse", false, nameof( UserOptions.ViAutoVisualMode)).SetDescription( "vi automatic Visual mode", null)
			),
			new WpfLinkLabel( () => { MainForm.DisplayHtmlFile( Encoding.UTF8.GetBytes( Properties.Resources.ViNotes), "viNotes.html"); })
			{
				Text = "Notes on LINQPad's vi emulator"
			}.SetMargin( bottom: 5),
			new WpfLinkLabel( () => { CapsLockRemapper.Extract( ); CapsLockRemapper.OpenFolder( ); })
			{
				Text = "Help me remap the CAPSLOCK key"
			}.SetVisible( !IsMac)
		);
	}
	#endregion

	/// <summary>
	/// Enables or disables every other checkbox in the stack, and its reset link, to match the
	/// enable box; an unset state counts as off.
	/// </summary>
	void EnableControls( )
	{
		foreach( var ctl in containerStack.StackPanel.Children.OfType<CheckBoxWithReset>( ))
			if (ctl != chkEnable)
				ctl.ResetLink.IsEnabled = ctl.CheckBox.IsEnabled = chkEnable.CheckBox.IsChecked ?? false;
	}

	public override void ReadControls( )
	{
		base.ReadControls();
		// Has to follow the base load so the dependent controls reflect the loaded ViEnabled
		// value.
		EnableControls();
	}
}
