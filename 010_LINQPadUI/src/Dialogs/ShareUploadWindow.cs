/*
 * Two dialogs for sharing a query script: one asks the user to type a confirmation, and the other
 * uploads the script, shows the resulting URI and lets the user copy it or take the upload back.
 * The upload window starts both its dot animation and the upload once it has loaded. It serializes
 * the query, with extension paths and package references from the supplied task, and sends it with
 * the stored update key. When the service returns an update URI, a line is added to a history file
 * and the Cancel button turns into Undo or Delete. The _running flag, shared by Animate, Stop and
 * OnClosing, ends the animation loop.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;
using System.IO;
using System.ComponentModel;
using System.Threading;

namespace LINQPad.UI.Dialogs;

class ShareUploadWindow : DialogWindow
{
	/// <summary>
	/// Keeps the Animate loop going; Stop and OnClosing clear it.
	/// </summary>
	bool _running;
	long _updateKey;
	/// <summary>
	/// Stays set while the upload is pending, and Upload nulls it on success, which is how the
	/// Cancel handler tells an upload in progress from a finished one.
	/// </summary>
	CancellationTokenSource? _cancelSource;
	Button btnClose, btnCancel, btnCopy;
	Label lblUploading, lblUploaded, lblUri, lblMessage;
	TextBlock lblError;
	StackPanel panCopy;
	CheckBox chkAlwaysCopy;
	
	string? _shareUri, _updateUri;
	bool _alreadyThere;
	bool _redactedLogin;
	Task<(string[] extensionPaths, NuGetPackageRef[] packages)> _myExtensionDependencies;
	string _queryName;
	QueryCore _query;
	
	public ShareUploadWindow(QueryCore query, Task<(string[] extensionPaths, NuGetPackageRef[] packages)> myExtensionDependencies)
	{
		_running = true;
		_updateKey = UserOptionsLive.Instance.InstantShareUpdateKey;
		_cancelSource = new CancellationTokenSource();
		_query = query;
		_queryName = query.Name;
		_myExtensionDependencies = myExtensionDependencies;
		_redactedLogin = query.Repository != null && query.Repository.HasRedactableContent();
		
		Width = 400 * ThemerX.CombinedZoom;
		SizeToContent = SizeToContent.WidthAndHeight;
		Title = "Share Query";
		ResizeMode = ResizeMode.NoResize;
		
		var pnl = new StackPanel { Margin = StandardWindowContentMargin };
		
		pnl = pnl.AddChildren(
			lblUploading = new Label
			{
				Content = "Uploading..",
				Padding = default,
			}.SetMargin(1, bottom: 10),
			
			lblUploaded = new Label
			{
				Content = "A copy of your script has been shared to this URI:",
				Padding = default,
			}
			.SetMargin(1, bottom: 10)
			.SetVisible(false),

			lblError = new TextBlock () { Text = "Error", FontWeight = FontWeights.Bold, MaxWidth = 400 }
			.WithWrapping()
			.BindToTheme(ForegroundProperty, "RedTextBrush")
			.SetMargin(1)
			.SetVisible(false),

			lblUri = new Label
			{
				Content = "https://",
				Padding = default,
				FontWeight = FontWeights.Bold
			}
			.SetMargin(1, bottom: 11)
			.SetVisible(false),
			
			panCopy = new StackPanel { Orientation = Orientation.Horizontal, Visibility = Visibility.Hidden }.AddChildren(
				btnCopy = new Button()
				{
					Content = "_Copy URI to clipboard",
				}.SetMargin(right: 15),
				
				chkAlwaysCopy = new CheckBox { Content = "_Always copy to clipboard" }
			),
			
			lblMessage = new Label
			{
				Padding = default,
				FontWeight = FontWeights.Bold,
			}.SetMargin(1, top: 15).SetVisible(false),
			
			ButtonPanel.OKCancel(out btnClose, out btnCancel, defaultButton: "OK")
				.SetMargin(top: 25)
		);

		// The Cancel button has two roles: during the upload it cancels the token and disables
		// itself, and after an upload that returned an update URI it becomes Undo or Delete.
		btnCancel.Click += (sender, args) =>
		{		
			if (_cancelSource != null)
			{
				_cancelSource.Cancel();
				btnCancel.IsEnabled = false;
			}
			else if (!string.IsNullOrEmpty(_updateUri))
			{
				btnCancel.Content = _alreadyThere ? "Deleting..." : "Undoing...";
				btnClose.IsEnabled = true;
				Delete();
			}
		};
		
		btnCopy.Click += (sender, args) =>
		{
			CopyToClipboard();
			btnClose.Focus();
		};
		
		chkAlwaysCopy.IsChecked = UserOptionsLive.Instance.AlwaysCopyInstantShareUri;
		// The option is saved as soon as the box is clicked; a null IsChecked counts as unchecked.
		chkAlwaysCopy.Click += (sender, args) => UserOptionsLive.Instance.AlwaysCopyInstantShareUri = chkAlwaysCopy.IsChecked.GetValueOrDefault();
		
		Content = pnl;
		
		// Starting from Loaded means every label and button that Upload and Animate update already
		// exists.
		Loaded += (sender, args) =>
		{
			Animate();
			Upload();
			btnClose.Focus();
		};
	}

	/// <summary>
	/// Adds one dot per second while _running holds, so after three seconds the label reads
	/// "Uploading.....". Each await resumes on the UI thread, which lets the label be updated
	/// directly.
	/// </summary>
	async void Animate()
	{
		while (_running)
		{
			lblUploading.Content += ".";
			await Task.Delay(1000);
		}
	}
	
	void Stop()
	{
		_running = false;
		lblUploading.SetVisible(false);
	}

	/// <summary>
	/// Ends the animation, shows the message and leaves only the Close button usable.
	/// </summary>
	void SetError (string msg)
	{
		Stop ();
		lblError.SetVisible(true);
		lblError.Text = msg;
		btnCancel.IsEnabled = false;
		btnClose.IsEnabled = true;
	}
	
	async void Upload()
	{
		var ms = new MemoryStream();
		var writer = new StreamWriter(ms);
		
		var myExtDependencies = _myExtensionDependencies.GetResult();
		_query.WriteTo(writer, _query.FilePath, true, true, myExtDependencies.extensionPaths, myExtDependencies.packages);
		// Flush pushes the writer's buffered text into the MemoryStream; without it ToArray could
		// return an incomplete script.
		writer.Flush();
		
		Web.InstantShare.UploadResult result;
		
		try
		{
			// Runs on the thread pool so the UI stays responsive, and the token lets Cancel abort
			// the request. The message of a failure carries the service's reply.
			result = await Task.Run(() => Web.InstantShare.UploadAsync(ms.ToArray(), _updateKey, _cancelSource.Token));
		}
		catch (OperationCanceledException)
		{
			SetError ("Upload cancelled.");
			Stop();
			return;
		}
		catch (Exception ex)
		{	
			SetError ("Error: " + ex.Message);
			return;
		}

		// Clearing the source switches the Cancel handler from aborting the request to undoing or
		// deleting.
		_cancelSource = null;
		
		var shareUri = result.ShareUri;
		// Without an update URI nothing is written to the history and Undo/Delete stays disabled.
		_updateUri = result.UpdateUri;
		// An identical script already there turns the button into Delete instead of Undo.
		_alreadyThere = result.AlreadyThere;
		
		if (!string.IsNullOrEmpty(_updateUri))
		{
			// The folder is created if it is missing; AppendAllText creates the file itself on
			// first use.
			if (!Directory.Exists(SpecialFolders.UserDataLINQPad))
				Directory.CreateDirectory(SpecialFolders.UserDataLINQPad);

			var path = Path.Combine(SpecialFolders.UserDataLINQPad, "InstantShareHistory.txt");
			// Each record is one comma-separated line: a sortable local timestamp in
			// yyyy-MM-ddTHH:mm:ss form, the query name, the share URI and the update URI.
			File.AppendAllText(path, $"{DateTime.Now:s},{_queryName},{shareUri},{_updateUri}\r\n");
		}

		_shareUri = shareUri;
		Stop();
		btnClose.IsEnabled = true;

		lblUri.Content = _shareUri;
		lblUploaded.Visibility = lblUri.Visibility = panCopy.Visibility = Visibility.Visible;
		
		if (chkAlwaysCopy.IsChecked.GetValueOrDefault())
			CopyToClipboard();
		
		if (_redactedLogin)
			lblMessage.Content = "Connection login details were redacted.";
		else
			lblMessage.Content = "Tip: Share again to recover a lost URI.";
				
		// With no update URI there is nothing to delete, so the button is disabled.
		if (string.IsNullOrEmpty(_updateUri))
		{
			btnCancel.IsEnabled = false;
		}
		else 
		{
			if (_alreadyThere)
			{
				lblUploaded.Content = "Your script was shared to this URI:";
				btnCancel.Content = "_Delete";
				lblMessage.Content = "You previously uploaded an identical script from this machine.\r\nTo delete, use the button below.";
			}
			else
			{
				btnCancel.Content = "_Undo";
			}
			
			// Turning IsCancel off stops the Escape key from triggering the Undo or Delete action,
			// so deleting needs an explicit click.
			btnCancel.IsCancel = false;
		}
		
		if (lblMessage.Content != null) lblMessage.SetVisible(true);
		btnCopy.Focus();
	}
	
	bool _deleted;
	
	async void Delete()
	{
		// The flag means only the first click sends a delete request; later clicks return at once.
		if (_deleted) return;
		_deleted = true;
		
		// Both buttons stay disabled while the request runs, so the dialog cannot be closed
		// partway through a delete.
		btnCancel.IsEnabled = btnClose.IsEnabled = false;
		
		try
		{
			await Task.Run(() => Web.InstantShare.DeleteAsync (_updateUri));
		}
		catch (Exception ex)
		{
			// On failure the button reads "Error" and only Close is enabled again.
			SetError (ex.Message);
			btnCancel.Content = "Error";
			btnClose.IsEnabled = true;
			return;
		}

		btnCancel.Content = _alreadyThere ? "Deleted" : "Undone";
		btnClose.IsEnabled = true;
		lblMessage.Content = "Uploaded content deleted.";
		// The URI controls are greyed out once the shared content has been deleted.
		lblUri.IsEnabled = lblUploaded.IsEnabled = btnCopy.IsEnabled = chkAlwaysCopy.IsEnabled = false;
	}
	
	/// <summary>
	/// Disabling the button leaves its new caption as the confirmation that the copy happened.
	/// </summary>
	void CopyToClipboard()
	{
		UIProgram.SetClipboardText (_shareUri);
		btnCopy.Content = "Copied to clipboard";
		btnCopy.IsEnabled = false;
	}
	
	protected override void OnClosing(CancelEventArgs e)
	{
		// Ends the Animate loop when the window closes.
		_running = false;
		base.OnClosing(e);
	}
}

/// <summary>
/// The user must type Y or Yes before the upload is accepted.
/// </summary>
class ShareConfirmationDialog : DialogWindow
{
	TextBox txtConfirm;
	Button btnOK;

	public ShareConfirmationDialog()
	{
		Width = 370;
		SizeToContent = SizeToContent.Height;
		Title = "Upload to Instant Share";
		ResizeMode = ResizeMode.NoResize;
		
		var pnl = new StackPanel { Margin = StandardWindowContentMargin }.AddChildren(
			"This uploads your script to a public URI. You should first check that it contains no sensitive information.".ToTextBlock(true, true, 1.4),

			new WpfLinkLabel(() => MainForm.DisplayHtmlFile(System.Text.Encoding.UTF8.GetBytes(LINQPad.UI.Properties.Resources.ShareQueryNotes), "InstantShareNotes.html"))
			{
				Text = "Tell me more"
			}.SetMargin(top: 4, bottom: 11),
			
			new Label { Content = "Would you like to proceed? (Type Y or Yes)", Padding = default },
			txtConfirm = new TextBox().SetMargin(top: 4, bottom: 6),
			
			ButtonPanel.OKCancel(out btnOK, defaultButton: "OK")
		);
		
		Content = pnl;

		EnableControls();
		txtConfirm.Focus();

		txtConfirm.TextChanged += (sender, args) => EnableControls();
	}

	/// <summary>
	/// The text is trimmed and lower-cased, so " YES " and "y" both confirm. Anything else,
	/// including an empty box, never reaches base.Accept.
	/// </summary>
	public override void Accept()
	{
		bool confirmed;

		switch (txtConfirm.Text.Trim().ToLowerInvariant())
		{
			case "y":
			case "yes": confirmed = true; break;
			default: confirmed = false; break;
		}

		if (confirmed) base.Accept();
	}
	
	void EnableControls()
	{
	}
}
