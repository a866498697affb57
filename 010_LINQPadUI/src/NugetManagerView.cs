using NuGet.Protocol.Core.Types;

namespace LINQPad.UI;
#nullable enable

/// <summary>
/// What NugetManagerWindow shows of its NugetManager, in its plainest form: the packages of the query (Remove takes one
/// out), a search box over the package sources, the packages found with their versions, and Install, which downloads
/// the chosen version (the latest when none is chosen) with its dependencies and adds it to the query's packages.
/// </summary>
class NugetManagerView : DockPanel
{
	readonly NugetManager _manager;
	readonly TextBox txtSearch = new() { MinWidth = 300 };
	readonly ListBox lstReferences = new() { MinWidth = 300 }, lstResults = new();
	readonly ComboBox cboVersions = new() { MinWidth = 120 };
	readonly TextBlock lblStatus = new();

	public NugetManagerView (NugetManager manager)
	{
		_manager = manager;
		Button btnSearch, btnInstall, btnRemove;
		Margin = new Thickness (10);
		this.AddChildren (
			new DockPanel().SetDock (Dock.Left).SetMargin (right: 10).AddChildren (
				"Packages of this query:".ToTextBlock().SetDock (Dock.Top).SetMargin (bottom: 4),
				(btnRemove = new Button { Content = "_Remove" }).SetDock (Dock.Bottom).SetMargin (top: 6),
				lstReferences),
			new StackPanel { Orientation = Orientation.Horizontal }.SetDock (Dock.Top).SetMargin (bottom: 6).AddChildren (
				txtSearch, (btnSearch = new Button { Content = "_Search", IsDefault = true }).SetMargin (left: 6)),
			new StackPanel { Orientation = Orientation.Horizontal }.SetDock (Dock.Bottom).SetMargin (top: 6).AddChildren (
				"Version:".ToTextBlock().SetMargin (right: 6), cboVersions,
				(btnInstall = new Button { Content = "_Install" }).SetMargin (left: 6, right: 10), lblStatus),
			lstResults);

		btnSearch.Click += (_, _) => _ = ShowSearchAsync (_manager.SearchAsync (txtSearch.Text));
		lstResults.SelectionChanged += async (_, _) =>
		{
			cboVersions.ItemsSource = null;
			if ((lstResults.SelectedItem as ListBoxItem)?.Tag is IPackageSearchMetadata found)
				cboVersions.ItemsSource = (await found.GetVersionsAsync()).Select (v => v.Version).OrderByDescending (v => v).ToArray();
		};
		btnInstall.Click += async (_, _) =>
		{
			if ((lstResults.SelectedItem as ListBoxItem)?.Tag is not IPackageSearchMetadata found) return;
			var package = new NuGetPackageRef (found.Identity.Id, false, cboVersions.SelectedItem as NuGet.Versioning.NuGetVersion);
			lblStatus.Text = "Downloading " + package.ID + "...";
			var result = await _manager.InstallAsync (package);
			lblStatus.Text = "";
			// Shows the error, or asks to accept the licences (declining takes the package out again).
			if (!NuGetUIServices.ResolveWithUI (result)) _manager.Remove (package);
			ShowReferences();
		};
		btnRemove.Click += (_, _) =>
		{
			if (lstReferences.SelectedItem is NuGetPackageRef package) _manager.Remove (package);
			ShowReferences();
		};
		ShowReferences();
	}

	void ShowReferences () => lstReferences.ItemsSource = _manager.NuGetReferences;

	/// <summary>Shows the packages that the search finds (or its error) when it ends.</summary>
	public async Task ShowSearchAsync (Task search)
	{
		lblStatus.Text = "Searching...";
		try
		{
			await search;
			lblStatus.Text = _manager.SearchResults.Length == 0 ? "No packages found." : "";
		}
		catch (Exception ex)
		{
			lblStatus.Text = ex.Message;
		}
		lstResults.ItemsSource = _manager.SearchResults.Select (r => new ListBoxItem
		{
			Content = r.Identity.Id + " " + r.Identity.Version + (string.IsNullOrEmpty (r.Description) ? "" : " - " + r.Description),
			Tag = r
		}).ToArray();
	}
}
