/*
 * Modal progress dialog that waits for a task the caller has already started, shows a caption and
 * an optional 0–100 progress bar, and ends with a DialogResult. Its Cancel button fires the
 * caller's token source and closes at once. The task's outcome is ignored after a cancel. On
 * success it can close itself, and errors go either to a message box or to the application's fault
 * handler. Download wires a file download into this dialog.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using LINQPad.Web;
using System.Windows;
using System.Windows.Controls;

namespace LINQPad.UI;
#nullable disable

class WorkerWindow : DialogWindow
{
	/// <summary>
	/// Calling DownloadAsync starts the download before the window exists; the dialog only observes
	/// it. Every error is shown to the user, and a null dialog result counts as false.
	/// </summary>
	public static bool Download(string uri, string filePath, string userFriendlyName, bool deleteExistingFile)
	{
		var cts = new CancellationTokenSource();
		var progress = new Progress<int>();
		
		async Task DownloadAsync()
		{
			if (deleteExistingFile && File.Exists(filePath))
				await Retry.TryDeleteFileAsync(filePath, 3000).CAF();
			
			var client = WebHelper.GetHttpClient();

			await client.DownloadToFileAsync(uri, filePath, cts.Token, progress).CAF();
		}
		
		var window = new WorkerWindow(
			DownloadAsync(),
			$"Downloading {userFriendlyName}...",
			true,
			_ => true,
			cts,
			progress);
		
		return window.ShowDialog(true).GetValueOrDefault();
	}
	
	Button btnClose;
	ProgressBar progressBar;
	Label lblProgress;
	string _workingCaption;
	bool _canceled, _done, _error, _closeOnComplete;
	Func<Exception, bool> _reportErrorToUser;
	CancellationTokenSource _cancelSource;
	
	public WorkerWindow(Task task, string workingCaption, bool closeOnComplete, 
		Func<Exception, bool> reportErrorToUser = null,
		CancellationTokenSource cancelSource = null,
		Progress<int> progress = null)
	{
		Width = 500 * ThemerX.CombinedZoom;
		SizeToContent = SizeToContent.Height;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;
		ResizeMode = ResizeMode.NoResize;
		
		Init();
		
		_closeOnComplete = closeOnComplete;
		_workingCaption = workingCaption;
		_reportErrorToUser = reportErrorToUser;
		_cancelSource = cancelSource;
		
		if (progress != null)
		{
			// Reported percentages are clamped, so -5 shows as 0 and 130 as 100. Without a
			// Progress source, the bar is hidden.
			progress.ProgressChanged += (sender, percent) =>
			{
				progressBar.Value = Math.Min(100, Math.Max(0, percent));
			};
		}
		else
			progressBar.SetVisible(false);
		
		lblProgress.Content = Title = workingCaption;
		
		// Completion handling waits for Loaded because WPF accepts a DialogResult only once the
		// window is showing as a dialog.
		Loaded += (s, e) => HandleCompletion(task);
	}
	
	public object Result { get; private set; }

	public string CancelText
	{
		get => btnClose.Content as string;
		set => btnClose.Content = value;
	}
	
	public string ProgressMessage
	{
		get
		{
			return _workingCaption;
		}
		set
		{
			if (_workingCaption == value) return;
			_workingCaption = value;
			// Marshalled through the dispatcher so the caption can be changed from a worker
			// thread. An unchanged value does no work.
			DispatcherExtensions.InvokeAsyncEx(this, () =>
			{
				lblProgress.Content = _workingCaption;
			});
		}
	}
	
	void Init()
	{
		Content = new StackPanel().AddChildren(
			(lblProgress = new Label { Padding = new Thickness(13), HorizontalAlignment = HorizontalAlignment.Center }),
			(btnClose = new Button { Content = "Cancel", HorizontalAlignment = HorizontalAlignment.Center }.WithMargin(bottom: 12)),
			progressBar = new ProgressBar { Height = 4, IsIndeterminate = false }
		);
	
		// IsCancel lets Escape trigger the same handler as clicking the button.
		btnClose.IsCancel = true;
		btnClose.Click += btnClose_Click;
	}
	
	async void HandleCompletion(Task task)
	{
		if (_canceled)
			return;
			
		HandleCompletion(await task.OnAnyError());
	}

	/// <summary>
	/// A null exception means success. A cancel by the user sets _canceled, so any later outcome is
	/// ignored.
	/// </summary>
	void HandleCompletion(Exception ex)
	{
		if (_canceled)
			return;
		
		progressBar.SetVisible(false);
		
		if (ex != null)
		{
			if (!IsClosed && DialogResult == null)
				DialogResult = false;
				
			_error = _done = true;
			
			ex = ex.WithoutWrappers();
			
			// Cancellation closes the dialog quietly with false and is never reported.
			if (ex is OperationCanceledException)
				return;
				
			if (_reportErrorToUser != null && _reportErrorToUser(ex))
			{
				MBox.ShowError("An error occurred processing the request.\r\n\r\n" + ex.ToExpandedString());
			}
			else
			{
				AppHost.Instance.Fault(ex);
			}
		}
		else
		{
			lblProgress.Content = "Completed.";
			btnClose.Content = "Close";
			btnClose.IsDefault = true;
			_done = true;
			
			// The window closes itself only while visible. If the task finishes earlier,
			// OnActivated closes it later.
			if (_closeOnComplete && !_error && IsVisible && !IsClosed && DialogResult == null)
				DialogResult = true;
		}
	}
	
	protected override void OnActivated(EventArgs e)
	{
		base.OnActivated(e);
		
		if (_closeOnComplete && !_error && _done && !IsClosed && DialogResult == null)
			DialogResult = true;
	}
	
	/// <summary>
	/// Before completion it cancels and closes with false. After completion it closes with true
	/// unless an error was recorded.
	/// </summary>
	void btnClose_Click(object sender, EventArgs e)
	{
		if (_done)
		{
			if (!IsClosed && DialogResult == null)
				DialogResult = !_error;
		}
		else
		{
			_canceled = true;
			if (_cancelSource != null)
				_cancelSource.Cancel();
				
			if (!IsClosed && DialogResult == null)
				DialogResult = false;
		}
	}
}
