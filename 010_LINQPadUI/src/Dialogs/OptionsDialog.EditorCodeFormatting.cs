/*
 * Builds the code-formatting options page: tab handling in the user options, plus C# spacing and
 * brace placement in the shared auto-format options. Checkboxes load and save through the base
 * panel. The tab size box is handled here, mapping between the stored nullable size and the
 * displayed number.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace LINQPad.UI.Dialogs;

internal class OptionsPanelEditorCodeFormatting : OptionsPanel
{
	Int32EditBoxWithReset txtTabSize;

	#region serializer
	public OptionsPanelEditorCodeFormatting( ) : base( "Editor → Code Formatting")
	{
		this.AddChildren (
			ControlFactory.ExternalHeading("Tabs or Spaces"),
			ControlFactory.ContainerStack (NewCheckBox( "Convert tabs to spaces", false, nameof( UserOptions.ConvertTabsToSpaces))
				.AutoDescription()
			),
			ControlFactory.ContainerStack( txtTabSize = NewInt32EditBox( 4, 2, 15, 1, "Tab size", "spaces", null).SetDescription ("Tab Size", null)),
			ControlFactory.ExternalHeading("C#"),
			ControlFactory.ContainerStack (
				ControlFactory.InternalHeading("Insert space after...").SetDescription("Insert space after method name / control flow statements", null),
				NewCheckBox( "Method name", false, AutoFormatOptions.Instance, nameof( AutoFormatOptions.InsertSpaceAfterMethodName)),
				NewCheckBox( "Control flow statements", true, AutoFormatOptions.Instance, nameof( AutoFormatOptions.NoSpaceAfterControlFlowStatements))
			),
			ControlFactory.ContainerStack (
				ControlFactory.InternalHeading("Place open brace on new line for...").SetDescription("Place open brace on new line for types / methods / control blocks", null),
				NewCheckBox( "Types", true, AutoFormatOptions.Instance, nameof( AutoFormatOptions.OpenBraceSameLineForTypes)),
				NewCheckBox( "Methods", true, AutoFormatOptions.Instance, nameof( AutoFormatOptions.OpenBraceSameLineForMethods)),
				NewCheckBox( "Control blocks", true, AutoFormatOptions.Instance, nameof( AutoFormatOptions.OpenBraceSameLineForOtherBlocks))
			),
			ControlFactory.ContainerStack (
				NewCheckBox( "Place else/catch/finally on same line", false, AutoFormatOptions.Instance, nameof( AutoFormatOptions.ElseCatchFinallySameLine))
			)
		);
	}
	#endregion

	public override void ReadControls( )
	{
		base.ReadControls();
		// Runs after the base load and shows TabSizeActual rather than the nullable TabSize
		// property.
		txtTabSize.EditBox.Value = UserOptions.TabSizeActual;
	}

	public override bool WriteControls( )
	{
		// A size of 4 is stored as null and any other value as a byte; for example 8 saves 8,
		// while 4 saves null.
		UserOptions.TabSize = txtTabSize.EditBox.Value == 4 ? null : (byte?)txtTabSize.EditBox.Value;

		return base.WriteControls( );
	}
}
