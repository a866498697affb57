/*
 * Base class for options-dialog pages, built as a vertical stack panel. Its factory methods create
 * radio buttons, checkboxes, combo boxes, numeric and text edit boxes and buttons, and register
 * each control's read and write callbacks into two shared multicast delegates. ReadControls
 * replays the read callbacks to load control state from the options, and WriteControls replays the
 * write callbacks to store it back. The panel can also walk its own visual tree to collect
 * ElementDescription tags, or to highlight text matching search terms, returning an action that
 * undoes the highlighting. A nested folder/file picker offers default, app-folder and custom
 * locations, with an MRU list.
 */
using QuaneniaSoftware.Windows.Controls.Editors;
using System.Collections;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using LINQPad.UI;

namespace LINQPad.UI.Dialogs;

internal abstract class OptionsPanel : StackPanel, IReadWriteControls
{
	public readonly string Title;
	/// <summary>
	/// Multicast delegates filled by RegisterActions; they run in registration order, which is the
	/// order the controls were created.
	/// </summary>
	protected Action ReadActions, WriteActions;
	public UserOptions UserOptions => UserOptions.Instance;
	public LocalUserOptions LocalUserOptions => LocalUserOptions.Instance;
	protected bool IsMac => OperatingSystem.IsMacOS();
	protected bool IsUnix => OperatingSystem.IsMacOS() || OperatingSystem.IsLinux();
	public bool ThemeChanged { get; protected set; }
	public HashSet<string> PasswordNames = new();
	
	/// <summary>
	/// While true, measure and arrange skip the children entirely.
	/// </summary>
	bool _dormant = false;
	
	public OptionsPanel (string title)
	{
		Title = title;
		
		VerticalAlignment = VerticalAlignment.Top;
		Margin = new Thickness(2);
	}
	
	/// <summary>
	/// When dormant, returns the offered size without arranging any children.
	/// </summary>
	protected override Size ArrangeOverride (Size arrangeSize)
		=> _dormant ? arrangeSize : base.ArrangeOverride (arrangeSize);

	/// <summary>
	/// When dormant, reports at most 100x100 without measuring children; for example, a 400 by
	/// infinity constraint yields 100x100.
	/// </summary>
	protected override Size MeasureOverride (Size constraint)
		=> _dormant ? new Size (Math.Min (100, constraint.Width), Math.Min (100, constraint.Height)) : base.MeasureOverride (constraint);
	
	protected string ToggleText (RoutedUICommand cmd)
	{
		// Yields a suffix that names the command's gesture followed by "to toggle", or an empty
		// string when there is no gesture, so it can always be appended to a label.
		return cmd.GetGestureString() is { Length: > 0 } ? $" ({KeyboardExtensions.GetGestureString(cmd)} to toggle)" : "";
	}

	protected internal virtual void OnActivated () { }	// Bespoke call for some panels (Editor)
	
	public void Awaken ()
	{
		// Invalidates only on the dormant-to-awake transition, so repeated calls add no extra
		// layout passes.
		if (_dormant)
		{
			_dormant = false;
			InvalidateMeasure();
		}
	}
	
	public virtual void FocusFirstControl ()
	{
	}
	
	/// <summary>
	/// onRead and onWrite join the panel's read and write passes; onClick receives the radio button
	/// itself, not the event args.
	/// </summary>
	protected RadioButton NewRadioButton (object content, Action<RadioButton>? onRead = null, Action<RadioButton>? onWrite = null, Action<RadioButton>? onClick = null)
	{
		var ctrl = new RadioButton
		{
			Content = content,
			Margin = new (0, 0, 0, 4),
			Padding = new (0, 0, 2, 0),
			HorizontalAlignment = HorizontalAlignment.Left
		};
		
		RegisterActions (ctrl, onRead, onWrite);
		
		if (onClick is { })
			ctrl.Click += (sender, args) => onClick (ctrl);
			
		return ctrl;
	}
	
