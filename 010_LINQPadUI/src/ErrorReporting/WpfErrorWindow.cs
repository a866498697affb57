/*
 * Builds a WPF window that shows an exception's name and details, collects optional extra text and
 * an email address, and sends a bug report through ErrorReporter when Submit is clicked. The
 * layout is built in code with fluent extension methods that add children, set visibility and
 * adjust margins, each returning the element so calls can chain. The window opens topmost and
 * drops that after two seconds. While a submission is pending the inputs are disabled; on success
 * the window closes after a second, and on failure the error is shown and the inputs are enabled
 * again.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ErrorReporting
{
    internal class WpfErrorWindow : Window
    {
        Label lblError, lblSubmitMessage;
        TextBox txtExceptionName, txtDetails, txtAdditionalInfo, txtEMail;
        Button btnSubmit, btnCancel;

        public string AdditionalInfo => txtAdditionalInfo.Text.Trim();
        public string EMail => txtEMail.Text.Trim();

        /// <summary>
        /// The details text is only displayed, while full is what gets submitted; a null
        /// exceptionName collapses the name box and a null details shows as empty.
        /// </summary>
        public WpfErrorWindow(string exceptionName, string details, string full, string sessionID)
        {
            Title = "LINQPad";
            Width = 450;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;
            Topmost = true;

            Content = new StackPanel { Margin = new Thickness(9) }.AddChildren(new UIElement []
            {
                (lblError = new Label { Content = "An error has occurred:", Padding = new Thickness(1, 0, 0, 3)}),
                (txtExceptionName = new TextBox { Text = exceptionName??String.Empty,   IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Background = Brushes.Transparent}.SetVisible( exceptionName != null).SetMargin(bottom:5)),
                (txtDetails = new TextBox { Text = details??String.Empty,                IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Background = Brushes.Transparent, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 92}),
                new Label{Content = "To report the error, click Submit.", Padding = new Thickness(), FontWeight = FontWeights.Bold}.SetMargin(1, 10),
                new Label{Content = "Additional information (optional):", Padding = new Thickness()}       .SetMargin(1, 10, null, 3),
                (txtAdditionalInfo = new TextBox { TextWrapping = TextWrapping.Wrap, MinHeight = 100, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, AcceptsReturn = true, MaxHeight = 200}),
                new Label{Content = "Your email address (optional):",    Padding = new Thickness()}    .SetMargin(1, 10, null, 3),
                txtEMail = new TextBox(),
                lblSubmitMessage = new Label{Padding = new Thickness(), Margin = new Thickness(1, 5, 0, 0)}.SetVisible(false),
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right}
                    .AddChildren(new []
                    {
                        (btnSubmit = new Button {Content = "Submit",    IsDefault = true,   Padding = new Thickness(6, 3, 6, 3), Margin = new Thickness(0, 0, 0,  5)}),
                        (btnCancel = new Button {Content = "Cancel",    IsCancel  = true,   Padding = new Thickness(6, 3, 6, 3), Margin = new Thickness(5, 0, 0,  5)})
                    })
                    .SetMargin(top: 8)
            });

            // Focus starts in the additional-information box so the user can type straight away.
            FocusManager.SetFocusedElement(this, txtAdditionalInfo);

            btnSubmit.Click += async (sender, args) =>
            {
                try
                {
                    btnSubmit.Content = "Working...";
                    // Disabling Submit and both inputs before the await stops a second click from
                    // sending a duplicate report and freezes the text being sent.
                    btnSubmit.IsEnabled = txtAdditionalInfo.IsEnabled = txtEMail.IsEnabled = false;

                    var email = txtEMail.Text.Trim();
                    var info = txtAdditionalInfo.Text.Trim();

                    // The report carries the trimmed email and extra text read just above, plus
                    // the full text passed to the constructor and the session ID.
                    await ErrorReporter.SubmitFeedbackAsync("LINQPad Bug Report", email, full, info, false, sessionID, true);

                    btnSubmit.Content = "Successful";
                    // The one-second pause leaves "Successful" visible before the window closes.
                    await Task.Delay(1000);
                    Close();
                }
                catch (Exception ex)
                {
                    // GetBaseException reports the innermost exception's message, and the reset
                    // below lets the user edit and submit again.
                    lblSubmitMessage.Content = "Error: " + ex.GetBaseException().Message;
                    lblSubmitMessage.SetVisible(true);
                    btnSubmit.Content = "Submit";
                    btnSubmit.IsEnabled = txtAdditionalInfo.IsEnabled = txtEMail.IsEnabled = true;
                }
            };
            btnCancel.Click += (sender, args) => Close();

            // Topmost is set above so the window appears over other windows; this call is not
            // awaited and clears Topmost after 2000 ms so the window stops covering others.
            this.StartTopmostHackTask();
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
        }

       
       async void StartTopmostHackTask()
        {
            await Task.Delay(2000);
            Topmost = false;
        }

    }

    static class WpfErrorReportingExtensions
    {
        /// <summary>
        /// Null entries are skipped, so a caller can pass null for an element it does not want
        /// added.
        /// </summary>
        public static T AddChildren<T>(this T uiElement, params object[] children) where T : System.Windows.Markup.IAddChild
        {
            foreach (var c in children)
                if (c != null)
                    uiElement.AddChild(c);

            return uiElement;
        }

        public static T SetVisible<T>(this T uiElement, bool visible) where T : UIElement
        {
            uiElement.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            return uiElement;
        }
        
        /// <summary>
        /// Only sides given a value change; the rest keep the current margin. For example,
        /// SetMargin(1, 10) on a zero margin gives (1, 10, 0, 0), and a later SetMargin(top: 8)
        /// gives (1, 8, 0, 0).
        /// </summary>
        public static T SetMargin<T>(this T element, double? left = null, double? top = null, double? right = null, double? bottom = null) where T : System.Windows.FrameworkElement
        {
            if (element == null) throw new ArgumentNullException(nameof(element));
            var target = (FrameworkElement)element;
            target.Margin = new Thickness(left ?? element.Margin.Left, top ?? element.Margin.Top, right ?? element.Margin.Right, bottom ?? element.Margin.Bottom);
            return element;
        }
    }
}
