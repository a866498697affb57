namespace LINQPad.UI.Dialogs;

/// <summary>
/// Edits the custom CSS of the text (HTML) results, one style sheet for the light theme and one for the dark
/// (Settings.CustomStyleSheetLocationLight/Dark). The results page takes the sheet of the current theme in its head;
/// OK saves the sheets (an emptied one is deleted) and shows the open results again with them.
/// </summary>
class ResultsStyleWindow : DialogWindow
{
	readonly TextBox _light = NewCssBox (Settings.CustomStyleSheetLocationLight), _dark = NewCssBox (Settings.CustomStyleSheetLocationDark);

	ResultsStyleWindow()
	{
		Title = "Custom Styles for Text (HTML) Results";
		Width = 700;
		Height = 550;
		Content = new DockPanel { Margin = StandardWindowContentMargin }.AddChildren (
			ButtonPanel.OKCancel().SetDock (Dock.Bottom),
			"CSS rules added to the results page, e.g.  table { font-size: 90% }".ToTextBlock().SetDock (Dock.Top).SetMargin (bottom: 5),
			new TabControl { Items = { new TabItem { Header = "Light theme", Content = _light }, new TabItem { Header = "Dark theme", Content = _dark } } });
	}

	static TextBox NewCssBox (string path) => new()
	{
		Text = File.Exists (path) ? File.ReadAllText (path) : "",
		AcceptsReturn = true,
		AcceptsTab = true,
		FontFamily = new FontFamily ("Consolas, Courier New, monospace"),
		VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
		HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
	};

	public static void Launch() => new ResultsStyleWindow().ShowDialog (true);

	public override void Accept()
	{
		try
		{
			Save (Settings.CustomStyleSheetLocationLight, _light.Text);
			Save (Settings.CustomStyleSheetLocationDark, _dark.Text);
		}
		catch (Exception ex)
		{
			MBox.ShowError ("Error writing the style sheet: " + ex.Message);
			return;
		}
		ApplyNewStyles();
		base.Accept();
	}

	static void Save (string path, string css)
	{
		if (css.Trim().Length == 0)
			File.Delete (path);
		else
		{
			Directory.CreateDirectory (Path.GetDirectoryName (path));
			File.WriteAllText (path, css);
		}
	}

	/// <summary>The custom style sheet of the current theme as a style element, or "" when there is none.</summary>
	public static string CustomStyleElement
	{
		get
		{
			var path = ThemerX.IsDark ? Settings.CustomStyleSheetLocationDark : Settings.CustomStyleSheetLocationLight;
			var css = UtilCore.Try (() => File.Exists (path) ? File.ReadAllText (path) : null);
			return string.IsNullOrWhiteSpace (css) ? "" : "<style>" + css.Replace ("</style", "<\\/style", StringComparison.OrdinalIgnoreCase) + "</style>";
		}
	}

	/// <summary>Shows the open results again, with the style sheets as they are now.</summary>
	public static void ApplyNewStyles()
	{
		foreach (var qc in MainForm.Instance?.GetQueryControlsWithCache() ?? [])
			if (qc.ResultsBrowser is OutputWebBrowser browser)
				_ = browser.ShowPageBSync();
	}
}