	protected CheckBoxWithReset NewCheckBox (object content, bool defaultValue, string userOptionsPropertyName, SerializableOptions? options = null, Action<CheckBox>? onCheckedChanged = null)
		=> NewCheckBox (content, defaultValue, options ?? UserOptions.Instance, userOptionsPropertyName, onCheckedChanged);

	/// <summary>
	/// Reflects on a field, not a property, with the given name, and XORs it with defaultValue.
	/// With defaultValue true, a stored false reads as checked, and writing a checked box stores
	/// true XOR true = false. A null IsChecked is written as unchecked.
	/// </summary>
	protected CheckBoxWithReset NewCheckBox (object content, bool defaultValue, SerializableOptions options, string optionsPropertyName, Action<CheckBox>? onCheckedChanged = null)
		=> NewCheckBox (content, defaultValue,
			onRead:		chk => chk.IsChecked = (bool)options.GetType().GetField (optionsPropertyName).GetValue (options)! ^ defaultValue,
			onWrite:	chk => options.GetType().GetField (optionsPropertyName).SetValue (options, (chk.IsChecked ?? false) ^ defaultValue),
			onCheckedChanged);

	protected CheckBoxWithReset NewCheckBox (object content, bool defaultValue, Action<CheckBox>? onRead = null, Action<CheckBox>? onWrite = null, Action<CheckBox>? onCheckedChanged = null)
	{
		var chk = new CheckBoxWithReset (new CheckBox
		{
			Content = content is string s ? new TextBlock { Text = s, TextWrapping = TextWrapping.Wrap } : content
		}, defaultValue);
		
		chk.Margin = new (0, 2, 0, 4);
		
		// Raised while onRead runs, so that setting IsChecked during loading does not reach
		// onCheckedChanged as if the user had changed it.
		var init = false;
		RegisterActions (chk.CheckBox, cb =>
		{
			init = true;
			onRead?.Invoke (cb);
			init = false;
		}, onWrite);
		
		if (onCheckedChanged is { })
		{
			chk.CheckBox.Checked   += (sender, args) => { if (!init) onCheckedChanged (chk.CheckBox); };
			chk.CheckBox.Unchecked += (sender, args) => { if (!init) onCheckedChanged (chk.CheckBox); };
		}

		return chk;
	}
	
	protected ComboBox NewComboBox (IEnumerable? itemsSource = null, bool isEditable = false)
	{
		var cb = new ComboBox
		{
			ItemsSource = itemsSource,
			Margin = new (0, 1, 0, 4),
			HorizontalAlignment = HorizontalAlignment.Left,
			IsEditable = isEditable
		};

		cb.EnableVirtualization();
		return cb;
	}
	
	/// <summary>
	/// A non-null defaultValue both allows a null entry and becomes the box's default. textBefore
	/// is inserted ahead of the editor, and textAfter directly after it.
	/// </summary>
	protected Int32EditBoxWithReset NewInt32EditBox (int? defaultValue, int minimum, int maximum, int change, object? textBefore = null, object? textAfter = null, string? formatString = null)
	{
		var editBox = new Int32EditBox
		{
			IsNullAllowed = defaultValue is { },
			Minimum = minimum,
			Maximum = maximum,
			SmallChange = change,
			LargeChange = change,
			Margin = new (0, 1, 0, 3),
			HorizontalAlignment = HorizontalAlignment.Left,
			MinWidth = 70
		};
		
		if (defaultValue is { })
			editBox.DefaultValue = defaultValue.Value;
		
		if (formatString is { })
			editBox.Format = formatString;
		
		var ctrl = new Int32EditBoxWithReset (editBox, defaultValue);
		
		if (textBefore is { })
			ctrl.Children.Insert (0, CreateFrameworkElement (textBefore).SetMargin (right: 6));
		
		if (textAfter is { })
			ctrl.Children.Insert (ctrl.Children.IndexOf (editBox) + 1, CreateFrameworkElement (textAfter).SetMargin (left: 6));
		
		return ctrl;
	}

