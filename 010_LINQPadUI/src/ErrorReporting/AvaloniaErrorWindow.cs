/*
 * Shows an Avalonia dialog that reports a startup error and lets the user send it as a bug report.
 * The constructor builds the controls into one vertical stack. Submit disables the inputs and
 * passes the full error text, the email and the notes to ErrorReporter.SubmitFeedbackAsync. On
 * success the button reads "Successful" and the window closes a second later; on failure the base
 * error's message is shown and the inputs are enabled again.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Fonts;
using Avalonia.Threading;
using LINQPad;
using System;
using System.Threading.Tasks;
// The project's global usings bring WPF's types of the same names: this window is Avalonia's.
using Window = Avalonia.Controls.Window;
using Label = Avalonia.Controls.Label;
using TextBox = Avalonia.Controls.TextBox;
using Button = Avalonia.Controls.Button;
using StackPanel = Avalonia.Controls.StackPanel;
using Thickness = Avalonia.Thickness;
using FontFamily = Avalonia.Media.FontFamily;
using FontWeight = Avalonia.Media.FontWeight;
using Brushes = Avalonia.Media.Brushes;
using SizeToContent = Avalonia.Controls.SizeToContent;
using WindowStartupLocation = Avalonia.Controls.WindowStartupLocation;
using TextWrapping = Avalonia.Media.TextWrapping;
using Orientation = Avalonia.Layout.Orientation;
using HorizontalAlignment = Avalonia.Layout.HorizontalAlignment;

namespace ErrorReporting
{
	class AvaloniaErrorWindow : Window
	{
		Label lblError, lblSubmitMessage;
		TextBox txtExceptionName, txtDetails, txtAdditionalInfo, txtEMail;
		Button btnSubmit, btnCancel;

		/// <summary>
		/// Trimmed notes, or an empty string when the box holds null; EMail, by contrast, can
		/// return null.
		/// </summary>
		public string AdditionalInfo => txtAdditionalInfo.Text?.Trim() ?? "";
		public string? EMail => txtEMail.Text?.Trim();

		public AvaloniaErrorWindow(string? exceptionName, string? details, string? full)
		{
			Title = "LINQPad";
			Width = 450;
			SizeToContent = SizeToContent.Height;
			WindowStartupLocation = WindowStartupLocation.CenterScreen;

			// Tahoma is requested only on macOS, and any exception from creating it is swallowed,
			// leaving the default font.
			if (GlobalConstants.IsMac)
			{
				try
				{
					FontFamily = new FontFamily("Tahoma");
				}
				catch { }
			}

			var panel = new StackPanel { Margin = new Thickness(9) };

			// AddChildren returns the panel itself, and the order of the arguments is the
			// top-to-bottom order on screen. The exception-name box is hidden when exceptionName
			// is null.
			panel.AddChildren(
						lblError = new Label
						{
							Content = "An startup error has occurred:",
							Padding = new Thickness(1, 0, 0, 3),
						},
						txtExceptionName = new TextBox
						{
							Text = exceptionName ?? "",
							IsReadOnly = true,
							TextWrapping = TextWrapping.Wrap,
							Background = Brushes.Transparent,
							IsVisible = exceptionName != null,
							Margin = new Thickness(0, 0, 0, 5),
						},
						txtDetails = new TextBox
						{
							Text = details ?? "",
							TextWrapping = TextWrapping.Wrap,
							MaxHeight = 92,
							IsReadOnly = true,
							Background = Brushes.Transparent,
						},
						new Label
						{
							Content = "To report the error, click Submit.",
							Padding = default,
							FontWeight = FontWeight.Bold,
							Margin = new Thickness(1, 10, 0, 0),
						},
						new Label
						{
							Content = "Additional information (optional):",
							Padding = default,
							Margin = new Thickness(1, 10, 0, 3),
						},
						txtAdditionalInfo = new TextBox
						{
							TextWrapping = TextWrapping.Wrap,
							MinHeight = 100,
							AcceptsReturn = true,
							MaxHeight = 200,
						},
						new Label
						{
							Content = "Your email address (optional):",
							Padding = default,
							Margin = new Thickness(1, 10, 0, 3)
						},
						txtEMail = new TextBox(),
						lblSubmitMessage = new Label
						{
							Padding = default,
							Margin = new Thickness(1, 5, 0, 0),
							IsVisible = false
						},
						new StackPanel
						{
							Orientation = Orientation.Horizontal,
							Margin = new Thickness(0, 8, 0, 0),
							HorizontalAlignment = HorizontalAlignment.Right,
						}.AddChildren(
							// Add Submit and Cancel buttons
							btnSubmit = new Button { Content = "Submit", IsDefault = true, Margin = new Thickness(0, 0, 6, 0) },
							btnCancel = new Button { Content = "Cancel", IsCancel = true }
						)
					);

			this.Content = panel;

			// Once loaded, the window is activated, activated again after a 100 ms pause, and then
			// the additional-info box takes focus so the user can type straight away.
			Loaded += async (sender, args) =>
			{
				this.Activate();
				await Task.Delay(100);
				this.Activate();

				txtAdditionalInfo.Focus();
			};

			btnCancel.Click += (sender, args) => this.Close();

			btnSubmit.Click += async (sender, args) =>
			{
				btnSubmit.Content = "Working...";
				// Submit and both input boxes are disabled while the request is pending, so a
				// second click cannot send a duplicate report; Cancel stays enabled.
				btnSubmit.IsEnabled = txtAdditionalInfo.IsEnabled = txtEMail.IsEnabled = false;

				try
				{
					var email = txtEMail.Text?.Trim();
					var additionalInfo = txtAdditionalInfo.Text?.Trim();
					// Sends the full text rather than the shortened details shown above. It passes
					// core fields only, "Avalonia" as the session, and flags the app as
					// terminated. A null or empty email leaves the email field out of the post.
					await ErrorReporter.SubmitFeedbackAsync("LINQPad Bug Report", email, full, additionalInfo, true, "Avalonia", true);
					btnSubmit.Content = "Successful";
					await Task.Delay(1000);
					Close();
				}
				catch (Exception ex)
				{
					// GetBaseException reports the innermost cause, such as a network failure
					// wrapped by the HTTP call.
					lblSubmitMessage.Content = "Error: " + ex.GetBaseException().Message;
					lblSubmitMessage.IsVisible = true;
					btnSubmit.Content = "Submit";
					// Restoring the controls lets the user edit the inputs and retry. The error
					// label stays visible and is overwritten by any later failure.
					btnSubmit.IsEnabled = txtAdditionalInfo.IsEnabled = txtEMail.IsEnabled = true;
				}
			};
		}
	}
}
