/*
 * Edits where scripts, settings, snippets and plugins are kept, using one FolderFileControl with a
 * recent-locations list for each. ReadControls fills the controls from a small path file and from
 * LocalUserOptions. WriteControls stores a default location as null or a deleted file, and adds
 * only custom paths to the recent lists. When the settings folder changes to one that already
 * holds settings files, a button appears. The button saves the current options, closes the dialog,
 * reloads every options store and reopens the window.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using LINQPad.NuGetInterop;



namespace LINQPad.UI.Dialogs
{
class OptionsPanelFolders : OptionsPanel
{
	public const string PanelText               = "Folders",
	                    SettingsFolderDescription = "Set folder for storing Settings";

	FolderFileControl myQueries, mySettings, mySnippets, myPlugins;
	Button btnReloadSettings;
	/// <summary>
	/// Set by OnActivated; until then the settings handler ignores changes, such as those made
	/// while ReadControls fills the controls.
	/// </summary>
	bool _activated;

	/// <summary>
	/// The custom scripts folder is not kept in LocalUserOptions; it is the whole text of this
	/// file, and a missing file means the default location.
	/// </summary>
	string _queriesPath = QueryFolder.CustomPathSourceFile;

	public OptionsPanelFolders() : base (PanelText) {
		this.AddChildren(
			myQueries = new FolderFileControl(this,
					"My Scripts (" + AllCommands.SetMyScriptsFolder.InputGestures.GetDisplayString() + ")",
					IsUnix ? "~/LINQPad/Scripts" : @"Documents\LINQPad Scripts or Documents\LINQPad Queries",
					MRU.MyScriptLocations)
					.SetDescription("Set folder for My Scripts", "directory")
			,
			mySettings = new FolderFileControl(this,
					               "Settings",
					               IsUnix ? "~/LINQPad/Settings" : @"Documents\LINQPad Settings",
					               MRU.SettingsLocations,
					               new StackPanel().AddChildren(
						               btnReloadSettings = new Button { Content = "Reload settings from this location" }
						                                   .LeftAligned()
						                                   .SetMargin(null, 5, null, 3)
						                                   .SetVisible(false)
					               ), null, true)
					               .SetDescription(SettingsFolderDescription, "directory")
			,
			mySnippets = new FolderFileControl(this,
					             "Snippets",
					             IsUnix ? "~/LINQPad/Snippets" : @"Documents\LINQPad Snippets",
					             MRU.SnippetLocations)
					             .SetDescription("Set folder for storing Snippets", "directory")
			,
			myPlugins = new FolderFileControl(this,
					            "Plugins and Extensions (including 'My Extensions')",
					            IsUnix ? "~/LINQPad/Plugins" : @"Documents\LINQPad Plugins",
					            MRU.PluginLocations,
					            new StackPanel().AddChildren(
					            	new WpfLinkLabel(CreatePluginsFolder){Text = "Create Folder"}.SetMargin(bottom: 5),
					            	ControlFactory.InternalNote("Assemblies placed here are referenced automatically by all scripts")
					            ))
					            .SetDescription("Set folder for Plugins & Extensions", "directory")
			,
			ControlFactory.ContainerStack(
				ControlFactory.InternalHeading("Portable Deployment").AutoDescription(),
				ControlFactory.InternalNote("If you create subfolders called 'scripts', 'snippets' and 'plugins' beneath the LINQPad application folder, these will take precedence over the folders above."),
				new WpfLinkLabel(() => Web.WebHelper.LaunchBrowser("https://www.querytool.example/PortableDeployment.aspx")) { Text = "More info on portable deployment" }
			),
			IsMac ? null :
			ControlFactory.ContainerStack(
				ControlFactory.InternalHeading("Folders for settings and temporary data").AutoDescription("directory directories"),
				ControlFactory.InternalNote("You can set the LINQPAD_LOCALAPPDATA and LINQPAD_TEMP environment variables to override what LINQPad uses for storing settings and temporary data.")
			)
		);

		mySettings.SomethingChanged += (_, _) => {
			// An inferred default location never shows the reload button.
			if (!_activated || mySettings.IsInferredDefaultLocation) return;

			// The folder is chosen in this order: the app-data folder, then the default settings
			// folder, then the typed path.
			string folder = mySettings.IsDataFolder ? SpecialFolders.UserDataLINQPad :
			                mySettings.IsDefaultLocation ? LocalUserOptions.GetDefaultSettingsFolder() :
			                mySettings.Path;

			string[] settingsFiles = ["RoamingUserOptions.xml", "AIOptions.xml", "AutoFormattingOptions.xml"];

			// The button shows only for a non-empty, rooted path that holds at least one of the
			// three files. Each existence check runs inside UtilCore.Try.
			btnReloadSettings.SetVisible(
				!string.IsNullOrEmpty(folder) && Path.IsPathRooted(folder) &&
				settingsFiles.Any(p => UtilCore.Try(() => File.Exists(Path.Combine(folder, p)))));
		};

		// The new folder has to be written and saved before the stores refresh, or they would
		// reload from the old location.
		btnReloadSettings.Click += async (_, _) => {
			// Save current settings, overwriting existing ones
			WriteControls();
			LocalUserOptions.Instance.SaveAndOverwrite();

			// Close options dialog
			((OptionsWindow)Window.GetWindow(this)!).DialogResult = false;

			// Reset and reload all options, and show the options window with reset data
			UserOptions.Refresh();
			AIOptions.Refresh();
			AutoFormatOptions.Refresh();
			// The NuGet credential cache is cleared before NuGet options reload. Reading Instance
			// afterwards forces the new values to load.
			NuGetClient.ClearCredentialCache();
			NuGetOptions.Refresh();
			_ = NuGetOptions.Instance;

			// Yielding at background priority lets the closed dialog finish before the new options
			// window opens.
			await DispatcherExtensions.YieldBackground();

			new OptionsWindow(null, null, false, true).ShowDialog(true);
		};
	}

	protected internal override void OnActivated() {
		_activated = true;
		base.OnActivated();
	}

	public override void FocusFirstControl() => myQueries.FocusEditControl();

	void CreatePluginsFolder()
	{
		// An unsaved typed path is used as it stands; the default location resolves to the default
		// plugins folder.
		var field = myPlugins.IsDefaultLocation ? LocalUserOptions.GetDefaultPluginsFolder() : myPlugins.Path;
		if (Directory.Exists(field))
		{
			MBox.Show("Folder '" + field + "' already exists.", MessageIcon.Warning, MessageBoxButton.OK);
		}
		else
		{
			try
			{
				Directory.CreateDirectory(field);
				MBox.Show("Done", MessageIcon.Information, MessageBoxButton.OK);
			}
			catch (Exception ex)
			{
				MBox.Show("Error creating folder '" + field + "':\r\n" + ex.Message, MessageIcon.Warning, MessageBoxButton.OK);
			}
		}
	}
	
	public override void ReadControls() {
		base.ReadControls();

		// With an exe-based query folder, the scripts, snippets and plugins controls are locked,
		// but settings stay editable.
		if (QueryFolder.IsQueryFolderExeBased)
			myQueries.IsEnabled =mySnippets.IsEnabled = myPlugins.IsEnabled = false;

		// If the path file is missing the path is null, so the control shows the default.
		UtilCore.Try(() => myQueries.Path = File.Exists(_queriesPath) ? Retry.ReadAllText(_queriesPath) : null);

		// Empty stored values become null, which the controls show as the default location.
		mySettings.Path = string.IsNullOrEmpty(LocalUserOptions.SettingsFolder) ? null : LocalUserOptions.SettingsFolder;
		mySettings.IsDataFolder = LocalUserOptions.UseAppDataFolderForSettings;

		mySnippets.Path = string.IsNullOrEmpty(LocalUserOptions.CustomSnippetsFolder) ? null : LocalUserOptions.CustomSnippetsFolder;
		myPlugins. Path = string.IsNullOrEmpty(LocalUserOptions.PluginsFolder)        ? null : LocalUserOptions.PluginsFolder;
	}

	public override bool WriteControls() {
		// A default or empty scripts path deletes the path file so that the default applies.
		// Otherwise the user-data folder is created before the file is written.
		if (myQueries.IsDefaultLocation || string.IsNullOrEmpty(myQueries.Path)) {
			if (File.Exists(_queriesPath)) File.Delete(_queriesPath);
		} else {
			if (!Directory.Exists(SpecialFolders.UserDataLINQPad)) Directory.CreateDirectory(SpecialFolders.UserDataLINQPad);

			Retry.WriteAllText(_queriesPath, myQueries.Path);
			myQueries.SaveMRU();
		}

		LocalUserOptions.UseAppDataFolderForSettings = mySettings.IsDataFolder;
		// Choosing the data folder is stored only in the flag, so SettingsFolder stays null for
		// both the data-folder and default choices.
		LocalUserOptions.SettingsFolder = mySettings.IsDataFolder || mySettings.IsDefaultLocation ? null : mySettings.Path;

		if (!mySettings.IsDataFolder && !mySettings.IsDefaultLocation) mySettings.SaveMRU();

		LocalUserOptions.CustomSnippetsFolder = mySnippets.IsDefaultLocation ? null : mySnippets.Path;
		if (!mySnippets.IsDefaultLocation) mySnippets.SaveMRU();

		LocalUserOptions.PluginsFolder = myPlugins.IsDefaultLocation ? null : myPlugins.Path;
		if (!myPlugins.IsDefaultLocation) myPlugins.SaveMRU();

		return base.WriteControls();
	}
}

}
