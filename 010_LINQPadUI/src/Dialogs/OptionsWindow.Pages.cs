using LINQPad.NuGetInterop;

namespace LINQPad.UI.Dialogs;

partial class OptionsWindow
{
	partial void AddPanels (List<OptionsPanel> panels) => panels.AddRange (
	[
		new OptionsPanelGeneral (this),
		new OptionsPanelFolders(),
		new OptionsPanelEditorAutoCompletion(),
		new OptionsPanelEditorCodeFormatting(),
		new OptionsPanelVi(),
		new OptionsPanelFile(),
		new OptionsPanelResults(),
		new OptionsPanelDataFormatting(),
		new OptionsPanelExecution(),
		new OptionsPanelScripts(),
		new OptionsPanelDebugger(),
		new OptionsPanelKeyboard(),
		new OptionsPanelNuGet(),
		new OptionsPanelWebProxy(),
	]);

	partial void SaveOptions()
	{
		UserOptions.Instance.SaveAndOverwrite();
		LocalUserOptions.Instance.SaveAndOverwrite();
		AutoFormatOptions.Instance.SaveAndOverwrite();
	}

	/// <summary>The General page previews theme changes; once the dialog closes, the saved (or, after Cancel, the old) theme applies.</summary>
	protected override void OnClosed (EventArgs e)
	{
		base.OnClosed (e);
		if (!Panels.Any (p => p.ThemeChanged)) return;
		ThemerX.ForceDarkPreview = ThemerX.ForceSystemTheme = null;
		ThemerX.BlackPointPreview = null;
		ThemerX.ProcessThemeChange();
	}

	/// <summary>While the zoom changes, text is laid out for any scale (ideal), and as the screen shows it at 100%.</summary>
	public void UpdateGlobalZoomTextSettings() =>
		this.WithTextFormattingMode (ThemerX.GlobalZoom == 1 ? null : TextFormattingMode.Ideal);

	/// <summary>After the package sources changed: NuGet reads them anew (and forgets the credentials of the old ones).</summary>
	public void RefreshOldNuGetSources()
	{
		NuGetClient.ClearCredentialCache();
		NuGetOptions.Refresh();
	}
}
