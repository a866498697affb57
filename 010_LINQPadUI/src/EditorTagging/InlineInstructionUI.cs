using QuaneniaSoftware.Text.Tagging;

namespace LINQPad.UI.EditorTagging;

/// <summary>
/// The inline AI instruction, shown above the caret's line: the instruction's text box (Enter sends it, Escape closes it, Up
/// and Down go through the earlier instructions), the options sent with it, and while it runs the steps it reports, then its
/// reply. It reserves the room it takes above the line through its tag's TopMargin.
/// </summary>
class InlineInstructionUI : Border
{
	readonly InlineInstructionAdornmentManager _manager;
	readonly TextBox _txtInstruction;
	readonly TextBlock _tbProgress, _tbReply;
	readonly ToolButton _btnSend, _btnCancel;

	public TagSnapshotRange<InlineInstructionTag> TagRange;

	InlineInstructionTag Tag => TagRange.Tag;
	InlineInstructionManager Manager => Tag.Manager;

	public InlineInstructionUI (InlineInstructionAdornmentManager manager, TagSnapshotRange<InlineInstructionTag> tagRange)
	{
		_manager = manager;
		TagRange = tagRange;
		BorderThickness = new Thickness (1);
		CornerRadius = new CornerRadius (4);
		Padding = new Thickness (4);
		this.BindToTheme (BorderBrushProperty, "ChangesSummaryBorderBrush").BindToTheme (BackgroundProperty, "ChangesPanelBrush");

		_txtInstruction = new TextBox { AcceptsReturn = false, TextWrapping = TextWrapping.Wrap, MinWidth = 300, FontFamily = ThemerX.DefaultFontFamily }
			.AddBinding (TextBox.TextProperty, nameof (InlineInstructionManager.Text), Manager, by => by.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged);
		_txtInstruction.PreviewKeyDown += (s, e) =>
		{
			if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None) { e.Handled = true; Tag.StartBSync (); }
			else if (e.Key == Key.Escape) { e.Handled = true; Manager.Clear (true); }
			else if (e.Key is Key.Up or Key.Down) Manager.HandleArrowKeysForHistory (_txtInstruction, e);
		};

		_btnSend = new ToolButton ("Send", 3, WpfImages.MagicWand.ToImage (size: 14)).AddClickHandler (_ => Tag.StartBSync ());
		_btnCancel = new ToolButton ("Cancel", 3, WpfImages.Cancel.ToImage (size: 14)).AddClickHandler (_ => Tag.Cancel ());
		_tbProgress = new TextBlock { TextWrapping = TextWrapping.Wrap }.AddBinding (TextBlock.TextProperty, nameof (InlineInstructionTag.ProgressSteps), Tag)
			.BindToTheme (TextBlock.ForegroundProperty, "GrayTextBrush");
		_tbReply = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 800 }.AddBinding (TextBlock.TextProperty, nameof (InlineInstructionTag.Reply), Tag);

		Child = new StackPanel ().AddChildren (
			new DockPanel ().AddChildren (_btnCancel.SetDock (Dock.Right), _btnSend.SetDock (Dock.Right), _txtInstruction),
			new StackPanel { Orientation = Orientation.Horizontal }.AddChildren (
				new CheckBox { Content = "Include data context" }.AddBinding (ToggleButton.IsCheckedProperty, InlineInstructionStaticDefaults.IncludeDataContextProperty),
				new CheckBox { Content = "Write unit tests" }.AddBinding (ToggleButton.IsCheckedProperty, InlineInstructionStaticDefaults.WriteUnitTestsProperty).SetMargin (left: 10)),
			_tbProgress,
			_tbReply);

		SizeChanged += (s, e) =>
		{
			if (UpdateTopMargin ()) _manager.View.SyntaxEditor.Dispatcher.BeginInvoke (() => Manager.Editor.TagManager.InlineInstruction.RaiseTagsChanged (new TagsChangedEventArgs (TagRange.SnapshotRange)));
		};
		UpdateControls ();
	}

	/// <summary>Shows what fits the instruction's state: sending or cancelling, its progress while it runs, and its reply.</summary>
	public void UpdateControls ()
	{
		_btnSend.SetVisible (!Tag.IsRunning);
		_btnCancel.SetVisible (Tag.IsRunning);
		_txtInstruction.IsReadOnly = Tag.IsRunning;
		_tbProgress.SetVisible (Tag.IsRunning);
		_tbReply.SetVisible (!string.IsNullOrWhiteSpace (Tag.Reply));
	}

	public void FocusInstruction ()
	{
		_txtInstruction.Focus ();
		if (Tag.FocusTextAtStart) _txtInstruction.CaretIndex = 0;
		else if (Tag.FocusTextAtEnd) _txtInstruction.CaretIndex = _txtInstruction.Text.Length;
		else _txtInstruction.SelectAll ();
		Tag.FocusTextAtStart = Tag.FocusTextAtEnd = false;
	}

	/// <summary>Takes the element off the adornment layer that shows it, so that a later adornment can show it again.</summary>
	public void SetParent (DependencyObject parent)
	{
		if (parent == null && VisualTreeHelper.GetParent (this) is { } current)
			(current as Panel)?.Children.Remove (this);
	}

	/// <summary>Makes the tag reserve the height the element takes (at least two lines); true when that changed.</summary>
	public bool UpdateTopMargin ()
	{
		var margin = Math.Max (Tag.MinMargin, ActualHeight + 8);
		if (Math.Abs (margin - Tag.TopMargin) < .5) return false;
		Tag.TopMargin = margin;
		return true;
	}
}