	protected TextBoxWithReset NewTextBox (string defaultValue = "", double width = double.NaN, string? textBefore = null, string? textAfter = null)
	{
		var txt = new TextBox
		{
			Margin = new (0, 1, 0, 3),
			HorizontalAlignment = HorizontalAlignment.Left,
			Width = width
		};

		var ctrl = new TextBoxWithReset (txt, defaultValue);
		
		if (textBefore is { })
			ctrl.Children.Insert (0, textBefore.ToTextBlock().VerticallyCentered().SetMargin (right: 6, bottom: 1).SetDock (Dock.Left));

		if (textAfter is { })
			ctrl.Children.Insert (ctrl.Children.IndexOf (txt) + 1, textAfter.ToTextBlock().VerticallyCentered().SetMargin (left: 6, bottom: 1).SetDock (Dock.Left));
		
		return ctrl;
	}
	
	protected Button NewButton (object? content = null, Action? onClick = null)
	{
		var btn = new Button
		{
			Content = content,
			Margin = new (0, 0, 0, 3),
			HorizontalAlignment = HorizontalAlignment.Left
		};

		if (onClick is { })
			btn.Click += (sender, args) => onClick();

		return btn;
	}
	
	protected Hyperlink NewHyperlink (string text, Uri uri)
		=> ControlFactory.CreateHyperlink (text, uri);
	
	protected Hyperlink NewHyperlink (string text, Action? a = null)
		=> ControlFactory.CreateHyperlink (text, a);
	
	/// <summary>
	/// Each closure captures the control, so later read and write passes act on that exact
	/// instance.
	/// </summary>
	T RegisterActions <T> (T control, Action<T>? onRead, Action<T>? onWrite)
	{
		if (onRead  is { }) ReadActions  += () => onRead  (control);
		if (onWrite is { }) WriteActions += () => onWrite (control);
		
		return control;
	}
	
	public virtual void ReadControls() => ReadActions?.Invoke();

	public virtual bool WriteControls()
	{
		WriteActions?.Invoke();
		// The base version always reports success after running every write callback; overrides
		// can return false.
		return true;
	}

	public class FolderFileControl : UserControl
	{
		/// <summary>
		/// Incremented once per instance to give each picker its own radio group name, so pickers
		/// on the same page don't uncheck each other.
		/// </summary>
		static int _instanceCount;
		
		readonly RadioButton rbDefault, rbCustom, rbUserData;
		readonly ComboBox cboPath;
		readonly WpfLinkLabel llBrowse;

		public readonly MRU? MRU;

		public string? Path
		{
			// Only the Default radio forces null. With App Folder or Custom checked, any non-blank
			// trimmed text is returned, and blank text gives null.
			get => rbDefault.IsChecked.GetValueOrDefault() || cboPath.Text.Trim().Length == 0 ? null : cboPath.Text.Trim();
			set
			{
				// Blank or whitespace input selects Default; anything else selects Custom.
				cboPath.Text = value ?? "";
				(string.IsNullOrWhiteSpace (value) ? rbDefault : rbCustom).IsChecked = true;
			}
		}

		public bool IsDefaultLocation => Path is null;
		/// <summary>
		/// True when Custom is chosen but the path text is blank.
		/// </summary>
		public bool IsInferredDefaultLocation => rbCustom.IsChecked.GetValueOrDefault() && Path is null;

		public bool IsDataFolder
		{
			get => rbUserData.IsChecked.GetValueOrDefault();
			set => rbUserData.IsChecked = value;
		}
	
		public void SaveMRU()
		{
			var text = cboPath.Text.Trim();
			
			// Blank text is never recorded in the MRU.
			if (MRU is { } && text.Length > 0)
				MRU.RegisterUse (text);
		}
		
		public void FocusEditControl()
		{
			if (rbDefault.IsChecked.GetValueOrDefault())
				rbDefault.Focus();
			else
				cboPath.FocusEditableCombo (false);
		}

