/*
 * Builds a message window in code from a message, an icon, a row of caller-named buttons, an
 * optional checkbox and an optional link, and reports which button closed it as an index into the
 * button texts. The static Show overloads all funnel into one that runs a modal window through the
 * owner's thread-safe dialog helper. ShowAsync instead creates a topmost modeless window on the
 * application dispatcher and completes when that window closes. The constructor validates the
 * indexes and presets the result to the cancel index, so closing without a button reports cancel.
 * Button clicks and link callbacks overwrite that result before they close the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace LINQPad.UI;

class MessageBoxEx : IDisposable
{
    /// <summary>
    /// Cancel index meaning no button answers Escape; a window closed any other way then reports
    /// -1.
    /// </summary>
    const int NoCancelButton = -1;

    Window window;
    TextBlock tbMessage;
    CheckBox chk;
    StackPanel panButtons,
               panMessage;
    DockPanel panMainStack;
    WpfLinkLabel llCopy;
    /// <summary>
    /// Set only when a modeless window closes; it stops the focus retry loop early.
    /// </summary>
    bool        _closed;

    /// <summary>
    /// Seeded by the Show overloads before the window opens, then kept in sync by the checkbox's
    /// Checked and Unchecked handlers.
    /// </summary>
    public bool IsCheckBoxChecked;

    const double MessageMaxWidth = 520;

    /// <summary>
    /// Clamps indexes instead of throwing. An out-of-range accept index becomes null, so there is
    /// no default button. A null or out-of-range cancel index becomes NoCancelButton; for example,
    /// cancel 5 with three options yields -1. A null options array becomes empty, and the
    /// constructor turns that into a single OK button.
    /// </summary>
    internal static int ShowForDriver (string message, string[] options, int? acceptButton, int? cancelButton)
    {
        options ??= [ ];
        if (acceptButton < 0 || acceptButton >= options.Length)
            acceptButton = null;
        // A null cancelButton makes the comparison false, so false == false selects
        // NoCancelButton; this is also why .Value below always has a value.
        if (cancelButton >= 0 == false || cancelButton >= options.Length)
            cancelButton = NoCancelButton;

        return Show (null, message, MessageIcon.None, acceptButton, cancelButton.Value, options);
    }

    public static async Task<int> ShowAsync (string message, MessageIcon icon, int cancelButton, params string[] buttonTexts)
    {
        var (buttonIndex, _) = await ShowAsync (null, message, icon, null, false, null, cancelButton, null, buttonTexts).CAF();
        return buttonIndex;
    }

    /// <summary>
    /// The constructor turns the empty list into a lone OK button, so 0 is both the accept and the
    /// cancel index.
    /// </summary>
    public static int Show (string message, MessageIcon icon)
        => Show (null, message, icon, 0, 0, []);

    /// <summary>With buttons of these texts, the last of which cancels.</summary>
    public static int Show (string message, MessageIcon icon, params string[] buttons) => Show (null, message, icon, buttons);
    public static int Show (Window owner, string message, MessageIcon icon, params string[] buttons)
        => Show (owner, message, icon, null, Math.Max (0, buttons.Length - 1), buttons);

    public static int Show (string message, MessageIcon icon, int cancelButton, params string[] buttonTexts)
        => Show (null, message, icon, null, cancelButton, buttonTexts);

    public static int Show (Window owner, string message, MessageIcon icon, int cancelButton, params string[] buttonTexts)
        => Show (owner, message, icon, null, cancelButton, buttonTexts);

    public static int Show (string message, MessageIcon icon, int? acceptButton, int cancelButton, params string[] buttonTexts)
        => Show (null, message, icon, acceptButton, cancelButton, buttonTexts);

    public static int Show (Window owner, string message, MessageIcon icon, int? acceptButton, int cancelButton, params string[] buttonTexts)
        => Show (owner, message, icon, null, false, acceptButton, cancelButton, buttonTexts).ButtonIndex;

    public static (int ButtonIndex, bool IsChecked) Show (
        Window owner, string message, MessageIcon icon,
        string checkBoxText, bool isChecked, int? acceptButton, int cancelButton, params string[] buttonTexts)
    {
        // True only for information, error or warning boxes with at most one button; the flag is
        // passed on to the dialog helper.
        bool threadSafe = buttonTexts.Length < 2 && icon is MessageIcon.Information or MessageIcon.Error or MessageIcon.Warning;

        return owner.ShowDialogThreadSafe (() =>
        {
            var m = new MessageBoxEx (owner, message, icon, acceptButton, cancelButton, buttonTexts)
                { CheckBoxText = checkBoxText, IsCheckBoxChecked = isChecked };

            m.ShowDialog();

            return (m.SelectedButtonIndex, m.IsCheckBoxChecked);
        }, threadSafe);
    }

    public static async Task<(int ButtonIndex, bool IsChecked)> ShowAsync (string title, string message, MessageIcon icon,
        string checkBoxText, bool isChecked,
        int? acceptButton, int cancelButton, MessageBoxLink link, params string[] buttonTexts)
    {
        // Waits on UiPostInitCompleteTask before anything is built on the dispatcher.
        await WpfServices.UiPostInitCompleteTask.CAF();

        var     tcs = TaskCompleter.Create (false);
        MessageBoxEx? m = null;

        // Invoke is synchronous, so m is assigned before the await below. The window stays open
        // after the delegate returns and completes tcs from its Closed handler.
        System.Windows.Application.Current.Dispatcher.Invoke (delegate
        {
            m = new MessageBoxEx (null, message, icon, acceptButton, cancelButton, buttonTexts)
            {
                CheckBoxText = checkBoxText, IsCheckBoxChecked = isChecked, WindowTitle = title, Link = link,
            };

            m.Show (() => tcs.SetResult());
        });

        await tcs.Task.CAF();

        // Read only after the window has closed, so the button index and checkbox state are final.
        return (m.SelectedButtonIndex, m.IsCheckBoxChecked);
    }

    public int SelectedButtonIndex { get; private set; }

    /// <summary>
    /// A null or empty text hides the checkbox; null is stored as an empty string.
    /// </summary>
    public string? CheckBoxText
    {
        get => chk.Content as string;
        set
        {
            chk.Content = value ?? "";
            chk.SetVisible (!string.IsNullOrEmpty (value));
        }
    }

    public string WindowTitle
    {
        set
        {
            if (!string.IsNullOrEmpty (value))
                window.Title = value;
        }
    }

    /// <summary>
    /// Null is ignored. The link is inserted at index 1 of the message panel, between the scrolling
    /// text and the copy link. If its click callback returns an int, that value becomes the result
    /// and the window closes; any other result leaves the window open.
    /// </summary>
    public MessageBoxLink Link
    {
        set
        {
            if (value == null)
                return;

            var ll = new WpfLinkLabel (() =>
            {
                if (window.WithTopmostSuspended (() => value.OnClick (window)) is int code)
                {
                    SelectedButtonIndex = code;
                    window.Close();
                }
            })
            {
                Text     = value.Text,
                MaxWidth = MessageMaxWidth,
                Margin   = new Thickness (0, 8, 0, 0),
            };
            panMessage.Children.Insert (1, ll);
        }
    }

    public MessageBoxEx (Window? owner, string message, MessageIcon icon, int? acceptButton, int cancelButton, params string[] buttonTexts)
    {
        // With no buttons, a single OK button becomes both default and cancel, overriding any
        // indexes passed in.
        if (buttonTexts.Length == 0)
        {
            buttonTexts = ["OK"];
            acceptButton = cancelButton = 0;
        }

        // -1 is allowed for cancel, meaning no cancel button, but an accept index must name a real
        // button. A null accept passes both comparisons.
        if (cancelButton < NoCancelButton || cancelButton >= buttonTexts.Length)
            throw new ArgumentOutOfRangeException (nameof (cancelButton));

        if (acceptButton < 0 || acceptButton >= buttonTexts.Length)
            throw new ArgumentOutOfRangeException (nameof (acceptButton));

        // Preset so that closing without a button click, such as from the title bar or through
        // Dispose, reports the cancel index.
        SelectedButtonIndex = cancelButton;

        // Only the first line of the message is traced.
        Log.TraceExecution ("MBoxEx: " + message.Split ("\n").First());

        // Layout: a dock panel holds the icon, or an empty label when there is none, beside the
        // message panel. Below it comes the checkbox, collapsed until CheckBoxText is set, then a
        // right-aligned row of buttons.
        window = new WindowEx (false)
        {
            Title                 = "LINQPad",
            Owner                 = owner,
            ResizeMode            = ResizeMode.NoResize,
            SizeToContent         = SizeToContent.WidthAndHeight,
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            MicaEnabled           = false,
            Content = new StackPanel { Margin = new Thickness (15, 15, 15, 13), MinWidth = 300 }.AddChildren (

                panMainStack = new DockPanel { Background = ThemerX.Window.WithTransparency (1).ToBrush() }.AddChildren (

                    icon == MessageIcon.None
                        ? new Label().WithDock (Dock.Left)
                        : new Image
                        {
                            Height    = 28,
                            Width     = 28,
                            VerticalAlignment = VerticalAlignment.Top,
                            Source    = icon switch
                            {
                                MessageIcon.Error   => WpfImages.StatusError,
                                MessageIcon.Warning => WpfImages.Warning,
                                _                   => WpfImages.StatusInformation,
                            },
                        }
                        .WithMargin (right: 10)
                        .WithDock (Dock.Left),

                    panMessage = new StackPanel().AddChildren (

                        new ScrollViewer
                        {
                            Content = tbMessage = new () { Text = message, TextWrapping = TextWrapping.Wrap },
                            Padding = new (0, 0, 20, 0),
                            MaxWidth = MessageMaxWidth, MaxHeight = 500,
                            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        },

                        llCopy = new WpfLinkLabel (() => 
                        {
                            // The relabel matters because ShowCopyLink checks for this exact text
                            // to keep the link visible after the mouse leaves.
                            Clipboard.SetText (message); 
                            llCopy.Text = "Copied.";
                        })
                        {
                            FontSize = ThemerX.SmallFontSize, Text = "Copy to clipboard", Padding = new (0, 7, 0, 0),
                        }
                        .WithMargin (bottom: -10)
                    )
                ),

                chk = new CheckBox { Visibility = Visibility.Collapsed, Margin = new Thickness (1, 10, 0, 10) },

                panButtons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness (0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Right }
            )
        };

        chk.Checked   += (_, _) => IsCheckBoxChecked = true;
        chk.Unchecked += (_, _) => IsCheckBoxChecked = false;

        ShowCopyLink();

        panMainStack.MouseEnter += (_, _) => ShowCopyLink();
        panMainStack.MouseLeave += (_, _) => ShowCopyLink();
        // Messages of 50 characters or fewer never show the link. Longer ones show it while the
        // pointer is over the message area or after a copy. Otherwise the link is Hidden rather
        // than Collapsed, so it keeps its space and the size-to-content window does not resize as
        // the link appears.
        void ShowCopyLink()
            => llCopy.Visibility = message.Length <= 50
                                        ? Visibility.Collapsed
                                        : panMainStack.IsMouseOver || llCopy.Text == "Copied."
                                            ? Visibility.Visible
                                            : Visibility.Hidden;

        // Runs on Loaded because ActualHeight is known only after layout. Text taller than one and
        // a half default-font lines counts as multi-line and gets the smaller top margin.
        window.Loaded += (_, _) =>
            // Have some space below the text (and its hyperlink) if there's an icon, so it looks like the icon is
            // lining up with the middle of the text.
            // Margin should be 15 by default.
            panMessage.Margin = new Thickness (0, icon == MessageIcon.None ? 0 : tbMessage.ActualHeight > ThemerX.DefaultFontSize * 1.5 ? 2 : 5, 0, 15);

        Button? toFocus = null;
        
        // Button i reports index i, its TabIndex follows the same order, and only the first button
        // has no left gap.
        for (int i = 0; i < buttonTexts.Length; i++)
        {
            int localI = i; // Must be local to lambda

            var btn = new Button
            {
                Content = buttonTexts[i],
                Margin  = new Thickness (i == 0 ? 0 : WindowEx.StandardButtonGap, 0, 0, 0),
                TabIndex = i,
            };
            panButtons.Children.Add (btn);

            btn.Click += (_, _) =>
            {
                SelectedButtonIndex = localI;
                window.Close();
            };

            // Only this button answers Escape; with NoCancelButton no button does.
            if (i == cancelButton)
                btn.IsCancel = true;

            // The accept button answers Enter and also becomes the focus target.
            if (i == acceptButton)
            {
                btn.IsDefault = true;
                toFocus = btn;
            }
        }

        FocusButton();

        // Falls back to the first button when there is no accept button. Focus is set twice: first
        // from the constructor, before the window is shown, and again 150 ms later. The loop quits
        // early if a modeless window has already closed.
        async void FocusButton()
        {
            if (toFocus == null)
                toFocus = panButtons.Children.OfType<Button>().FirstOrDefault();

            if (toFocus == null)
                return;

            for (int i = 0; i < 2; i++)
            {
                FocusManager.SetFocusedElement (window, toFocus);
                toFocus.Focus();
                await Task.Delay (150);
                if (_closed) return;
            }
        }
    }

    /// <summary>
    /// Blocks until the window closes; the answer is then in SelectedButtonIndex.
    /// </summary>
    public void ShowDialog() => window.ShowDialog (true);

    /// <summary>
    /// Returns at once. onComplete runs from Closed, after whatever closed the window has set
    /// SelectedButtonIndex.
    /// </summary>
    public void Show (Action onComplete)
    {
        Log.TraceExecution ("MessageBoxEx Modeless Show");
        
        window.Topmost = true;
        window.Show();
        window.Closed += delegate
        {
            _closed = true;
            onComplete();
        };
    }

    /// <summary>
    /// Closing takes the same path as a user close, so a modeless window still runs onComplete.
    /// </summary>
    public void Dispose() => window?.Close();
}
