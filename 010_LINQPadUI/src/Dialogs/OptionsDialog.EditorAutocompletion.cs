/*
 * Builds the autocompletion options page: preset buttons, grouped checkboxes bound to user and
 * auto-format options, and a one-character PowerTick box. The presets act only on the checkboxes
 * inside the page's container stacks and leave the Tab checkbox fixed on. Loading and saving go
 * through the base panel. The PowerTick character is handled separately, so it reaches both the
 * saved user options and the running autocompletion manager.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LINQPad.LanguageServices;

namespace LINQPad.UI.Dialogs;

internal class OptionsPanelEditorAutoCompletion : OptionsPanel
{
	public const string PanelText = "Editor → Autocompletion";
	/// <summary>
	/// Fixed, always-checked Tab option; it is created with no bound option and is skipped by the
	/// presets.
	/// </summary>
	CheckBoxWithReset	chkTab;
	TextBoxWithReset	txtPowerTick;

	#region serializer
	public OptionsPanelEditorAutoCompletion( ) : base( PanelText)
	{
		Button bLow, bMod, bFull;
		CheckBoxWithReset chkSpace, chkSymbol, chkShowListAfterLetter;

		this.AddChildren (
			ControlFactory.ExternalHeading( "Autocompletion Presets").SetDescription( "Autocompletion settings", "intellisense"),
			new StackPanel {Orientation = Orientation.Horizontal}.AddChildren (
				bLow = new Button {Content = "Low Intervention"}.SetMargin (right: 6),
				bMod = new Button {Content = "Moderate"}.SetMargin (right: 6),
				bFull = new Button {Content = "Full (default)"}.SetMargin (right: 6)
			).SetMargin (bottom: 8),
			ControlFactory.ContainerStack (
				ControlFactory.InternalHeading("Accept autocompletion list on...").SetDescription("Accept autocompletion list on Enter, Space or symbols", "Tab"),
				chkTab = NewCheckBox( "Tab key", true, (Action<CheckBox>)null, null, null),
				NewCheckBox( "Enter key", true, nameof( UserOptions.NoAutocompleteOnEnter)),
				chkSpace = NewCheckBox( "Space key", true, nameof( UserOptions.NoAutocompleteOnSpace)),
				chkSymbol = NewCheckBox( "Symbol keys", true, nameof( UserOptions.NoAutocompleteOnSymbol))
			),
			ControlFactory.ContainerStack (
				chkShowListAfterLetter = NewCheckBox( "Show autocompletion member list after typing a letter", true, nameof( UserOptions.PassiveAutocompletion)).AutoDescription( ),
				NewCheckBox( "Enable lambda snippets on LINQ query operators", true, nameof( UserOptions.DisableLambdaSnippets)).AutoDescription("autocompletion tab")
			),
			ControlFactory.ContainerStack (
				ControlFactory.InternalHeading( "Braces"),
				NewCheckBox( "Insert braces automatically after method declaration", true, nameof( UserOptions.DisableAutoBraceMethods)).AutoDescription("brackets").AutoDescription( ),
				NewCheckBox( "Automatically insert closing brace", true, AutoFormatOptions.Instance, nameof( AutoFormatOptions.NoAutoInsertClosingBrace)).AutoDescription("brackets").AutoDescription ( ),
				NewCheckBox( "Automatically insert closing parenthesis", true, AutoFormatOptions.Instance, nameof( AutoFormatOptions.NoAutoInsertClosingParen)).SetVisible (false).AutoDescription("brackets").AutoDescription ( )
			),
			ControlFactory.ContainerStack (
				ControlFactory.InternalHeading("When to Auto Format").AutoDescription("autoformat"),
				NewCheckBox( "Auto format on closing brace or End block", true, AutoFormatOptions.Instance, nameof( AutoFormatOptions.NoAutoFormatOnEndBlock)).AutoDescription ( ),
				NewCheckBox( "Auto format on paste", true, AutoFormatOptions.Instance, nameof( AutoFormatOptions.NoAutoFormatOnPaste)).AutoDescription ( )
			),
			ControlFactory.ExternalHeading("Selecting multiple items from completion lists").AutoDescription( ),
			ControlFactory.ContainerStack( txtPowerTick = NewTextBox( "`", 30, "PowerTick character for autocompletion", null).SetDescription( "Set PowerTick character", null))
		);

		// Tab acceptance cannot be turned off: the box is forced on and disabled here, and
		// SetAllCheckBoxes excludes it.
		chkTab.CheckBox.IsChecked = true;
		chkTab.CheckBox.IsEnabled = false;

		bLow.Click += (sender, args) => {
			SetAllCheckBoxes (false);
		};
		bFull.Click += (sender, args) => {
			SetAllCheckBoxes (true);
		};
		// Moderate preset: everything on, then the letter-triggered list and Space and Symbol
		// acceptance off, leaving Tab and Enter to accept.
		bMod.Click += (sender, args) => {
			SetAllCheckBoxes (true);
			chkShowListAfterLetter.CheckBox.IsChecked =
			chkSpace.CheckBox.IsChecked =
			chkSymbol.CheckBox.IsChecked = false;
		};

		// Runs after the handler above on the same click; both leave every preset checkbox
		// cleared.
		bLow.Click += (sender, args) => {
			SetAllCheckBoxes (false);
			chkShowListAfterLetter.CheckBox.IsChecked =
			chkSpace.CheckBox.IsChecked =
			chkSymbol.CheckBox.IsChecked = false;
		};

		// Limits typing to one character; WriteControls still falls back to a backtick when the
		// box is empty.
		txtPowerTick.EditBox.MaxLength = 1;
	}
	#endregion

	/// <summary>
	/// Walks only the ContainerStack children directly under the panel and the CheckBoxWithReset
	/// items in them. This includes the brace and auto-format groups and the hidden
	/// closing-parenthesis box, but not the Tab box.
	/// </summary>
	void SetAllCheckBoxes (bool value)
	{
		foreach (var containerStack in this.Children.OfType<ContainerStack>( ))
			foreach (var chk in containerStack.StackPanel.Children.OfType<CheckBoxWithReset>( ))
				if (chk != chkTab)
					chk.CheckBox.IsChecked = value;
	}

	public override void ReadControls( )
	{
		// Fills the PowerTick box from the saved character before the base class loads the bound
		// checkboxes.
		txtPowerTick.EditBox.Text = UserOptions.PowerTickCharacter.ToString( );

		base.ReadControls();
	}

	public override bool WriteControls( )
	{
		var uo = UserOptions;
		// A single character is used as typed, and an empty box gives '`'; for example "#" gives
		// '#'.
		var c = txtPowerTick.EditBox.Text.Length == 1 ? txtPowerTick.EditBox.Text[0] : '`';
		// Sets the character on the autocompletion manager as well as on the saved options, so the
		// running manager and the stored setting agree.
		AutocompletionManager.PowerTickCharacter = c;
		uo.PowerTickCharacter = c;
		return base.WriteControls();
	}
}
