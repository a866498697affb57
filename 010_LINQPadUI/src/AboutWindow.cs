/*
 * Builds two dialogs and a border helper. AboutWindow is assembled in one constructor from a
 * nested object initializer and reads the static LicenseeMsg and several runtime and version
 * probes once, at construction. ErrorWindow shows exception text, collects optional user notes and
 * an email address, and on Accept submits the full details together with any logged precursor
 * issues. Accept disables the inputs while the report is sent, then either closes after a short
 * success pause or restores the form so the user can submit again. WithBorder wraps any element in
 * a themed one-pixel border and frames the scrolling info panel here.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LINQPad.ExecutionModel;
using System.IO;
using System.Runtime.InteropServices;
using LINQPad.Controls;
using LINQPad.LanguageServices;
using LINQPad.Web;
using Control = System.Windows.Controls.Control;

namespace LINQPad.UI
{
    /// <summary>
    /// Read-only about dialog: a header with icon, edition, version and a site link, a scrollable
    /// list of runtime versions and bulleted library credits, and a Close button.
    /// </summary>
    class AboutWindow : DialogWindow
    {
        /// <summary>
        /// Read only when an AboutWindow is constructed, so it must be assigned beforehand; later
        /// changes don't update a window that is already open.
        /// </summary>
        public static string LicenseeMsg;

        /// <summary>
        /// These three are captured by assignment expressions inside the initializer, so the
        /// constructor can reach them after the whole tree is built.
        /// </summary>
        StackPanel panTop;
        Button btnClose;
        Hyperlink lnkAvalonia;

        public AboutWindow()
        {
            Title = "About LINQPad";
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;

            this.EnableGlobalCommands();

            // Probed only on XPF builds; a null result (not XPF, or no version found) leaves the
            // XPF row out of the list below.
            string xpfVersion = GlobalConstants.IsXPF ? GetXpfVersion() : null;
            
            // Top to bottom: header dock panel, bordered 300-unit-high scroll area with the
            // version and credits list, and the Close button.
            Content = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness (10),
                Children =
                {
                    new DockPanel
                    {
                        // The image docks left, and panTop, as the last child, fills the remaining
                        // width.
                        Children =
                        {
                            new Image { Source = WpfImages.LINQPadLarge, Width = 120, Height = 120 }
                                .SetDock (Dock.Left),

                            (panTop = new StackPanel
                            {
                                Children =
                                {
                                    new Label
                                    {
                                        // The edition suffix comes from GetEdition, such as "Free
                                        // Edition" when no main form exists yet.
                                        Content = $"LINQPad 9 ({GetEdition()})",
                                        FontSize = ThemerX.DefaultFontSize * 1.6,
                                        FontWeight = FontWeights.Bold,
                                        Padding = new Thickness()
                                    },
                                    CenterText ("v" + Settings.VersionInfo + (Settings.IsBetaUpdateStream ? " Beta Update Stream" : ""))
                                        .SetMargin (null, 5, null, null),
                                    CenterText (LicenseeMsg)
                                        .SetMargin (null, 5, null, null),
                                    CenterText ("© 2007-2025 LINQPad Pty Ltd")
                                        .SetMargin (null, 5, null, null),
                                    CenterText ("Written by Alex Sample")
                                        .SetMargin (null, 5, null, null),
                                    new WpfLinkLabel(() => WebHelper.LaunchBrowser ("https://www.linqpad.example"))
                                    {
                                        Text = "www.linqpad.example"
                                    }.SetMargin (null, 5, null, null),
                                }
                            }),
                        },
                    }.AddChildren(),

                    new ScrollViewer
                    {
                        Background = ThemerX.WindowBrush,
                        Height = 300,
                        Padding = new Thickness (5, 3, 5, 3),

                        Content = new StackPanel().AddChildren (
                            new TextBlock
                            {
                                Text = "LINQPad for macOS is powered by ",
                                FontWeight = FontWeights.Bold
                            }.AddChildren (
                                (lnkAvalonia = new Hyperlink
                                {
                                    Inlines = { new Run { Text = "Avalonia.XPF" } }
                                })
                            ).SetMargin (bottom:6).SetVisible (GlobalConstants.IsUnix),
                            LeftText ("Host runtime version: " + Settings.GetRunningNetCoreVersion()),
                            LeftText ("Default script runtime version: " + FrameworkResolver.Default.NetCoreVersion),
                            LeftText ("Default script reference assembly version: " + FrameworkResolver.Default.ReferenceAssemblyCoreVersion),
                            xpfVersion == null ? null : LeftText("XPF version: " + xpfVersion),
                            LeftText ("Roslyn Version: " + RoslynUtil.GetFullRoslynVersion()),
                            LeftText ("FSharp.Compiler.Service version: " + FSharpProgram.FSharpServicesAssemblyVersion?.ToString()),
                            LeftText ("NuGet client version: " + typeof(NuGet.Versioning.NuGetVersion).Assembly.GetName().Version?.ToString()),
                            LeftText ("Windows DevDrive Status: " + (Settings.DevDriveTempFolder == null ? "Unavailable" : "In use (" + Settings.DevDriveTempFolder + ")")),
                            LeftText ("Results rendering engine: " + GetWebViewInfo()),

                            "LINQPad uses the following libraries:".ToTextBlock (lineHeight: 1.5)
                                .SetMargin (top: 8),
                            LibraryItem ("Quanenia SyntaxEditor", "https://www.quaneniasoftware.com/products/controls/wpf/syntaxeditor", "by Quanenia Software"),
                            LibraryItem ("Antlr4", "https://github.com/antlr/antlr4", "by antlr.org"),
                            LibraryItem ("Avalonia XPF", "https://avaloniaui.net/xpf", "by the Avalonia Team"),
                            LibraryItem ("BenchmarkDotNet", "https://benchmarkdotnet.org/articles/license.html", "by .NET Foundation and contributors"),
                            LibraryItem ("Bouncy Castle Crypto Package", "https://www.bouncycastle.org/licence.html", ""),
                            LibraryItem ("Chinook demo database", "https://github.com/lerocha/chinook-database/blob/master/LICENSE.md", ""),
                            GlobalConstants.IsMac ? LibraryItem ("ClrMD", "https://www.nuget.org/packages/Microsoft.Diagnostics.Runtime", "by Microsoft") : null,
                            GlobalConstants.IsMac ? LibraryItem ("Commit Mono font", "https://commitmono.com", "by Eigil Nikolajsen") : null,
                            LibraryItem ("ClrDebug", "https://github.com/lordmilko/ClrDebug", "by lordmilko"),
                            LibraryItem ("DiffPlex", "https://github.com/mmanela/diffplex/", "by Matthew Manela"),
                            GlobalConstants.IsMac ? LibraryItem ("Iced", "https://github.com/icedland/iced", "x86/x64 disassembler") : null,
                            GlobalConstants.IsMac ? LibraryItem ("Inter font", "https://github.com/rsms/inter", "by Rasmus Andersson") : null,
                            LibraryItem ("F# Compiler Services", "http://fsharp.github.io/FSharp.Compiler.Service/", ""),
                            LibraryItem ("HTML Agility Pack", "https://html-agility-pack.net/", "by ZZZ Projects, Simon Mourrier, Jeff Klawiter, Stephan Grell"),
                            LibraryItem ("Hyperlinq", "https://github.com/hyperlinq/hyperlinq", "by Ben Ixravan"),
                            GlobalConstants.IsMac ? null : LibraryItem ("ILSpy", "https://github.com/icsharpcode/ILSpy", "by ICSharpCode"),
                            LibraryItem ("Json.NET", "https://www.newtonsoft.com/json", "by Newtonsoft"),
                            GlobalConstants.IsMac ? null : LibraryItem ("LINQPad.CodeAnalysis", "https://github.com/daveaglick/LINQPad.CodeAnalysis", "by Dave Glick"),
                            LibraryItem ("LINQPad.Differ", null, "by Ben Ixravan"),
                            LibraryItem ("LinqToSql2", "https://github.com/FransBouma/LinqToSQL2", "by Frans Bouma and Microsoft"),
                            LibraryItem ("Managed Debugger Library", "https://blogs.msdn.microsoft.com/jmstall/2004/09/30/managed-debugger-sample/", "by Microsoft"),
                            LibraryItem ("Markdig", "https://github.com/xoofx/markdig", "by Alexandre Mutel"),
                            LibraryItem ("Markdig-WPF", "https://github.com/Kryptos-FR/markdig.wpf", "by Nicolas Musset"),
                            GlobalConstants.IsMac ? null : LibraryItem ("Microsoft Automatic Graph Layout", "http://research.microsoft.com/en-us/projects/msagl/", "by Microsoft Research"),
                            LibraryItem ("Microsoft.DiaSymReader.PortablePdb", "https://github.com/dotnet/symreader-portable", "by Microsoft"),
                            LibraryItem ("Microsoft.EntityFrameworkCore", "https://www.nuget.org/packages/Microsoft.EntityFrameworkCore", "by Microsoft"),
                            GlobalConstants.IsMac ? null : LibraryItem ("Microsoft Edge Chromium", "https://www.nuget.org/packages/Microsoft.Web.WebView2", "by Microsoft"),
                            LibraryItem ("Npgsql.EntityFrameworkCore.PostgreSQL", "https://www.nuget.org/packages/Npgsql.EntityFrameworkCore.PostgreSQL", "by The Npgsql Development Team"),
                            LibraryItem ("NRefactory", "http://www.icsharpcode.net/OpenSource/SD/", "and the NDebugger Expression Evaluator by ICSharpCode"),
                            LibraryItem ("NuGet.Client", "https://github.com/NuGet/NuGet.Client", "by Microsoft"),
                            GlobalConstants.IsMac ? null : LibraryItem ("ObjectListView", "http://objectlistview.sourceforge.net/cs/index.html", "by Phillip Piper (bespoke license)"),
                            LibraryItem ("Oracle.EntityFrameworkCore", "https://www.nuget.org/packages/Oracle.EntityFrameworkCore/", "by Oracle"),
                            LibraryItem ("Pomelo.EntityFrameworkCore.MySql", "https://www.nuget.org/packages/Pomelo.EntityFrameworkCore.MySql", "by Pomelo.EntityFrameworkCore.MySql"),
                            LibraryItem ("Roslyn Code Analysis", "https://github.com/dotnet/roslyn", "by Microsoft"),
                            LibraryItem ("Roslyn Quoter", "https://github.com/KirillOsenkov/RoslynQuoter", "by Kirill Osenkov"),
                            LibraryItem ("Silhouette", "https://github.com/kevingosse/Silhouette", "by Kevin Gosse"),
                            GlobalConstants.IsMac ? null : LibraryItem (name: "System.Windows.Forms.DataVisualization", uri: "https://github.com/dotnet/winforms-datavisualization", author: "by Microsoft")
                        )
                    }.WithBorder().SetMargin (top:7, bottom: 8),

                    (btnClose = new Button
                    {
                        Content = "Close",
                        HorizontalAlignment = HorizontalAlignment.Center,
                        IsDefault = true,
                        IsCancel = true
                    }),
                }
            };

            // Centers every header line; the explicit cast means each child of panTop must be a
            // Control, or this loop throws InvalidCastException.
            foreach (Control c in panTop.Children) c.HorizontalAlignment = HorizontalAlignment.Center;

            // Wired here rather than in the initializer because the Hyperlink is created inline
            // and only becomes reachable through lnkAvalonia after construction.
            lnkAvalonia.Click += (sender, args) => WebHelper.LaunchBrowser("https://avaloniaui.net/xpf");
            // Because the button is both IsDefault and IsCancel, Enter and Escape raise this Click
            // as well, so all three paths close the window.
            btnClose.Click += (sender, args) => Close();
        }

        /// <summary>
        /// One credit line: the name becomes a clickable link when uri is non-null and plain text
        /// otherwise, as for the entry that passes null. The author text follows 4 units to the
        /// right, and an empty author still adds an empty text block.
        /// </summary>
        UIElement LibraryItem (string name, string uri, string author)
        {
            return Bulletize (new StackPanel { Orientation = Orientation.Horizontal }.AddChildren (
                uri != null ? new WpfLinkLabel (() => WebHelper.LaunchBrowser (uri)) { Text = name } : name.ToTextBlock(), 
                author.ToTextBlock (lineHeight: 1.3).SetMargin (left: 4)
            ).SetMargin (left: 7));
        }

        /// <summary>
        /// Puts a 5×5 ellipse, filled with the theme's text brush, before the child and indents the
        /// whole item 12 units with 4 units above.
        /// </summary>
        static UIElement Bulletize (UIElement child) => new BulletDecorator
        {
            Child = child,
            Margin = new Thickness (12, 4, 0, 0),
            Bullet = new Ellipse { Height = 5, Width = 5, Fill = ThemerX.WindowTextBrush, Margin = new Thickness (0, 1, 0, 0) }
        };
        
        /// <summary>
        /// Left-aligned rows in the info list, with a 1.5 line height so the version rows are
        /// evenly spaced.
        /// </summary>
        TextBlock LeftText (string text) => text.ToTextBlock (lineHeight: 1.5);

        /// <summary>
        /// Zero padding plus centered alignment keeps header lines tight under the title; call
        /// sites add their own SetMargin on top of this.
        /// </summary>
        Label CenterText (string text) => new Label
        {
            Content = text,
            Padding = new Thickness(),
            HorizontalAlignment = HorizontalAlignment.Center
        }.SetMargin (null, 3, null, null);
        
        /// <summary>
        /// On Mac it returns "Safari" at once. Elsewhere the engine type picks the label: a
        /// WebView2BrowserEngine reports "Edge Chromium Engine" plus its version, and any other
        /// engine reports "Microsoft WebBrowser 11".
        /// </summary>
        string GetWebViewInfo()
        {
            if (GlobalConstants.IsMac) return "Safari"; 
            
            string result = BrowserEngine.Current is WebView2BrowserEngine ?
                "Edge Chromium Engine " + WebView2Util.BrowserVersion :
                "Microsoft WebBrowser 11";

            // With an empty or null FailureMessage the conditional is null and concatenation
            // leaves result unchanged; otherwise the last process-exit message goes on a second
            // line.
            return result + (string.IsNullOrEmpty(WebView2Util.FailureMessage) ? null :
                "\nLast WebView ProcessExit: " + WebView2Util.FailureMessage);
        }
        
        /// <summary>
        /// Checked in order: no main form, or licensee display off, gives Free. Then Pro, then
        /// Developer. Any other registration is Premium, with a suffix when DisableAI is set.
        /// </summary>
        string GetEdition() => 
            MainForm.Instance == null || ! MainForm.Instance.ShowLicensee ? "Free Edition" : 
            MainForm.Instance.Edition == AutocompletionManager.RegistrationStatus.Pro ? "Pro Edition" :
            MainForm.Instance.Edition == AutocompletionManager.RegistrationStatus.Developer ? "Developer Edition" :
            AutocompletionManager.DisableAI ? "Premium Edition, AI Disabled" : "Premium Edition";

        /// <summary>
        /// Finds the XPF shim version by scanning the deps file beside this assembly line by line
        /// instead of parsing the JSON. It returns null if the file or the matching line is absent.
        /// </summary>
        static string GetXpfVersion()
        {
            string depsFile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(AboutWindow).Assembly.Location), "LINQPad.GUI.deps.json");
            if (! File.Exists (depsFile)) return null;
            // Matches the first line whose left-trimmed text starts with the quoted package name,
            // so indentation doesn't matter but the quotes must be present.
            string lineWinApiShim = File.ReadLines(depsFile).FirstOrDefault(l => l.TrimStart().StartsWith("\"AvaloniaUI.Xpf.WinApiShim\""));
            if (lineWinApiShim == null) return null;
            // Keeps the text after the last colon and strips quotes, commas and spaces; for
            // example `"AvaloniaUI.Xpf.WinApiShim": "N",` yields N.
            return lineWinApiShim.Split(':').Last()?.Replace("\"", "").Replace(",", "").Trim();
        }
    }

    static class Extensions
    {
        /// <summary>
        /// Wraps element in a new Border. A null brush falls back to the theme border brush, and a
        /// null thickness falls back to a uniform 1.
        /// </summary>
        public static Border WithBorder (this UIElement element, Thickness padding = default, Brush borderBrush = null, Thickness? borderThickness = null, CornerRadius cornerRadius = default) => new Border
        {
            Child = element,
            BorderBrush = borderBrush ?? ThemerX.BorderBrush,
            BorderThickness = borderThickness ?? new Thickness (1),
            CornerRadius = cornerRadius,
        };
    }
    
    /// <summary>
    /// Modal error report form. It is created topmost so it can't stay hidden behind other windows,
    /// and it sends the report itself from Accept.
    /// </summary>
    class ErrorWindow : DialogWindow
    {
        Label lblError, lblSubmitMessage;
        TextBox txtExceptionName, txtDetails, txtAdditionalInfo, txtEMail;
        Button btnSubmit;
        /// <summary>
        /// _fullDetails is the text actually submitted and may differ from what txtDetails shows;
        /// Accept appends precursor issues to it before sending.
        /// </summary>
        string _fullDetails, _sessionID;

        /// <summary>
        /// Both properties trim on every read and reflect whatever the user has typed so far.
        /// </summary>
        public string AdditionalInfo { get { return txtAdditionalInfo.Text.Trim(); } }
        public string EMail          { get { return txtEMail         .Text.Trim(); } }

        /// <summary>
        /// A null exceptionName hides the name box, and a null details shows an empty box; full and
        /// sessionID are kept only for submission.
        /// </summary>
        public ErrorWindow (string exceptionName, string details, string full, string sessionID)
        {
            Title = "LINQPad";
            // The width scales with the combined zoom factor, while the height follows the
            // content, bounded by the MaxHeight values of the text boxes.
            Width = 450 * ThemerX.CombinedZoom;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            _fullDetails = full;
            _sessionID = sessionID;
            
            Topmost = true;
   
            Content = new StackPanel
            {
                Margin = new Thickness (9),
                Children =
                {
                    (lblError = new Label
                    {
                        Content = "An error has occurred:"
                    }).SetPadding (1, 0, 0, 3),

                    (txtExceptionName = new TextBox
                    {
                        Text = exceptionName ?? "",
                        IsReadOnly = true,
                        TextWrapping = TextWrapping.Wrap,
                        Background = Brushes.Transparent
                    }.SetVisible (exceptionName != null)
                     .SetMargin (bottom:5)),

                    (txtDetails = new TextBox
                    {
                        Text = details ?? "",
                        IsReadOnly = true,
                        TextWrapping = TextWrapping.Wrap,
                        Background = Brushes.Transparent,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        MaxHeight = 92
                    }),

                    new Label
                    {
                        Content = "To report the error, click Submit.",
                        Padding = new Thickness(),
                        FontWeight = FontWeights.Bold
                    }.SetMargin (left:1, top: 10),                    
                    
                    new Label
                    {
                        Content = "Additional information (optional):",
                        Padding = new Thickness()
                    }.SetMargin (left:1, top: 10, bottom: 3),

                    (txtAdditionalInfo = new TextBox
                    {
                        TextWrapping = TextWrapping.Wrap, MinHeight = 100,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        AcceptsReturn = true,
                        MaxHeight = 200
                    }),

                    new Label
                    {
                        Content = "Your email address (optional):",
                        Padding = new Thickness()
                    }.SetMargin (left:1, top: 10, bottom: 3),

                    (txtEMail = new TextBox()),

                    (lblSubmitMessage = new Label
                    {
                        Padding = new Thickness(),
                        Margin = new Thickness (1, 5, 0, 0)
                    }.SetVisible(false)),

                    ButtonPanel.OKCancel (out btnSubmit, true, "Submit")
                }
            };

            // Starts the caret in the notes box, since the exception fields are read-only.
            FocusManager.SetFocusedElement(this, txtAdditionalInfo);

            // The window will remain on top until it receives focus - this solves the common problem where
            // a hidden error dialog (because the application lost/lacks focus) prevents the application from exiting
            BringWindowToTop();
        }

        /// <summary>
        /// async void, so it is fire-and-forget: after 2000 ms it clears Topmost whether or not the
        /// window has been focused.
        /// </summary>
        async void BringWindowToTop()
        {
            await Task.Delay(2000);
            Topmost = false;
        }

        /// <summary>
        /// async void override, so exceptions from the send are caught below rather than returned
        /// to the caller. The window stays open until the send finishes.
        /// </summary>
        public override async void Accept()
        {
            // The token from UILoader.DelayExit is held until this method returns, across both
            // awaits, and disposed on either the success or the failure path.
            using var delayToken = UILoader.DelayExit();
            btnSubmit.Content = "Working...";
            // Disables the button and both inputs so nothing can be resubmitted or edited
            // mid-send.
            btnSubmit.IsEnabled = txtAdditionalInfo.IsEnabled = txtEMail.IsEnabled = false;
            #region Send Report
            try
            {
                string email = txtEMail.Text.Trim();
                string additional = txtAdditionalInfo.Text.Trim();

                // Passes false to GetPrecursorIssues; a non-empty result is appended under a
                // "Precursors:" heading, separated by a blank line.
                string precursors = Log.GetPrecursorIssues(false);
                if (! string.IsNullOrEmpty(precursors)) _fullDetails += "\r\n\r\nPrecursors:\r\n" + precursors;
                
                // The user's email and notes are sent trimmed, alongside the full details and
                // session id.
                await ErrorReporting.ErrorReporter.SubmitFeedbackAsync("LINQPad Bug Report", email, _fullDetails, additional, false, _sessionID, false);

                btnSubmit.Content = "Successful";
                // The 1.5-second pause keeps "Successful" on screen before the window closes.
                await Task.Delay(1500);
                Close();
            }
            catch (Exception ex)
            {
                // Logs the failure, then shows the innermost exception's message and re-enables
                // the button and inputs so the user can retry.
                Log.Write(ex, component: "ErrorReporter");
                lblSubmitMessage.Content = "Error: " + ex.GetBaseException().Message;
                lblSubmitMessage.SetVisible(true);
                btnSubmit.Content = "Submit";
                btnSubmit.IsEnabled = txtAdditionalInfo.IsEnabled = txtEMail.IsEnabled = true;
                return;
            }
            #endregion
        }
    }
}
