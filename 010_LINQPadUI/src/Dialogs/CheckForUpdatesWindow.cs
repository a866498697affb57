/*
 * A dialog that asks the update server for the latest beta, release and optional versions,
 * compares them with the running version, and shows a status message with either a download button
 * or a beta link. The constructor builds the layout, wires the buttons and starts the first check,
 * and the proxy button reruns the check after its options window is confirmed. Each check replaces
 * a shared cancellation source, so a newer check silences any older one that is still awaiting.
 */
namespace LINQPad.UI.Dialogs
{
	internal class CheckForUpdatesWindow : DialogWindow
	{
		CancellationTokenSource _cancelSource = new ();
		Button btnProxy, btnDownloadUpdate, btnCancel;
		TextBlock lblMessage;
		WpfLinkLabel llBeta;

		public CheckForUpdatesWindow()
		{
			Title = "Check for Updates";
			Width = 350 * ThemerX.CombinedZoom;
			SizeToContent = SizeToContent.Height;
			ResizeMode = ResizeMode.NoResize;

			Content = new StackPanel {
				Margin = new Thickness (12),
	
				Children = {
					"LINQPad automatically downloads updates on startup.".ToTextBlock (true, true, 2),
					"If you are behind an HTTP proxy that requires configuration, click the button below:"
						.ToTextBlock (true, true, 1.5),

					(btnProxy = new Button {
						Content = "Specify Web Proxy...",
						HorizontalAlignment = System.Windows.HorizontalAlignment.Left
					}.SetMargin (-1, 10, null, 10)),

					new GroupBox {
						Header = "Status"
					}
					.SetMargin (-1, null, null, 10)
					.SetPadding (5, 5, 5, 3)
					.AddChildren (
						lblMessage = "".ToTextBlock (true, true, 1.5)
					),

					(llBeta = new WpfLinkLabel (() => Web.WebHelper.LaunchBrowser ("http://www.downloads.example/Beta9.aspx#beta")) {
						Text = "www.downloads.example/Beta9.aspx#beta"
					}
						.SetVisible (false)),

					new ButtonPanel().AddChildren (
						btnDownloadUpdate = new Button { Content = "Download Now" }.SetVisible (false).LeftAligned(),
						btnCancel = new Button { Content = "Close", IsCancel = true }
					)
				}
			};

			// The check reruns only when the options window returns true; a cancelled proxy edit
			// leaves the current status.
			btnProxy.Click += delegate {
				if (new OptionsWindow (null, OptionsPanelWebProxy.PanelText, alternateOpen: false).ShowDialog (true) == true)
					RunCheck();
			};

			btnDownloadUpdate.Click += delegate {
				// Only reachable once a check has made this button visible; the dialog then closes
				// with a true result.
				UIProgram.DownloadUpdates (null, logoutIfConnected: true);
				DialogResult = true;
			};

			btnCancel.Click += (_, _) => DialogResult = false;

			RunCheck();
		}

		/// <summary>
		/// Called from the constructor and the proxy handler; query exceptions are caught here
		/// because an async void method has no caller to observe them.
		/// </summary>
		async void RunCheck()
		{
			// Cancelling the previous source makes any earlier run return at its next token check
			// instead of overwriting the label; the local token ties this run to its own source.
			_cancelSource.Cancel();
			_cancelSource = new();
			var token = _cancelSource.Token;
			
			lblMessage.Text = "";
			
			// During this pause a newer call can cancel this run before any query is sent.
			await Task.Delay (500);
			if (token.IsCancellationRequested) return;
			
			lblMessage.Text = "Checking...";

			Version? _latestBeta, _latestRelease = null, _latestOptionalRelease = null;

			try
			{
				_latestBeta = await UpdateManager.QueryLatestVersionAsync (false, null, UpdateManager.VersionKind.Beta);
				// Release and optional versions are fetched only if a beta version came back;
				// otherwise they stay null.
				if (_latestBeta != null && !token.IsCancellationRequested)
				{
					_latestRelease = await UpdateManager.QueryLatestVersionAsync (false, null, UpdateManager.VersionKind.Release);
					if (token.IsCancellationRequested) return;

					_latestOptionalRelease = await UpdateManager.QueryLatestVersionAsync (false, null, UpdateManager.VersionKind.Optional);
					if (token.IsCancellationRequested) return;
				}
			}
			catch (Exception ex)
			{
				Log.Write (ex);
				if (token.IsCancellationRequested) return;
				// Shows the innermost exception's message, unless a newer run has taken over.
				lblMessage.Text = ex.GetBaseException().Message;
				return;
			}
			
			if (token.IsCancellationRequested) return;

			var currentVersion = AppVersion.Version;

			// Branches are tested in order and the first match wins.
			if (_latestBeta == null)
			{
				lblMessage.Text = "Unable to communicate with the update server. Check your Internet connection and proxy settings.";
				lblMessage.Foreground = ThemerX.RedTextBrush;
			}
			else if (_latestBeta > currentVersion && Settings.IsBetaUpdateStream && _latestBeta > _latestOptionalRelease)
			{
				lblMessage.Text = "A more recent beta is available for download.";
				btnDownloadUpdate.SetVisible (true);
				lblMessage.Foreground = ThemerX.RedTextBrush;
			}
			else if (_latestRelease > currentVersion)
			{
				lblMessage.Text = "A newer release version is available.";
				lblMessage.Foreground = ThemerX.RedTextBrush;
				btnDownloadUpdate.SetVisible (true);
			}
			else if (_latestOptionalRelease > currentVersion)
			{
				// When updates are deferred, the note about automatic installation is left out.
				lblMessage.Text = "An update is available" + (UpdateManager.UpdatesDeferred ? "." :
							" and will install automatically within two weeks.") +
						" You can download it now by clicking the button below.";
						
				btnDownloadUpdate.SetVisible (true); 
				lblMessage.Foreground = ThemerX.RedTextBrush;
			}
			else if (_latestBeta > currentVersion && currentVersion > _latestOptionalRelease)
			{
				// Example: current 5.2, release 5.2, optional 5.1, beta 5.3, not on the beta
				// stream: the release and optional branches fail, and 5.3 > 5.2 > 5.1 selects this
				// branch.
				lblMessage.Text = "A more recent beta is available for download:";
				lblMessage.Foreground = ThemerX.RedTextBrush;
				llBeta.SetVisible (true);
			}
			else if (_latestBeta > currentVersion)
			{
				lblMessage.Text = "You have the latest release version. A beta of the next version is available here:";
				lblMessage.Foreground = ThemerX.GreenTextBrush;
				llBeta.SetVisible (true);
			}
			else
			{
				lblMessage.Text = "You have the latest version, and your Internet connection is fine.";
				lblMessage.Foreground = ThemerX.GreenTextBrush;
			}
		}
	}
}
