/*
 * Shows a borderless, centred text notice that closes on its own after a timeout, or earlier when
 * the returned handle is disposed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace LINQPad.UI
{
	class LoadingWindow : WindowEx
	{
		// Can be called from any thread
		public static IDisposable FlashMessage(string text, int msTimeout)
		{
			// Off the UI thread the window is created through a synchronous dispatcher Invoke;
			// with no current Application the result is null.
			if (Application.Current?.Dispatcher.CheckAccess () == true)
				return CreateWindow();
			else
				return Application.Current?.Dispatcher?.Invoke(CreateWindow);

			IDisposable CreateWindow()
			{
				var wf = new LoadingWindow(text, msTimeout);
				// The window is shown without activation, so it does not take focus.
				wf.ShowActivated = false;
				wf.Show();

				return Disposable.Create(() => wf.InvokeAsyncEx(() => wf.Close()));
			}
		}

		private TextBlock lblMessage;

		public string MessageText
		{
			get => lblMessage.Text;
			set => lblMessage.Text = value;
		}

		public LoadingWindow(string text, int msTimeout) : base(false)
		{
			WindowStartupLocation = WindowStartupLocation.CenterScreen;
			Title = "";
			WindowStyle = WindowStyle.None;
			Background = ThemerX.ContainerLowerBrushNoMica;
			SizeToContent = SizeToContent.WidthAndHeight;

			Content = lblMessage = new TextBlock
			{
				Text = text,
				Foreground = ThemerX.ControlTextBrush,
				Padding = new Thickness(30)
			};

			CloseOnTimeout(msTimeout);
		}

		private async void CloseOnTimeout(int msTimeout)
		{
			await Task.Delay(msTimeout);
			
			// Disposal may already have closed the window, so the timeout skips a second Close.
			if (IsClosed) return;
			
			Close();
		}
	}
}