		public event EventHandler? SomethingChanged;

		public FolderFileControl (OptionsPanel parent, string name, string folderDescription, MRU mru, object? extraContent = null, string? fileFilter = null, bool includeUserData = false)
		{
			MRU = mru;

			Content = ControlFactory.ContainerStack (
				ControlFactory.InternalHeading (name),
				rbDefault    = parent.NewRadioButton ($"Default Location ({folderDescription})"),
				rbUserData   = parent.NewRadioButton ($"App Folder ({SpecialFolders.UserDataLINQPad})").SetVisible (includeUserData),
				new DockPanel
				{
					LastChildFill = false,
					Children =
					{
						(rbCustom = parent.NewRadioButton ("Custom Location").SetDock (Dock.Left)),
						(llBrowse = new WpfLinkLabel { Text = "Browse..." }.SetDock (Dock.Right)),
					}
				},
				cboPath = new ComboBox
				{
					ItemsSource = mru?.GetNames(),
					IsEditable = true,
					Margin = new (0, 1, 0, 3)
				}.EnableVirtualization(),
				extraContent
			);

			// Checking any of the three radios re-applies the enabling rule and raises
			// SomethingChanged.
			rbDefault.Checked += (sender, args) => EnableControls (true);
			rbUserData.Checked += (sender, args) => EnableControls (true);
			rbCustom.Checked += (sender, args) => EnableControls (true);
			
			llBrowse.Click += (sender, args) =>
			{
				// Kept so the handler can tell whether browsing actually changed the path.
				var prevPath = cboPath.Text;

				if (fileFilter is null)
				{
					// With no file filter, a folder browser is used, seeded with the current text
					// when it is non-blank.
					var d = new System.Windows.Forms.FolderBrowserDialog
					{
						InitialDirectory = cboPath.Text.Trim().Length > 0 ? cboPath.Text.Trim() : null
					};

					if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK)
						cboPath.Text = d.SelectedPath;
				}
				else
				{
					var d = new Microsoft.Win32.OpenFileDialog
					{
						AddExtension = true,
						CheckPathExists = false,
						Filter = fileFilter,
						Multiselect = false
					};

					if (d.ShowDialog (true).GetValueOrDefault())
						cboPath.Text = d.FileName;
				}

				// Compares the trimmed texts ordinally, ignoring case, and signals only on a real
				// change.
				if ( ! cboPath.Text.Trim().EqualsNoCaseOrdinal (prevPath.Trim()))
					EnableControls (true);
			};

			// One group name is shared by the three radios of this instance.
			rbDefault.GroupName = rbUserData.GroupName = rbCustom.GroupName = $"FolderControl{_instanceCount++}";

			// TextChanged bubbles up from the editable combo's inner text box, so typed edits
			// raise SomethingChanged too.
			cboPath.AddHandler (TextBoxBase.TextChangedEvent, (TextChangedEventHandler) delegate { EnableControls (true); });
			
			// Sets the initial enabled state without raising SomethingChanged.
			EnableControls (false);
		}

