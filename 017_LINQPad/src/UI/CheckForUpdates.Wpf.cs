/*
 * Supplies small WPF helpers for the scratchpad's panels: a stack panel inside a scroll viewer
 * whose font size zooms with Ctrl+wheel, search boxes that overlay a search icon, a shortcut hint
 * and a clear button on a text or combo control, a read-only syntax editor that is rebuilt when
 * the theme changes, a listener that reports user edits to a text box, and a static tooltip
 * switch. The zoom level is shared across all stack containers. The tooltip switch raises a static
 * change event that bindings can observe.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Windows;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor;
using LINQPad;
using LINQPad.ExecutionModel;
using LINQPad.UI;

namespace LINQPad.UI;

internal class ScrollableStackContainer : ScrollViewer
{
	public readonly Orientation Orientation;
	/// <summary>
	/// Shared by every instance, so new containers open at the last zoom level. NaN means nobody
	/// has zoomed yet and the inherited font size is kept.
	/// </summary>
	private static double _fontSize = double.NaN;

	readonly StackPanel _content = new StackPanel { Margin = new Thickness(3) };

	public ScrollableStackContainer(Orientation orientation = Orientation.Vertical)
	{
		if (!double.IsNaN(_fontSize))
			FontSize = _fontSize;

		_content.Orientation = Orientation = orientation;
		Content = _content;
		// Vertical stacks scroll one child at a time; horizontal stacks scroll by pixels.
		CanContentScroll = orientation == Orientation.Vertical;

		if (orientation == Orientation.Vertical)
		{
			VerticalScrollBarVisibility   = ScrollBarVisibility.Auto;
			HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
		}
		else
		{
			VerticalScrollBarVisibility   = ScrollBarVisibility.Disabled;
			HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
		}
		Background = Brushes.White;
		
		UseLayoutRounding = true;
	}

	public void AddChild(UIElement e) => _content.Children.Add(e);

	protected override void OnMouseWheel(MouseWheelEventArgs e)
	{
		// The base handler still runs afterwards, so Ctrl+wheel zooms and also goes through normal
		// wheel handling.
		if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
		{
			// A standard notch of 120 gives 1.2 and a notch of -120 gives -1.2.
			double delta = e.Delta / 100.0;
			
			// Larger fonts take bigger steps. At size 20, one notch adds 1.2×2, giving 22.4. The
			// result is clamped to 5..100 and stored for future containers.
			if (FontSize > 25)
				delta *= 3;
			else if (FontSize > 16)
				delta *= 2;
			
			FontSize = _fontSize = Math.Max(5, Math.Min(100, FontSize + delta));
		}
		
		base.OnMouseWheel(e);
	}
}

internal partial class SearchTextBox : SearchBox
{
	public TextBox TextBox => (TextBox) _searchControl;
}

internal partial class SearchComboBox : SearchBox
{
	public ComboBox ComboBox => (ComboBox) _searchControl;

	public override void FocusSearchControl(Window window = null)
	{
		base.FocusSearchControl(window);
		ComboBox.FocusEditableCombo(false);
	}
}

internal abstract class SearchBox : Grid
{
	private Image   _searchIcon;
	private TextBlock _tbShortcut;
	private ToolButton _cancelButton;
	
	private Window _window;
	
	protected Control _searchControl;
		
	public event EventHandler TextChanged;

	/// <summary>
	/// Every change of Text, including a binding update, goes through OnTextChanged.
	/// </summary>
	public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(SearchBox), new UIPropertyMetadata("", (sender, args) => { ((SearchBox)sender).OnTextChanged(args); }));
	/// <summary>
	/// Uses the Windows modifier on Mac and Control elsewhere. This gesture also supplies the hint
	/// text.
	/// </summary>
	private static readonly KeyGesture FindGesture = new KeyGesture(Key.F, GlobalConstants.IsMac ? ModifierKeys.Windows : ModifierKeys.Control);


	/// <summary>
	/// Shows the search icon only while the box is empty and the cancel button only while it is
	/// not, then refreshes the hint and notifies listeners.
	/// </summary>
	public virtual void OnTextChanged(DependencyPropertyChangedEventArgs e)
	{
		_searchIcon?.SetVisible(Text == "");
		_cancelButton.SetVisible(Text != "");
		UpdateShortcutVisibility();
		TextChanged?.Invoke(this, EventArgs.Empty);
	}

	public string Text
	{
		set => SetValue(TextProperty, value);
		get => (string) GetValue(TextProperty);
	}
	
	/// <summary>
	/// Setting logical focus in the window's focus scope lets WPF return keyboard focus to the
	/// search control when the window is reactivated.
	/// </summary>
	public virtual void FocusSearchControl(Window window = null)
	{
		if (window != null)
			FocusManager.SetFocusedElement(window, _searchControl);
		
		_searchControl.Focus();
	}
	
	protected SearchBox(Control searchControl, bool enableShortcut, int rightGlyphMargin = 0)
	{
		// The search control and the icon/hint overlay share the star column. The cancel button
		// sits in the auto column 1.
		this.AddColumnDefinitions(new GridLength(1, GridUnitType.Star), GridLength.Auto);
		
		Image cancelImage;
		this.AddChildren(
			_searchControl = searchControl,
			_searchIcon = WpfImages.Search.ToImage().WithMargin(left: 5),
			
			_cancelButton = new ToolButton(cancelImage = WpfImages.CrossLarge.ToImage(12), padding: 2)
			{
				MaxHeight = 18,
				MaxWidth = 18
			}
				.WithMargin(left: 2, right: -1)
				.SetVisible(Text != "")
				.WithRowColumn(0, 1)
		);
		this._searchIcon.Width = this._searchIcon.Height = 14;
		this._searchIcon.HorizontalAlignment = HorizontalAlignment.Left;
		this._searchIcon.Opacity = .5;
		
		// Clicks pass through the overlaid icon to the search control beneath it.
		this._searchIcon.IsHitTestVisible = false;
		cancelImage.Opacity = .5;

		if (enableShortcut)
		{
			// The left margin (14 + 9 = 23) keeps the hint clear of the icon. rightGlyphMargin
			// leaves room for glyphs such as a combo arrow.
			Children.Add(this._tbShortcut = ($"Search ({FindGesture.GetDisplayString()})".ToTextBlock()
				.VerticallyCentered()
				.WithMargin(left: this._searchIcon.Width + 9, right: 8 + rightGlyphMargin, bottom: ThemerX.TextBottomMarginAdjustment * 2)
				.SetVisible(false))
			);
			this._tbShortcut.HorizontalAlignment = HorizontalAlignment.Right;
			this._tbShortcut.Opacity = .5;
			
			searchControl.GotFocus += (s, e) => UpdateShortcutVisibility();
			searchControl.LostFocus += (s, e) => UpdateShortcutVisibility();
			this._tbShortcut.IsHitTestVisible = false;

			// The window is only known once the box is loaded. The handler is removed on unload so
			// an unloaded box no longer grabs the shortcut.
			Loaded += delegate
			{
				_window = Window.GetWindow(this);
				
				if (_window != null)
					_window.PreviewKeyDown += Win_PreviewKeyDown;
			};
			Unloaded += delegate
			{
				if (_window != null)
					_window.PreviewKeyDown -= Win_PreviewKeyDown;

				_window = null;
			};

		}
		
		this._cancelButton.Click += (sender, args) => { this.Text = ""; };
	}
	
	private void Win_PreviewKeyDown(object sender, KeyEventArgs args)
	{
		// When the search control already has focus, the keystroke is left to the control.
		if (_searchControl.IsKeyboardFocusWithin)
			return;
					
		// && binds tighter than ||, so this matches either the find gesture or, off Mac only,
		// Ctrl+E.
		if (args.Key == FindGesture.Key && XPConfig.GetModifiers() == FindGesture.Modifiers || 
				! GlobalConstants.IsMac && args.Key == Key.E && XPConfig.GetModifiers() == ModifierKeys.Control)
		{
			args.Handled = true;
			FocusManager.SetFocusedElement(_window, _searchControl);
			_searchControl.Focus();
		}
	}
	
	void UpdateShortcutVisibility()
	{
		if (_tbShortcut == null) return;
		// The hint shows when the box is empty. It also shows when the box is unfocused, the text
		// is shorter than 15 characters and the box is wider than 250 pixels. For example, "abc"
		// in a 300-pixel unfocused box still shows the hint.
		_tbShortcut.SetVisible((!_searchControl.IsKeyboardFocusWithin && Text.Length < 15 && this.ActualWidth > 250) || Text == "");
		// When empty, the hint sits on the left like placeholder text. Otherwise it moves right,
		// out of the way of the typed text.
		_tbShortcut.HorizontalAlignment = Text == "" ? HorizontalAlignment.Left : HorizontalAlignment.Right;
	}
}

// SimpleSyntaxEditor -- makes an Quanenia syntax editor simple to use!
internal class SimpleSyntaxEditor : Border
{
	SyntaxColoredText _syntaxText;

	SyntaxEditor _editor;

	public SyntaxEditor Editor => _editor;

	/// <summary>
	/// With initWPF set, Quanenia is initialised first and the editor rebuilds itself whenever the
	/// theme changes.
	/// </summary>
	public SimpleSyntaxEditor(SyntaxColoredText syntaxText, bool initWPF = false)
	{
		_syntaxText = syntaxText;

		if (initWPF)
			PanelManager.InitQuanenia();

		Init();

		if (initWPF)
			Server.ThemeChangedWeak += (s, e) => UpdateTheme();
	}

	/// <summary>
	/// Marshals to the UI thread and waits briefly before rebuilding. Init then reads the theme
	/// brushes and fonts afresh.
	/// </summary>
	void UpdateTheme()
	{
		Application.Current?.Dispatcher?.Invoke(async delegate
		{
			await Task.Delay(10);
			Init();
		});
	}

	/// <summary>
	/// Creates a new SyntaxEditor on each call and replaces Child, so theme-bound settings are
	/// taken anew.
	/// </summary>
	void Init()
	{ 
		Background = ThemerX.ContainerLowerBrush;
		
		(_editor = new SyntaxEditor
		{
			Padding = new Thickness(0, 5, 0, 5), // 5 looks better on top, compared to 8/6
			BorderThickness = default,
			IsIndicatorMarginVisible = false,
			IsOutliningMarginVisible = false,
			IsLineNumberMarginVisible = false,
			IsSelectionMarginVisible = true,
			FontFamily = ThemerX.FixedFontFamily,
			ZoomAnimationDuration = 0,
			AreLineModificationMarksVisible = false,
			FocusVisualStyle = null,
			AreMultipleSelectionRangesEnabled = false,
			ZoomLevelIncrement = .05,
			MaxZoomLevel = 3,
			MinZoomLevel = .7,
			CanCutCopyDragWithHtml = true, // for 'Source'
			CanCutCopyDragWithRtf = true,
			IsVirtualSpaceAtLineEndEnabled = false,
		})
		.BindToTheme(Control.FontSizeProperty, nameof(ThemerX.FixedFontSize));
		
		// XML, JSON, C# and JavaScript use dedicated lexers. Other styles are loaded by name, and
		// None keeps the editor's default language.
		if (_syntaxText.Language == SyntaxLanguageStyle.Xml)
			Editor.Document.Language = new Lexers.XmlSyntaxLanguage();
		else if (_syntaxText.Language == SyntaxLanguageStyle.Json)
			Editor.Document.Language = new Lexers.JsonSyntaxLanguage();
		else if (_syntaxText.Language == SyntaxLanguageStyle.CSharp)
			Editor.Document.Language = new Lexers.BraceSyntaxLanguage("CSharp");
		else if (_syntaxText.Language == SyntaxLanguageStyle.JavaScript)
			Editor.Document.Language = new Lexers.BraceSyntaxLanguage("JavaScript");
		else
		{
			string name = _syntaxText.Language switch {
				SyntaxLanguageStyle.None => null,
				SyntaxLanguageStyle.Sql => "Sql",
				SyntaxLanguageStyle.Xml => "Xml",
				SyntaxLanguageStyle.Xaml => "Xaml",
				SyntaxLanguageStyle.Css => "Css",
				SyntaxLanguageStyle.Html => "Html",
				_ => _syntaxText.Language.ToString()
			};

			if (name is not null)
				Editor.Document.Language = LINQPad.UI.Lexing.LanguageLoaderUI.GetLanguage(name);
		}

		// The outlining margin is shown only for languages that provide an outliner.
		if (Editor.Document.Language.GetOutliner() != null)
		{
			Editor.Document.OutliningMode = QuaneniaSoftware.Windows.Controls.SyntaxEditor.Outlining.OutliningMode.Automatic;
			Editor.IsOutliningMarginVisible = true;
		}

		// The content is for display only, so users cannot edit it.
		Editor.Document.IsReadOnly = true;
		Editor.Document.SetText(_syntaxText.Text);

		Child = Editor;
	}
}

internal static class ScreenUtil {
	/// <summary>
	/// True when more than one screen is attached.
	/// </summary>
	public static bool IsMultiMontor => System.Windows.Forms.Screen.AllScreens.Length > 1;
}

internal class TextBoxInteractiveChangeListener
{
	/// <summary>
	/// Treats these as user edits: typed text, Return in multi-line boxes, effective
	/// Delete/Backspace, and cut, paste, undo or redo. The callback runs in preview, before the
	/// text changes. Disposing the result detaches all three handlers.
	/// </summary>
	public static IDisposable Attach(TextBox textBox, Action onInteractiveChange)
	{
		KeyEventHandler previewKeyDown = (sender, e) =>
		{
			var textBox = sender as TextBox;

			if (e.Key == Key.Return)
			{
				if (textBox.AcceptsReturn)
					onInteractiveChange?.Invoke();
			}
			else if (e.Key == Key.Delete)
			{
				// Delete with no selection and the caret at the end removes nothing. In "hello"
				// with the caret at 5, no edit is reported.
				if (textBox.SelectionLength > 0 || textBox.SelectionStart < textBox.Text.Length)
					onInteractiveChange?.Invoke();
			}
			else if (e.Key == Key.Back)
			{
				// Backspace at position 0 with no selection removes nothing, so no edit is
				// reported.
				if (textBox.SelectionLength > 0 || textBox.SelectionStart > 0)
					onInteractiveChange?.Invoke();
			}
		};
		textBox.PreviewKeyDown += previewKeyDown;

		TextCompositionEventHandler previewTextInput = (sender, e) =>
		{
			var textBox = sender as TextBox;
			onInteractiveChange?.Invoke();
		};
		textBox.PreviewTextInput += previewTextInput;

		ExecutedRoutedEventHandler previewExecuted = (sender, e) => 
		{
			if (e.Command == ApplicationCommands.Cut || e.Command == ApplicationCommands.Paste ||	
				e.Command == ApplicationCommands.Undo || e.Command == ApplicationCommands.Redo)
				onInteractiveChange?.Invoke();
		};
		// Routed commands cover edits from menus and shortcuts that produce no text input.
		CommandManager.AddPreviewExecutedHandler(textBox, previewExecuted);

		return Disposable.Create(() =>
		{
			textBox.PreviewKeyDown -= previewKeyDown;
			textBox.PreviewTextInput -= previewTextInput;
			CommandManager.RemovePreviewExecutedHandler(textBox, previewExecuted);
		});
	}
}

// Use for non-WPF-containers; else the tooltips will be visible over the containers
internal static class GlobalToolTipVisibility
{
	/// <summary>Always: tooltips show even over the non-WPF containers.</summary>
	public enum Visibility { Visible, Hidden, Always }

	/// <summary>
	/// The default value is Visibility.Visible, because that is the enum's zero value.
	/// </summary>
	static Visibility _toolTipVisibility;

	public static event PropertyChangedEventHandler StaticPropertyChanged;

	private static void NotifyChanged()
	{
		// A null property name signals to WPF static bindings that every static property may have
		// changed.
		if (StaticPropertyChanged != null)
			StaticPropertyChanged(null, new PropertyChangedEventArgs(null));
	}

	public static Visibility ToolTipVisibility
	{
		get => _toolTipVisibility;
		set 
		{
			// Setting the same value does nothing: no event is raised and ThemerX is not called.
			if (_toolTipVisibility == value)
				return;

			_toolTipVisibility = value;
			NotifyChanged();

			if (value == Visibility.Visible)
				ThemerX.ShowTooltips();
			else
				ThemerX.HideTooltips();
		}
	}
}
