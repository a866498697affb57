/*
 * Provides WPF container panels for the query window: two grid-based split containers, an error
 * strip, a production-connection banner and a reasoning panel. Both split containers keep their
 * row and column definitions as fields and rebuild the grid's definitions from them whenever a
 * layout property changes, so splitter-dragged sizes carry over. ErrorPanel forwards its close and
 * general AI-help clicks as events. Its specific-AI link opens a new AI assistant on the current
 * query and seeds it with a stored prompt. ThinkingPanel builds its controls only when first shown
 * or given text, and tracks whether the user wants it visible during and outside AI activity.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using QuaneniaSoftware.Text;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Threading;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor;
using APExpressions = QuaneniaSoftware.Text.Parsing.LLDom.Expressions;
using Application = System.Windows.Application;
using QuaneniaSoftware.Text.CodeCompletion;
using QuaneniaSoftware.Text.CodeCompletion.CSharp;
using QuaneniaSoftware.Text.Parsing.LLParser;
using QuaneniaSoftware.Text.Parsing;
using QuaneniaSoftware.Text.References;
using QuaneniaSoftware.Text.Scoping;
using Key = System.Windows.Input.Key;
using LINQPad.UI.AI.Assistant;
using LINQPad.AI;
using Exception = System.Exception;

namespace LINQPad.UI; 

/// <summary>
/// Grid holding two bordered panels and a splitter, stacked or side by side, with either panel able
/// to be hidden.
/// </summary>
internal class PivotableSplitContainer : Grid
{
	/// <summary>
	/// These definitions are kept and re-added on each relayout. The splitter resizes them in
	/// place, so a dragged split survives toggling orientation or visibility.
	/// </summary>
	RowDefinition _row1;
	RowDefinition _row2;
	ColumnDefinition _col1;
	ColumnDefinition _col2;
	
	bool _isFirstPanelVisible;
	bool _isSecondPanelVisible;
	bool _isVertical;
	
	public GridSplitter GridSplitter { get; private set; }

	/// <summary>
	/// Content sits inside the borders, so layout code moves and hides the borders rather than the
	/// content.
	/// </summary>
	public UIElement Panel1 { get => _border1.Child; set => _border1.Child = value; }
	public UIElement Panel2 { get => _border2.Child; set => _border2.Child = value; }

	public bool IsFirstPanelVisible
	{
		get => _isFirstPanelVisible;
		set
		{
			if (_isFirstPanelVisible == value) return;
			_isFirstPanelVisible = value;
			UpdateSplitterLayout();
		}
	}

	public bool IsSecondPanelVisible
	{
		get => _isSecondPanelVisible;
		set
		{
			if (_isSecondPanelVisible == value) return;
			_isSecondPanelVisible = value;
			UpdateSplitterLayout();
		}
	}
	
	public bool IsVertical
	{
		get => _isVertical;
		set
		{
			if (_isVertical == value) return;
			_isVertical = value;
			UpdateSplitterLayout();
		}
	}

	readonly Border _border1 = new(), _border2 = new();

	/// <summary>
	/// The initial lengths are star weights, not pixels: 3 and 1 give a 3:1 split at any size.
	/// </summary>
	public PivotableSplitContainer(bool isVertical, bool isFirstPanelInitiallyVisible, bool isSecondPanelInitiallyVisible, double initialPanel1Length, double initialPanel2Length)
	{
		_isVertical = isVertical;
		_isFirstPanelVisible = isFirstPanelInitiallyVisible;
		_isSecondPanelVisible = isSecondPanelInitiallyVisible;
		
		_row1 = new RowDefinition { Height = new GridLength(initialPanel1Length, GridUnitType.Star) };
		_row2 = new RowDefinition { Height = new GridLength(initialPanel2Length, GridUnitType.Star) };
		_col1 = new ColumnDefinition { Width = new GridLength(initialPanel1Length, GridUnitType.Star) };
		_col2 = new ColumnDefinition { Width = new GridLength(initialPanel2Length, GridUnitType.Star) };
		this.AddChildren(
			_border1, 
			GridSplitter = new GridSplitter 
			{
				VerticalAlignment = VerticalAlignment.Stretch, 
				HorizontalAlignment = HorizontalAlignment.Stretch
			}.BindToTheme(Control.BackgroundProperty, nameof(ThemerX.AmbientBackgroundBrush)),
			_border2
		);

		// The constructor assigns the backing fields directly, bypassing the setters, then lays
		// out once here.
		UpdateSplitterLayout();
	}

	void UpdateSplitterLayout()
	{
		// In the single-panel and no-panel branches nothing is added back, so the grid has one
		// implicit cell and every child sits at 0,0.
		ColumnDefinitions.Clear();
		RowDefinitions.Clear();
		
		if (IsFirstPanelVisible == false && IsSecondPanelVisible == false)
		{
			_border1.SetVisible(false);
			_border2.SetVisible(false);
			GridSplitter.SetVisible(false);
		}
		else if (IsFirstPanelVisible == false && IsSecondPanelVisible)
		{
			_border1.SetVisible(false);
			// The top margin is reset because the stacked two-panel layout gives the second border
			// a negative top margin.
			_border2.SetVisible(true).SetRowColumn(0, 0).SetMargin(null, 0, null, null);
			GridSplitter.SetVisible(false);
		}
		else if(IsSecondPanelVisible == false && IsFirstPanelVisible)
		{
			_border1.SetVisible(true);
			// The first border is never repositioned, so it stays in cell 0,0; the second is moved
			// there too while hidden.
			_border2.SetVisible(false).SetRowColumn(0, 0);
			GridSplitter.SetVisible(false);
		}
		else
		{
			if (IsVertical)
			{
				// Side by side: panels in columns 0 and 2 with a fixed 5-pixel splitter column
				// between them.
				this
					.AddRowDefinitions(1)
					.AddColumnDefinitions(_col1, new ColumnDefinition {Width = new GridLength(5)}, _col2);
				
				GridSplitter.SetRowColumn(0, 1);
				_border1.SetVisible(true);
				GridSplitter.SetVisible(true);
				_border2.SetVisible(true)
					.SetRowColumn(0, 2)
					.SetMargin(null, 0, null, null);
			}
			else
			{
				// Stacked: the splitter row is 30 pixels, but the second border is pulled up 25
				// pixels into it, so only 5 pixels (30 - 25) of splitter stay uncovered.
				this
					.AddColumnDefinitions(1)
					.AddRowDefinitions(_row1, new RowDefinition {Height = new GridLength(30)}, _row2);
					_border2.SetMargin(null , -25);
				
				GridSplitter.SetRowColumn(1, 0);
				_border1.SetVisible(true);
				GridSplitter.SetVisible(true);
				_border2.SetVisible(true)
					.SetRowColumn(2, 0);
			}
		}
	}
}

/// <summary>
/// Error display docked beside a close button and a "Fix with AI" link, with an optional specific
/// AI suggestion strip at the bottom.
/// </summary>
class ErrorPanel : DockPanel, IApplyTheme
{
	public string Text { get => txtError.Text; set => txtError.Text = value; }

	public bool IsRuntimeError;
	public bool RemoveOnSnapshotRangeDeleted;
	public TextSnapshotRange? ErrorPosition;
	
	TextBox txtError;
	ButtonBase btnCloseError;
	WpfLinkLabel llErrorGeneralAIHelp, llSpecificAIText;
	string _specificAIPrompt;
	string[] _additionalPackages;

	/// <summary>
	/// The link's visibility doubles as the enabled state.
	/// </summary>
	public bool IsGeneralAIHelpEnabled
	{
		get => llErrorGeneralAIHelp.Visibility == Visibility.Visible;
		set => llErrorGeneralAIHelp.SetVisible(value);
	}

	Border panSpecificAI;
	
	/// <summary>
	/// Null or empty text hides the suggestion strip; otherwise the prompt and packages are kept
	/// for the link's click handler.
	/// </summary>
	public void SetSpecificAIPrompt(string text, string prompt, string[] additionalPackages)
	{
		if (string.IsNullOrEmpty(text))
			panSpecificAI.SetVisible(false);
		else
		{
			panSpecificAI.SetVisible();
			llSpecificAIText.Text = text;
			_specificAIPrompt = prompt;
			_additionalPackages = additionalPackages;
		}
	}
	
	public ErrorPanel()
	{
		// Dock order matters: the right-docked button and link come first, then the bottom strip,
		// and the text box comes last so it fills the remaining space.
		this.AddChildren(

			btnCloseError = new ToolButton(tb => WpfImages.Close.ToImage(), 2)
			{
				Height = 24,
				ToolTip = $"Hide Error Panel ({AllCommands.HideErrorPanel.GetGestureString()})",
				VerticalAlignment = VerticalAlignment.Top
			}.SetDock(Dock.Right).SetMargin(null,null,2),

			llErrorGeneralAIHelp = new WpfLinkLabel
			{
				Text = "Fix with AI",
				ToolTip = $"{AllCommands.AIErrorHelp.GetGestureString()} for AI Help",
				VerticalAlignment = VerticalAlignment.Top,
				VerticalContentAlignment = VerticalAlignment.Center,
				Height = 24,
			}.SetDock(Dock.Right).SetMargin(7, null, 2),
			
			panSpecificAI = new Border
			{
				BorderThickness = new Thickness(1,  0, 1, 0.5)
			}.SetDock(Dock.Bottom).AddChildren(
				new StackPanel
				{
					Orientation = Orientation.Horizontal
				}.SetDock(Dock.Bottom).SetMargin(5, 4, null, 4).AddChildren(
					WpfImages.MagicWand.ToImage(14).SetMargin(null, null, 5).VerticallyCentered(),
					llSpecificAIText = new WpfLinkLabel().VerticallyCentered()
				)
			).SetVisible(false),
			
			txtError = new TextBox
			{
				IsReadOnly = true,
				AcceptsReturn = true,
				TextWrapping = TextWrapping.Wrap,
				Padding = new Thickness(4),
				Style = null,
				FontFamily = ThemerX.DefaultFontFamily,
				BorderThickness = new Thickness(1, 1, 1, 0.5),
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			}
		);
		
		// Caps the panel's height; the text box scrolls vertically when the error is longer.
		MaxHeight = 150;
		
		btnCloseError.Click += delegate
		{
			CloseButtonClicked?.Invoke(this, EventArgs.Empty);
		};
		
		llErrorGeneralAIHelp.Click += delegate
		{
			AIHelpButtonClicked?.Invoke(this, EventArgs.Empty);
		};
		
		llSpecificAIText.Click += delegate
		{
			// Nothing happens if there is no current query control or no assistant could be
			// activated.
			var qc = MainForm.Instance.CurrentQueryControl;
			
			var cp = qc?.ActivateNewDefaultAiAssistant();
			if(cp == null) return;
			
			var query = qc.Query;

			// Union skips packages already referenced, judged by NuGetPackageRef equality, so
			// repeated clicks do not duplicate references.
			if (_additionalPackages?.Any() == true)
				query.NuGetReferences = query.NuGetReferences.Union(_additionalPackages.Select(p => new NuGetPackageRef(p))).ToArray();
			
			// The whole editor text is selected, and the stored prompt is written into the
			// assistant's last chat message. Last() relies on the freshly activated assistant
			// already holding a message.
			qc.EditorSelectAll();
			cp.ChatMessages.Last().ChatText = _specificAIPrompt;
			// An assistant message built literally from the query source is then appended after
			// the prompt.
			cp.ChatMessages.Add(MessagePanel.Create(cp, RoleKind.Assistant, query.Source, populationSource:CodePopulationSource.Literal)!);
		};
	}

	/// <summary>
	/// Raised with empty args; the owner decides what closing or general AI help does.
	/// </summary>
	public event EventHandler CloseButtonClicked, AIHelpButtonClicked;

	public void ApplyTheme(bool init)
	{
		txtError.Background = panSpecificAI.Background = ThemerX.ErrorPanelBackColor.ToBrush();
		txtError.Foreground = ThemerX.ErrorPanelText.ToBrush();
		txtError.BorderBrush = panSpecificAI.BorderBrush = ThemerX.BorderBrushMainWindow;
	}
}

/// <summary>
/// Narrow 18-pixel orange strip with its label rotated 270 degrees so it reads bottom to top; it
/// starts hidden.
/// </summary>
class ProductionWarningPanel : Border
{
	public ProductionWarningPanel()
	{
		Width = 18;
		Background = System.Windows.Media.Color.FromRgb(230, 128, 88).ToBrush();
		this.SetVisible(false);
		
		Child = new TextBlock
		{
			LayoutTransform = new RotateTransform(270),
			Text = "PRODUCTION CONNECTION",
			FontWeight = FontWeights.Bold,
			Foreground = Brushes.White,
			VerticalAlignment = VerticalAlignment.Center,
			HorizontalAlignment = HorizontalAlignment.Center
		};
	}
}

/// <summary>
/// Side panel showing AI reasoning text, which stays out of the visual tree until it is first
/// needed.
/// </summary>
class ThinkingPanel : Border
{
	QueryControl _qc;
	TextBox? txtThinking;
	
	/// <summary>
	/// These flags record whether the user wants the panel shown while inline AI is active and
	/// while it is not.
	/// </summary>
	bool _shownWhenAIActive, _shownWhenAIInactive;
	
	/// <summary>
	/// Example: opened while idle sets both flags, so it stays open after AI completes. Opened
	/// during AI sets only the active flag, so NotifyAIComplete hides it. Closing during AI also
	/// clears the idle flag.
	/// </summary>
	public void ToggleVisibility()
	{
		var show = Visibility == Visibility.Collapsed;
		this.SetVisible(show);

		if (_qc.IsInlineInstructionActive)
		{
			_shownWhenAIActive = show;
			if(!show) _shownWhenAIInactive = false;
		}
		else
		{
			_shownWhenAIInactive = show;
			_shownWhenAIActive = show;
		}
	}

	/// <summary>
	/// Hides the panel after an AI run unless the user opened it outside AI activity.
	/// </summary>
	public void NotifyAIComplete()
	{
		if(Visibility == Visibility.Visible && _shownWhenAIInactive == false)
			this.SetVisible(false);
	}
	
	public string? Text
	{
		// Returns an empty string until the controls exist.
		get => txtThinking?.Text ?? "";
		set
		{
			// Setting empty text before any controls exist is ignored, so no UI is built for it.
			if (string.IsNullOrEmpty(value) && txtThinking == null) return;
			
			AddControls();
			txtThinking!.Text = value;
			
			// Non-empty text reopens a collapsed panel only if the user chose to see it during AI.
			if (string.IsNullOrEmpty(value) == false && Visibility == Visibility.Collapsed && _shownWhenAIActive)
				this.SetVisible();
		}
	}

	public void ScrollTextToBottom()
	{
		if (txtThinking != null) txtThinking.ScrollToEnd();
	}
	
	public ThinkingPanel(QueryControl qc)
	{
		_qc = qc;
		// Any path that makes the panel visible builds its controls first.
		IsVisibleChanged += delegate
		{
			if (IsVisible)
				AddControls();
		};
	}
	    
	bool _hasControls;
	
	/// <summary>
	/// The _hasControls flag makes this run once; width and border are applied here rather than in
	/// the constructor.
	/// </summary>
	void AddControls()
	{
		if (_hasControls) return;
		_hasControls = true;
		
		Width = 275;
		BorderThickness = new Thickness(1);
		this.BindToTheme(BorderBrushProperty, nameof(ThemerX.BorderBrushMainWindow));
		
		Child = new DockPanel()
			.AddChildren(
				new DockPanel  { LastChildFill = false}
					.SetDock(Dock.Top)
					.AddChildren(
					new ToolButton(WpfImages.Close.ToImage(16), false)
						.SetDock(Dock.Right)
						.SetMargin(0, 0, 3, 2)
						.AddClickHandler(_ => ToggleVisibility()),
					$"Reasoning ({AllCommands.ToggleReasoningPanel.InputGestures.GetDisplayString()})"
						.ToTextBlock(allowTextSelection:true, allowWrapping:false)
						.SetMargin(5, null, null, null)
						.VerticallyCentered()
						.AdjustPadding()
						.SetDock(Dock.Left)),
				
				txtThinking = new TextBox
				{
					IsReadOnly = true,
					Padding = new Thickness(5),
					BorderThickness = new Thickness()
				}.WithMultilineProps(true, false, 10000).BindToTheme(Control.BackgroundProperty, nameof(ThemerX.ContainerLowerBrush))
			);
	}
}

/// <summary>
/// Grid with two panels and a middle panel that shares the splitter's cell, arranged by one of four
/// layouts.
/// </summary>
class QuerySplitContainer : Grid, IApplyTheme
{
	public enum LayoutKind
	{
		Horizontal,
		Vertical,
        
		Panel1Only,
		Panel2Only,
	};

	LayoutKind _layout;
	
	/// <summary>
	/// As in the pivotable container, these definitions are reused across relayouts so
	/// splitter-dragged sizes persist.
	/// </summary>
	RowDefinition _row1 = new RowDefinition { Height = new GridLength(1, GridUnitType.Star) };
	RowDefinition _row2 = new RowDefinition { Height = new GridLength(1, GridUnitType.Star) };
	ColumnDefinition _col1 = new ColumnDefinition(), _col2 = new ColumnDefinition();
	/// <summary>
	/// Serves as the middle row's minimum height and as the assumed middle height before it has
	/// been measured.
	/// </summary>
	const double NominalPanelMiddleHeight = 27;
	
	public GridSplitter GridSplitter { get; private set; }

	/// <summary>
	/// Set by the splitter's drag completion and never reset here.
	/// </summary>
	public bool HasBeenInteractivelyResizedHorizontally { get; private set; }
	public bool HasBeenInteractivelyResizedVertically { get; private set; }

	public LayoutKind Layout
	{
		get => _layout;
		set
		{
			if (_layout == value) return;
			_layout = value;
			UpdateSplitterLayout();
		}
	}
	
	public UIElement Panel1 { get => _border1.Child; set => _border1.Child = value; }
	public UIElement Panel2 { get => _border2.Child; set => _border2.Child = value; }
	public UIElement PanelMiddle { get => _borderMiddle.Child; set => _borderMiddle.Child = value; }

	/// <summary>
	/// Reads ActualHeight, so it is 0 before the first layout pass.
	/// </summary>
	public double PanelMiddleHight => _borderMiddle.ActualHeight;

	public double? SplitterDistancePixels
	{
		get
		{
			if (Layout == LayoutKind.Vertical)
				return null;
            
			return _row1.ActualHeight;
		}
		// Converts a pixel distance into star weights. With height 600, value 200 and middle 27,
		// the rows get 200* and 373*, which equal pixels at the current size.
		set
		{
			if (value == null || Layout == LayoutKind.Vertical)
				return;
            
			
			// Before the first layout there is no height to split, so the request is ignored.
			if(ActualHeight == 0)
				return;
			
			var middleHeight = _borderMiddle.ActualHeight == 0 ? NominalPanelMiddleHeight : _borderMiddle.ActualHeight;
			
			_row1.Height = new GridLength(value.Value, GridUnitType.Star);
			_row2.Height = new GridLength(ActualHeight - value.Value - middleHeight, GridUnitType.Star);
		}
	}

	readonly Border _border1 = new(), _border2 = new(), _borderMiddle = new();
	
	public QuerySplitContainer()
	{
		// The splitter and the middle border share a cell; the middle border is added later, so it
		// draws above the splitter.
		this.AddChildren(
			_border1,
			GridSplitter = new GridSplitter { VerticalAlignment = VerticalAlignment.Stretch, HorizontalAlignment = HorizontalAlignment.Stretch},
			_borderMiddle,
			_border2
		);
		
		// Drags outside the Vertical layout count as horizontal resizing.
		GridSplitter.DragCompleted += (s, e) =>
		{
			if (_layout == LayoutKind.Vertical)
				HasBeenInteractivelyResizedVertically = true;
			else
				HasBeenInteractivelyResizedHorizontally = true;
		};
		
		_borderMiddle.Padding = new Thickness(0, 1, 0, 0);
		
		UpdateSplitterLayout();
	}

	void UpdateSplitterLayout()
	{
		// The panel-only layouts add no definitions, so the visible border fills a single implicit
		// cell.
		ColumnDefinitions.Clear();
		RowDefinitions.Clear();
		
		switch (_layout)
		{
			case LayoutKind.Horizontal:
				// Stacked: the middle row sizes to its content but is never shorter than the
				// nominal height.
				this
					.AddColumnDefinitions(1)
					.AddRowDefinitions(
						_row1, 
						new RowDefinition { MinHeight = NominalPanelMiddleHeight, Height = GridLength.Auto}, 
						_row2);
				
				// The first border is never repositioned and relies on its default cell 0,0.
				GridSplitter.SetRowColumn(1, 0);
				_borderMiddle.SetRowColumn(1, 0);
				_border2.SetRowColumn(2, 0);

				_border1.Visibility = _border2.Visibility = _borderMiddle.Visibility = GridSplitter.Visibility = Visibility.Visible;
				
				break;
			
			case LayoutKind.Vertical:
				
				// Side by side: the splitter and middle border share a fixed 5-pixel column.
				this
					.AddRowDefinitions(1)
					.AddColumnDefinitions(
						_col1, 
						new ColumnDefinition { Width = new GridLength(5) }, 
						_col2);

				GridSplitter.SetRowColumn(0, 1);
				_borderMiddle.SetRowColumn(0, 1);
				_border2.SetRowColumn(0, 2);

				_border1.Visibility = _border2.Visibility = _borderMiddle.Visibility = GridSplitter.Visibility = Visibility.Visible;
				
				break;
			
			case LayoutKind.Panel1Only:
				_border1.SetVisible().SetRowColumn(0, 0);
				_border2.SetVisible(false);
				_borderMiddle.SetVisible(false);
				GridSplitter.SetVisible(false);
				break;
			
			case LayoutKind.Panel2Only:
				_border1.SetVisible(false);
				_border2.SetVisible().SetRowColumn(0, 0);
				_borderMiddle.SetVisible(false);
				GridSplitter.SetVisible(false);
				break;
		}
	}

	public void ApplyTheme(bool init)
	{
		GridSplitter.Background = ThemerX.AmbientBackgroundBrush;
	}
}
