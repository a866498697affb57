/*
 * Builds the Keyboard / Mouse options page. Most radio buttons take a reader lambda that sets
 * their checked state from LocalUserOptions, and some also take a writer that stores the checked
 * state back. Mac-only sections are hidden on other platforms, and the reverse holds for
 * Accessibility. ReadControls snapshots the Control and Option key mappings before the controls
 * load. WriteControls then compares against that snapshot and, if either mapping changed, resets
 * command gestures.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using LINQPad.Web;

namespace LINQPad.UI.Dialogs;

class OptionsPanelKeyboard : OptionsPanel
{
	(bool, bool) _oldSettings;
	Button btnCustomizeKeyBindings;
	Hyperlink lnkSetFolder;
	/// <summary>
	/// Kept as fields so WriteControls can work out the modifier mode. The "Default" button needs
	/// no field because it is the fall-through value 0.
	/// </summary>
	RadioButton rbMode1, rbMode2, rbMode3;

	public OptionsPanelKeyboard() : base("Keyboard / Mouse")
	{
		// Buttons that have only a reader, such as "macOS default" or "Special characters", store
		// nothing themselves. Their state is expressed by the sibling buttons' writers, which
		// store false when unchecked. The Option key's three choices map onto two booleans, and
		// "Special characters" means both are false.
		this.AddChildren(

			// Keyboard
			ControlFactory.ExternalHeading("Keyboard").SetVisible(IsMac),
			ControlFactory.ContainerStack(
				ControlFactory.InternalHeading("Control key behavior").AutoDescription(),
				NewRadioButton("macOS default", rb => rb.IsChecked = !LocalUserOptions.MapControlKeyToWindowsCommands).SetDescription("Control key behavior"),
				NewRadioButton("Windows", rb => rb.IsChecked = LocalUserOptions.MapControlKeyToWindowsCommands, rb => LocalUserOptions.MapControlKeyToWindowsCommands = rb.IsChecked.GetValueOrDefault())).SetVisible(IsMac),
			ControlFactory.ContainerStack(
				ControlFactory.InternalHeading("Option key behavior").AutoDescription(),
				NewRadioButton("Special characters", rb => rb.IsChecked = !LocalUserOptions.MapOptionKeyToAccelerators && !LocalUserOptions.MapOptionKeyToWindowsCommands),
				NewRadioButton("Accelerator (recommended) - requires restart", rb => rb.IsChecked = LocalUserOptions.MapOptionKeyToAccelerators, rb => LocalUserOptions.MapOptionKeyToAccelerators = rb.IsChecked.GetValueOrDefault()),
				NewRadioButton("Windows-style control key", rb => rb.IsChecked = LocalUserOptions.MapOptionKeyToWindowsCommands, rb => LocalUserOptions.MapOptionKeyToWindowsCommands = rb.IsChecked.GetValueOrDefault())).SetVisible(IsMac),

			ControlFactory.ExternalHeading("Custom Keyboard Shortcuts").SetDescription("Keyboard Shortcuts (Mappings / Bindings)"),

			ControlFactory.ContainerStack(
				WpfExtensions.ToTextBlock("Custom key bindings are stored in ", noTrailingMargin: true, lineHeight: 1.4).AddChildren(
					new Run(IsMac ? "~/LINQPad/Settings/" : "Documents\\LINQPad Settings") { FontWeight = FontWeights.Bold },
					new Run(" by default.\nYou can change the folder "),
					lnkSetFolder = new Hyperlink(new Run("here")))
				.SetMargin(top: 5),
				btnCustomizeKeyBindings = new Button { Content = "Edit Keyboard Shortcuts" }.LeftAligned().SetMargin(top: 5)),

			// Mouse/Trackpad
			ControlFactory.ExternalHeading("Mouse / Trackpad").SetVisible(IsMac),
			ControlFactory.ContainerStack(
				ControlFactory.InternalHeading("Optimize scrolling for...").SetDescription("Optimize scrolling for trackpad or mouse", "scroll wheel magic"),
				NewRadioButton("Trackpad / Magic Mouse", rb => rb.IsChecked = !LocalUserOptions.EnableConventionalMouseScrolling),
				NewRadioButton("Scroll wheel", rb => rb.IsChecked = LocalUserOptions.EnableConventionalMouseScrolling, rb => LocalUserOptions.EnableConventionalMouseScrolling = rb.IsChecked.GetValueOrDefault())).SetVisible(IsMac),

			// Accessibility
			ControlFactory.ExternalHeading("Accessibility").SetVisible(!IsMac),
			ControlFactory.ContainerStack(
				NewCheckBox("Enable UI Automation", false, "EnableUIAutomation").AutoDescription()).SetVisible(!IsMac),

			// Presentation mode
			ControlFactory.ExternalHeading("Presentation Mode"),
			ControlFactory.ContainerStack(
				NewCheckBox("Enable Cordless Presenter", false, "PresentationMode", LocalUserOptions.Instance).AutoDescription(),
				new StackPanel { Orientation = Orientation.Horizontal }.AddChildren(
					"See ".ToTextBlock(),
					new WpfLinkLabel(() => WebHelper.LaunchBrowser("http://www.querytool.example/FAQ.aspx#presentations")) { Text = "http://www.querytool.example/FAQ.aspx#presentations" })),

			// Experimental
			ControlFactory.ExternalHeading("Experimental").SetVisible(IsMac),
			ControlFactory.ContainerStack(
				ControlFactory.InternalHeading("Modifier Key Handling").AutoDescription(),
				NewRadioButton("Default (currently Mode 1)", rb => rb.IsChecked = LocalUserOptions.MacOSModifierKeyHandlingMode == 0),
				rbMode1 = NewRadioButton("Mode 1", rb => rb.IsChecked = LocalUserOptions.MacOSModifierKeyHandlingMode == 1),
				rbMode2 = NewRadioButton("Mode 2", rb => rb.IsChecked = LocalUserOptions.MacOSModifierKeyHandlingMode == 2),
				rbMode3 = NewRadioButton("Mode 3", rb => rb.IsChecked = LocalUserOptions.MacOSModifierKeyHandlingMode == 3)
			).SetVisible(IsMac));

		// Assumes the panel is hosted in an OptionsWindow. The link runs a settings search rather
		// than opening a folder picker directly.
		lnkSetFolder.Click += (_, _) => ((OptionsWindow)Window.GetWindow(this)).SearchExpr("Set folder for storing Settings");
		btnCustomizeKeyBindings.Click += (_, _) =>
		{
			var win = (DialogWindow)Window.GetWindow(this);
			// Accepts the options dialog before the key-binding editor opens from the main form.
			win.Accept();
			MainForm.Instance.OpenCustomKeyBindings(true, null);
		};
	}

	public override void ReadControls()
	{
		// Taken before base.ReadControls, so the snapshot reflects the stored options rather than
		// any edits made on this page.
		_oldSettings = (LocalUserOptions.MapControlKeyToWindowsCommands, LocalUserOptions.MapOptionKeyToWindowsCommands);
		base.ReadControls();
	}

	public override bool WriteControls()
	{
		base.WriteControls();

		// Picks the first checked mode button. For example, rbMode2 checked gives 2, and "Default"
		// checked (none of 1–3) gives 0. This runs only on Mac because these buttons are hidden
		// elsewhere.
		if (IsMac)
			LocalUserOptions.MacOSModifierKeyHandlingMode = rbMode1.IsChecked.GetValueOrDefault() ? 1 : rbMode2.IsChecked.GetValueOrDefault() ? 2 : rbMode3.IsChecked.GetValueOrDefault() ? 3 : 0;

		// Only the two Windows-command mappings are compared, so a change to
		// MapOptionKeyToAccelerators alone does not trigger the reset.
		if (LocalUserOptions.MapControlKeyToWindowsCommands != _oldSettings.Item1 || LocalUserOptions.MapOptionKeyToWindowsCommands != _oldSettings.Item2)
		{
			// Rebuilds all command gestures and drops cached navigation commands, so shortcuts
			// follow the new key mapping.
			AllCommands.ResetAllGestures();
			NavigateToWindow.ClearCommandCache();
		}

		// Always reports success once the values are written.
		return true;
	}
}
