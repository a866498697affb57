/*
 * Shows a NuGet package manager in a dialog by seeding a NugetManager with existing package
 * references and showing its view as the window content. ShowStandalone opens it for the current
 * query, waits for it to close, then copies back the chosen references and merges the new
 * namespaces into the query. The first activation starts the search view. Closing asks for
 * confirmation while downloads are active, then disposes the web proxy and notifies the manager.
 */
namespace LINQPad.UI;
#nullable enable

class NugetManagerWindow : DialogWindow
{
	readonly NugetManager nugetManager = new();
	readonly NugetManagerView _view;
	bool _activated;
	/// <summary>
	/// Set in the constructor and released and cleared in OnClosed.
	/// </summary>
	IDisposable? _pushNuGetProxy;

	/// <summary>
	/// The NuGet package selected by the user.
	/// </summary>
	public NuGetPackageRef[] NuGetReferences => nugetManager.NuGetReferences;

	/// <summary>
	/// Namespaces to add.
	/// </summary>
	public string[] NamespacesToAdd => [.. nugetManager.NamespacesToAdd.Values.SelectMany (s => s)];

	public bool IsDisposed => false;

	public static void ShowStandalone()
	{
		if (MainForm.Instance?.CurrentQuery is not { } query) return;

		var dlg = new NugetManagerWindow (MainForm.Instance, forDrivers: false, query.NuGetReferences, query.FrameworkResolver.MajorMinorString);
		dlg.ShowDialog (true);

		query.NuGetReferences        = dlg.NuGetReferences;
		// Union drops duplicate namespaces, and the result is sorted.
		query.AdditionalNamespaces  = [.. query.AdditionalNamespaces.Union (dlg.NamespacesToAdd).OrderBy (x => x)];
		MainForm.Instance?.Activate();
	}

	public NugetManagerWindow (Window owner, bool forDrivers, NuGetPackageRef[]? existingNuGetReferences = null, string? netCoreVersion = null)
	{
		// Shows a notice only for non-driver use below Premium; the window still opens.
		if (!forDrivers && MainForm.Instance != null && MainForm.Instance.Edition < MainForm.EditionLevel.Premium)
			MBox.Show ("As you don't have LINQPad Premium Edition, you can only search for " +
					   "NuGet packages that include LINQPad samples.", icon: MessageIcon.Information);

		var windows = Application.Current.Windows.OfType<Window>().ToArray();

		Owner  = owner;
		// Scales the base size by zoom, e.g. a zoom of 1.25 gives 1000 by 1875.
		Height = 800 * ThemerX.CombinedZoom;
		Width  = 1500 * ThemerX.CombinedZoom;

		PreconstrainWindowSize();
		Premuzzle();

		if (!forDrivers)
			Title = "NuGet Package Manager - .NET " + (netCoreVersion ?? $"{FrameworkResolver.Default.ParsedNetCoreVersion.Major}.{FrameworkResolver.Default.ParsedNetCoreVersion.Minor}");

		_pushNuGetProxy = new Web.PushNuGetWebProxy();

		// The manager is initialized before the window first activates (WPF raises Activated before Loaded).
		nugetManager.NuGetReferences = existingNuGetReferences ?? [];
		nugetManager.Initialize (forDrivers, netCoreVersion);
		nugetManager.Window = this;
		Content = _view = new NugetManagerView (nugetManager);
	}

	protected override void OnActivated (EventArgs e)
	{
		base.OnActivated (e);

		// Activated fires whenever the window regains focus, so this flag limits the search to the
		// first activation.
		if (_activated) return;
		_activated = true;

		_ = _view.ShowSearchAsync (nugetManager.FirstActivated());
	}

	protected override void OnClosing (System.ComponentModel.CancelEventArgs e)
	{
		var activeDownloads = nugetManager.ActiveDownloads.Count;

		if (activeDownloads > 0 && !Settings.IsShuttingDown)
		{
			var msg = activeDownloads == 1 ? "A download is" : activeDownloads + " downloads are";
			msg += " still active. Cancel?";
			if (MBox.Show (msg, icon: MessageIcon.Warning, buttons: MessageBoxButton.YesNo) == MessageBoxResult.No)
				e.Cancel = !Settings.IsShuttingDown;
		}

		base.OnClosing (e);
	}

	protected override void OnClosed (EventArgs e)
	{
		_pushNuGetProxy?.Dispose();
		_pushNuGetProxy = null;

		base.OnClosed (e);

		nugetManager.OnClosed();
	}
}