		private void EnableControls (bool fireChangedEvent)
		{
			// The path box and the Browse link are usable only while Custom is checked.
			llBrowse.IsEnabled = cboPath.IsEnabled = rbCustom.IsChecked.GetValueOrDefault();

			if (fireChangedEvent && SomethingChanged is { })
				SomethingChanged (this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// Walks the visual tree depth-first, taking each element tagged with an ElementDescription and
	/// not descending into it; untagged elements are searched recursively.
	/// </summary>
	public IList<ElementDescription> GetExternallySearchableControlDescriptions()
	{
		var list = new List<ElementDescription>();
		
		GetControlDescriptions (this);
		
		return list;
		
		void GetControlDescriptions (Visual visual)
		{
			for (int count = VisualTreeHelper.GetChildrenCount (visual), i = 0; i < count; ++i)
			{
				var child = (Visual) VisualTreeHelper.GetChild (visual, i);
				
				if (child is FrameworkElement fe && fe.Tag is ElementDescription ed)
					list.Add (ed);
				else
					GetControlDescriptions (child);
			}
		}
	}
	
	public bool Search (string[] expressions, out Action? clearHighlightAction)
	{
		bool found = false;
		clearHighlightAction = null;
		
		// The local function sets the captured found flag and accumulates the undo actions into
		// clearHighlightAction.
		Search (this, false, ref clearHighlightAction);
		
		// The panel also counts as a match when its title contains every expression, even if no
		// control text matched.
		return found || SearchMatches (expressions, Title);
		
		void Search (Visual visual, bool parentMatched, ref Action? clearHighlight)
		{
			for (int count = VisualTreeHelper.GetChildrenCount (visual), i = 0; i < count; ++i)
			{
				// Starts from the inherited flag, so a match on an ancestor's description covers
				// the whole subtree.
				var matched = parentMatched;
				var child = (Visual) VisualTreeHelper.GetChild (visual, i);
				
				if (child is UIElement uie)
				{
					var fe = child as FrameworkElement;
					
					// A tag whose Description or AdditionalSearchTag contains all expressions
					// marks this element's descendants as matched.
					if (fe is { } && !matched && fe.Tag is ElementDescription ed && (ed.Description is { } && SearchMatches (expressions, ed.Description) || ed.AdditionalSearchTag is { } && SearchMatches (expressions, ed.AdditionalSearchTag)))
						matched = true;
					
					// The non-short-circuit | binds before &&, so text blocks are tested against
					// their own text or the inherited flag. A match found on this element's own
					// tag highlights only its descendants.
					if (child is TextBlock tb && SearchMatches (expressions, tb.Text) | parentMatched)
					{
						// Only the first hit is scrolled into view.
						if (found == false && fe is { })
							fe.BringIntoView();
						
						found = true;

						// The existing foreground binding is captured before being overwritten, so
						// the undo action can restore it.
						var foregroundBinding = BindingOperations.GetBinding (tb, TextBlock.ForegroundProperty);
						
						if (ThemerX.IsDark)
							tb.Foreground = Brushes.Yellow;
						else
							tb.Background = Color.FromArgb (80, 255, 255, 0).ToBrush();
						
						uie.Effect = new DropShadowEffect
						{
							BlurRadius = 10,
							Color = Color.FromRgb (255, 255, 0),
							Opacity = 1,
							ShadowDepth = 0
						};
						
						// The theme is checked again when the undo runs. In dark mode the binding
						// or themed foreground is restored; in light mode the background is reset
						// to transparent.
						clearHighlight += () =>
						{
							if (ThemerX.IsDark)
							{
								if (foregroundBinding is { })
									tb.SetBinding (TextBlock.ForegroundProperty, foregroundBinding);
								else 
									tb.WithThemeForeground();
							}
							else
								tb.Background = Brushes.Transparent;

							uie.Effect = null;
						};
					}
				}

				// Recursion continues below every child, including highlighted text blocks,
				// carrying the matched state down.
				Search ((Visual) child, matched, ref clearHighlight);
			}
		}
	}
	
	/// <summary>
	/// Every expression must occur in target, ignoring case; an empty expressions array matches any
	/// target.
	/// </summary>
	internal static bool SearchMatches (string[] expressions, string target)
		=> expressions.All (e => target.Contains (e, StringComparison.OrdinalIgnoreCase));

	internal static FrameworkElement CreateFrameworkElement (object o)
	{
		// Strings become text blocks and any other content is wrapped in a ContentPresenter;
		// either way the element is centered vertically and docked left.
		FrameworkElement fe = o is string s ? s.ToTextBlock() : new ContentPresenter { Content = o };
		return fe.VerticallyCentered().SetMargin (left: 1).SetDock (Dock.Left);
	}
}
