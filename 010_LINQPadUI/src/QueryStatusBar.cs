/*
 * Builds the WPF status bar of a query window. It holds labels for run status, execution and
 * elapsed time, process info and debugger state, a progress bar with a dot spinner, toggle
 * switches for autosave, optimization, word wrap and dark theme, and a link to the settings
 * dialog. The constructor creates each child and places it through AddLeft, AddRight or AddItem,
 * which wrap it in a docked StatusBarItem. After that, callers drive the bar through the Progress
 * property and the debug-status methods, and ApplyTheme recolours the bar and any themed items.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using LINQPad.UI.Dialogs;

namespace LINQPad.UI;

class QueryStatusBar : StatusBar, IApplyTheme
{
	/// <summary>
	/// Points the default style key at StatusBar, so the bar looks up the stock StatusBar style.
	/// </summary>
	static QueryStatusBar ()
		=> DefaultStyleKeyProperty.OverrideMetadata (typeof (QueryStatusBar), new FrameworkPropertyMetadata (typeof (StatusBar)));

	/// <summary>
	/// Height given to every item placed through AddLeft or AddRight. The progress bar uses this
	/// value minus 2, which is 17.
	/// </summary>
	static double StandardItemHeight => 19;

	/// <summary>
	/// Always refers to this bar; every item insertion goes through it.
	/// </summary>
	StatusBar  _statusBar;
	public TextLabel lblDebugStatus, lblStatus;
	ProgressBar      queryProgressBar;
	Border           spinner;
	TextLabel        lblSpin;
	public TextLabel lblExecTime, lblEditor, lblCurrentPaneSpecificInfo, lblMiscStatus, lblUberCancel, lblDebuggerAttached, lblDebuggerLockInfo, lblProcInfo, lblElapsed;
	public ToggleSwitch chkOptimize, chkDarkTheme, chkWordWrap, chkAutoScroll, chkAutoSave;
	public WpfLinkLabel llOptions;
	
	/// <summary>
	/// Ticks every 500 ms, but only while the Progress setter has enabled it for the spinner.
	/// </summary>
	DispatcherTimer tmrSpinner = new () { Interval = TimeSpan.FromMilliseconds (500) };

	public QueryStatusBar ()
	{
		Background = Brushes.Transparent;

		_statusBar = this;

		// Left items are appended, so they appear left to right in the order they are added here.
		AddLeft  (lblDebugStatus                   = CreateTextLabel ());
		AddLeft  (lblStatus                        = CreateTextLabel ("Ready")).SetPadding (left: 0);
		
		// The spinner label has zero padding and a -6 left margin, which pulls the dots against
		// the status text. MinWidth keeps the spinner's width steady as the dots grow.
		AddLeft (spinner = new Border { Child = lblSpin = CreateTextLabel ("", 0, 0) }).SetMargin (left: -6);
		spinner.MinWidth = 30;

		// Added through AddItem directly, so it keeps its own height and margin instead of the
		// ones AddLeft sets.
		AddItem (queryProgressBar = new ProgressBar { Value = 50, Width = 60, Height = StandardItemHeight - 2, Margin = new Thickness (0, 0, 5, 0) }, Dock.Left);
		queryProgressBar.BindToTheme (Control.BorderBrushProperty, "GrayTextBrush");
		AddLeft  (lblExecTime                      = CreateTextLabel ("", 0));
		AddLeft  (lblEditor                        = CreateTextLabel ());

		// Each AddRight inserts at index 0, so the item added last comes first in Items and is
		// docked right first. With the StatusBar's default DockPanel, that makes it the rightmost
		// item.
		AddRight (lblCurrentPaneSpecificInfo       = CreateTextLabel ());
		AddRight (lblMiscStatus                    = CreateTextLabel ());
		AddRight (lblUberCancel                    = CreateTextLabel ($" Press {AllCommands.CancelAndKillProcess.GetGestureString ()} to cancel all threads "));

		AddRight (lblDebuggerAttached              = CreateTextLabel ().SetMargin (right: 3));
		AddRight (lblElapsed                       = CreateTextLabel (leftPadding: 5));
		AddRight (lblProcInfo                      = CreateTextLabel (leftPadding: 5));

		// Both debugger labels get a height cap that depends on whether the Segoe font is used.
		lblDebugStatus.MaxHeight =
		lblDebuggerAttached.MaxHeight = ThemerX.UseSegoeFont ? 18 : 16;
		lblElapsed.FontFamily = ThemerX.FixedFontFamily;
		lblElapsed.BindToTheme (Control.FontSizeProperty, "FixedFontSize");
		lblElapsed.Padding = new Thickness (5, 0, 5, 0);

		// The number passed to AddRight is the left margin that separates each switch from its
		// neighbour.
		AddRight (chkAutoSave =       CreateToggleSwitch ("AutoSave",  $"Automatically save changes as you type (applies to all tabs)"), 10);
		AddRight (chkOptimize =       CreateToggleSwitch ("Optimize",  $"Toggle compiler optimizations ({AllCommands.ToggleOptimizations.GetGestureString ()})\nRight-click for more info"), 8);
		AddRight (chkWordWrap =       CreateToggleSwitch ("Wrap",      $"Toggle word-wrapping in editor ({AllCommands.ToggleWordWrap.GetGestureString ()})"), 8);
		AddRight (chkDarkTheme =      CreateToggleSwitch ("Dark",      "Toggle dark theme"), 8);
		AddRight (llOptions =         new WpfLinkLabel (() => new OptionsWindow ().ShowDialog (true))
		                              {
		                                  Text = "All Settings",
		                                  ToolTip = $"Opens the Settings dialog ({AllCommands.ShowSettings.InputGestures.GetDisplayString ()})",
		                                  Padding = new Thickness (0, 0, 0, ThemerX.TextBottomMarginAdjustment * 2),
		                                  IsTabStop = false,
		                                  FontSize = ThemerX.SmallFontSize,
		                                  VerticalContentAlignment = VerticalAlignment.Center
		                              })
		                              .VerticallyCentered ().SetMargin (left: 8, right: 4);

		lblProcInfo.ToolTip = $"Right-click to copy Process ID to clipboard";
		// Right-click copies the text after the last "="; for example, "PID=1234" copies "1234",
		// and text with no "=" is copied whole. The label shows "Copied" for 500 ms and is
		// restored only if it still reads "Copied", so text set in the meantime is kept.
		lblProcInfo.MouseRightButtonDown += async (_, args) =>
											{
												var oldText = lblProcInfo.Text;

												UIProgram.SetClipboardText (lblProcInfo.Text.Split ("=").Last ());
												lblProcInfo.Text = "Copied";
												
												await Task.Delay (500);
												
												if (lblProcInfo.Text == "Copied")
													lblProcInfo.Text = oldText;
											};

		chkWordWrap.IsCheckedChanged +=         (_,     args) => MainForm.Instance.SetWrap (chkWordWrap.IsChecked);
		chkAutoSave.IsCheckedChanged += (_, args) => MainForm.Instance.SetAutoSaveFiles (chkAutoSave.IsChecked);
		chkDarkTheme.IsCheckedChanged +=        (_,     args) => ToggleDarkTheme (chkDarkTheme.IsChecked);
		
		// Stores the choice in MainForm.OptimizeScripts. Right-clicking the switch opens the
		// settings dialog at the compiler optimization page instead.
		chkOptimize.IsCheckedChanged += (_, args) => MainForm.OptimizeScripts = chkOptimize.IsChecked;
		chkOptimize.MouseRightButtonDown += (_, args) =>
											{
												new OptionsWindow ("Compiler Optimization Default", "Scripts").ShowDialog (true);
											};

		// Cycles the spinner through one to five dots: "" becomes ".", and so on up to ".....",
		// which wraps back to ".". While the status text already ends with "...", each tick blanks
		// the spinner.
		tmrSpinner.Tick += (_, args) => lblSpin.Text = lblStatus.Text.EndsWith ("...") ? "" :
		                                               lblSpin.Text == "....."       ? "."  : lblSpin.Text + ".";

		// The initial switch states come from MainForm and UserOptions.
		chkOptimize.IsChecked = MainForm.OptimizeScripts;
		chkWordWrap.IsChecked = UserOptions.Instance.EnableWordWrap;

		// Empty item appended after all left items. As the DockPanel's last child, it fills the
		// space between the left and right groups.
		_statusBar.Items.Add (new StatusBarItem { Padding = new Thickness (0) });
		lblUberCancel.SetVisible (false);
		queryProgressBar.SetVisible (false);
		spinner.SetVisible (false);

		ApplyTheme (true);
	}

	/// <summary>
	/// A double shows the progress bar at that value, unless it is 0, which hides the bar. True
	/// shows the spinner and starts its timer, while false hides both. Repeated values return
	/// early. When the value is a bool, n is 0, so the bar's Value resets.
	/// </summary>
	public LINQPad.SumTypes.Either<bool, double> Progress
	{
		get => _progress;
		set
		{
			if (_progress == value) return;

			_progress = value;


			var visible = value.If (out double n);
			if (visible && n == 0) visible = false;

			queryProgressBar.SetVisible (visible);
			var spin = value.If (out bool spinnerOn) && spinnerOn;
			spinner.SetVisible (spin);
			tmrSpinner.IsEnabled = spin;
			if (!spin)
				lblSpin.Text = "";
			queryProgressBar.Value = n;				
		}
	}

	/// <summary>
	/// Starts as false, so neither the bar nor the spinner shows.
	/// </summary>
	LINQPad.SumTypes.Either<bool, double> _progress = false;
	
	/// <summary>
	/// Does nothing on Unix. Otherwise it shows the label on the themed attached background with
	/// black text.
	/// </summary>
	public void SetDebugStatusAttached ()
	{
		if (GlobalConstants.IsUnix) return;
		lblDebuggerAttached.SetVisible (true);
		lblDebuggerAttached.BindToTheme (Control.BackgroundProperty, "DebuggerAttachedBackground");
		lblDebuggerAttached.Foreground  = Brushes.Black;
		lblDebuggerAttached.Text        = "Debugger attached";
	}

	public void SetDebugStatusDetached ()
	{
		if (GlobalConstants.IsUnix) return;
		lblDebuggerAttached.SetVisible (true);
		lblDebuggerAttached.Background = Brushes.Transparent;
		lblDebuggerAttached.BindToTheme (Control.ForegroundProperty, "WindowTextBrush");
		lblDebuggerAttached.Text = "Debugger detached";
	}

	/// <summary>
	/// Works only on a developer machine with the lock label present. Null becomes an empty string,
	/// which collapses the label through TextLabel.
	/// </summary>
	public void SetDebugLockStatus (string text)
	{
		if (!LogCore.DevMachine || lblDebuggerLockInfo == null)
			return;

		lblDebuggerLockInfo.Text = text ?? "";
	}

	/// <summary>
	/// Clearing the text also collapses the label through TextLabel.OnContentChanged.
	/// </summary>
	public void SetDebugStatusEmpty ()
	{
		lblDebuggerAttached.SetVisible (false);
		lblDebuggerAttached.Text = "";
	}


	/// <summary>
	/// Padding is 4 on each side by default. The bottom padding is twice the theme's text
	/// adjustment.
	/// </summary>
	TextLabel CreateTextLabel (string text = "", int leftPadding = 4, int rightPadding = 4)
	{
		var tl = new TextLabel { Text = text, FontFamily = ThemerX.DefaultFontFamily }.BindToTheme (Control.ForegroundProperty, "WindowTextBrush").BindToTheme (TextBlock.FontSizeProperty, "SmallFontSize");

		tl.Padding                  = new Thickness (leftPadding, 0, rightPadding, ThemerX.TextBottomMarginAdjustment * 2);
		tl.Margin                   = default;
		tl.VerticalContentAlignment = VerticalAlignment.Center;
		
		return tl;
	}


	/// <summary>
	/// The caller's argument text, such as "lblStatus = CreateTextLabel ("Ready")", becomes the
	/// element's name through PopulateDesignerText.
	/// </summary>
	T AddLeft<T> (T element, int rightMargin = 2, [CallerArgumentExpression ("element")] string expr = null) where T : FrameworkElement
	{
		PopulateDesignerText (element, expr);

		element.Height = StandardItemHeight;
		element.SetMargin (right: rightMargin);
		AddItem (element, Dock.Left);
		return element;
	}

	T AddRight<T> (T element, int leftMargin = 2, [CallerArgumentExpression ("element")] string expr = null) where T : FrameworkElement
	{
		PopulateDesignerText (element, expr);

		element.Height = StandardItemHeight;
		element.SetMargin (left: leftMargin);
		AddItem (element, Dock.Right);
		return element;
	}

	/// <summary>
	/// Runs only while a debugger is attached. It keeps the leading letters and digits, so
	/// "chkAutoSave =       CreateToggleSwitch (...)" yields "chkAutoSave".
	/// </summary>
	void PopulateDesignerText (FrameworkElement element, string text)
	{
		if (System.Diagnostics.Debugger.IsAttached)
			element.Name = new string (text.TakeWhile (char.IsLetterOrDigit).ToArray ());
	}

	/// <summary>
	/// Wraps the element in a StatusBarItem unless it already is one, then sets the item's padding
	/// to 2 at the bottom only.
	/// </summary>
	void AddItem (FrameworkElement element, Dock dock)
	{
		StatusBarItem sbi = element as StatusBarItem;
		sbi ??= new StatusBarItem { Content = element, Padding = default };
			
		sbi.Padding = new Thickness (0, 0, 0, 2);
		sbi.SetDock (dock);
		if (dock == Dock.Right)
			_statusBar.Items.Insert (0, sbi); 
		else
			_statusBar.Items.Add (sbi);
	}
	
	/// <summary>
	/// Passes the theme on to items implementing IApplyTheme, using a snapshot array of them. It
	/// then sets the fixed colours and the dark switch, and hides the dark switch in high contrast.
	/// </summary>
	public void ApplyTheme (bool init)
	{
		Background = ThemerX.AmbientBackgroundBrush;
		foreach (var child in _statusBar.Items.OfType<IApplyTheme>().ToArray ())
			child.ApplyTheme (init);

		lblProcInfo.Foreground = ThemerX.GrayTextBrush;

		lblDebugStatus.Background = ThemerX.DebuggerPausedBackground;
		lblDebugStatus.Foreground = Brushes.Black;

		lblDebugStatus.Text = "PAUSED";

		chkDarkTheme.IsChecked = ThemerX.IsDark;
		chkDarkTheme.SetVisible (!ThemerX.HighContrast);
	}

	/// <summary>
	/// A Label whose Text is its Content taken as a string, so non-string content reads as null.
	/// Tooltips on it stay for 5 seconds.
	/// </summary>
	public class TextLabel : Label
	{
		static TextLabel ()
			=> DefaultStyleKeyProperty.OverrideMetadata (typeof (TextLabel), new FrameworkPropertyMetadata (typeof (Label)));

		public TextLabel ()
			=> SetValue (ToolTipService.ShowDurationProperty, 5000);  // 5 seconds

		public string Text
		{
			get => Content as string;
			set => Content = value;
		}

		protected override void OnContentChanged (object oldContent, object newContent)
		{
			base.OnContentChanged (oldContent, newContent);
			// The label collapses when its content is null or "", so setting Text to "" hides it
			// and setting "Ready" shows it.
			Visibility = (Content != null && Text != "").VisibleOrCollapsed ();
		}
	}

	/// <summary>
	/// Builds a non-focusable switch with a themed caption. A non-empty tooltip is wrapped in a
	/// left-to-right TextBlock.
	/// </summary>
	internal static ToggleSwitch CreateToggleSwitch (string content, string tooltip)
	{
		ToggleSwitch result = new ToggleSwitch
		                      {
		                          Content = new TextBlock
		                                    {
		                                        Text    = content,
		                                        Padding = new Thickness (0, 0, 0, ThemerX.TextBottomMarginAdjustment * 2)
		                                    }
		                                    .WithThemeForeground (),
		                          Focusable = false
		                      }
		                      .VerticallyCentered ()
		                      .SetMargin (right: 3)
		                      .BindToTheme (Control.FontSizeProperty, "SmallFontSize");

		if (!string.IsNullOrEmpty (tooltip))
		{
			var tb = new TextBlock { Text = tooltip, FlowDirection = FlowDirection.LeftToRight };
			result.ToolTip          = tb;

			tb.IsVisibleChanged += delegate
			                       {
			                           Console.WriteLine (tb);
			                       };
		}

		return result;
	}
	
	/// <summary>
	/// Forwards the choice to MainForm.SetDarkTheme.
	/// </summary>
	internal static void ToggleDarkTheme (bool value)
		=> MainForm.Instance.SetDarkTheme (value, 150);

}
