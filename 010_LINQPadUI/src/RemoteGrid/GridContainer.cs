#nullable enable
#if WPF
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using QuaneniaSoftware.Windows.Controls;

namespace LINQPad.UI.RemoteGrid;

class GridContainer : Border
{
	DockPanel panMain;
	TextBlock tbProcessing;
	GridToolBar toolbar;
	string? _detailHeading;

	public static RoutedUICommand SaveChangesCommand => AllCommands.SaveChangesToGrid;

	public static readonly RoutedUICommand DiscardChangesCommand = new();

	public static readonly DependencyProperty ShowSaveDiscardProperty = DependencyProperty.Register(nameof(ShowSaveDiscard),
		typeof(bool), typeof(GridContainer), new PropertyMetadata(false, (sender, args) => ((GridContainer) sender).UpdateControls()));

	public readonly GridControl Grid;

	public readonly bool AllowWriteMode;
	bool _writeModeActive;
	bool _allowAddRemoveRow;
	bool _showWritingChanges;

	public GridContainer(GridControl gridControl, bool allowWriteMode, string? detailHeading)
	{
		Grid = gridControl;
		AllowWriteMode = allowWriteMode;
		_detailHeading = detailHeading;

		this.BindToTheme(BorderBrushProperty, nameof(ThemerX.BorderBrushMainWindow));
		BorderThickness = new Thickness(1);

		Child = panMain = new DockPanel().AddChildren(
			toolbar = new GridToolBar(this).SetDock(Dock.Top).SetVisible(ShowToolBar),
			tbProcessing = new TextBlock
			{
				Text              = "Processing...",
				FontWeight        = FontWeights.Bold,
				Foreground        = Brushes.Black,
				Padding           = new Thickness(5, 3, 7, 2),
			}.BindToTheme(TextBlock.ForegroundProperty, nameof(ThemerX.WindowTextBrush))
			 .BindToTheme(TextBlock.BackgroundProperty, nameof(ThemerX.LightGreenTextBrush))
			 .SetDock(Dock.Bottom).SetVisible(false),
			Grid);

		if (_detailHeading != null) toolbar.lblDetail.SetVisible(true).Content = _detailHeading;

		UpdateGridBorder();
		UpdateControls();
	}

	public void ApplyTheme(bool init) => toolbar.ApplyTheme(init);

	public bool WriteModeActive { get => _writeModeActive; set {
			if (_writeModeActive == value || !AllowWriteMode)
				return;

			_writeModeActive = value;

			Grid.IsReadOnly = !value;

			UpdateControls();
		}
	}

	public bool ShowSaveDiscard { get => (bool) GetValue(ShowSaveDiscardProperty); set => SetValue(ShowSaveDiscardProperty, value); }

	public bool AllowAddRemoveRow { get => _allowAddRemoveRow; set {
			if (_allowAddRemoveRow == value) return;
			_allowAddRemoveRow = value;
			UpdateControls();
		}
	}

	public bool ShowWritingChanges { get => _showWritingChanges; set {
			if (_showWritingChanges == value) return;
			_showWritingChanges = value;
			UpdateControls();
		}
	}

	bool ShowToolBar => AllowWriteMode || _detailHeading != null;

	void UpdateGridBorder()
	{
		this.SetMargin(top: ShowToolBar ? 0 : .5);
		Grid.BorderThickness = new Thickness(0, ShowToolBar ? 1 : 0, 0, _processingCount > 0 ? 1 : 0);
	}

	void UpdateControls()
	{
		toolbar.btnInsertSpecial.SetVisible(AllowWriteMode);
		toolbar.btnEdit.SetVisible(AllowWriteMode && !WriteModeActive);
		toolbar.btnAddRow.SetVisible(WriteModeActive && AllowAddRemoveRow).IsEnabled = !ShowWritingChanges;
		toolbar.btnDeleteRow.SetVisible(WriteModeActive && AllowAddRemoveRow).IsEnabled = !ShowWritingChanges;
		toolbar.lblUnsaved.SetVisible(WriteModeActive && (ShowSaveDiscard || ShowWritingChanges));
		toolbar.btnSave.SetVisible(WriteModeActive && ShowSaveDiscard);
		toolbar.btnDiscard.SetVisible(WriteModeActive && ShowSaveDiscard);
		toolbar.lblWritingChanges.SetVisible(WriteModeActive && ShowWritingChanges);
	}

	int _processingCount;
	internal IDisposable NotifyProcessing(string text)
	{
		_processingCount++;

		if (_processingCount > 0)
		{
			Grid.IsEnabled = false;

			tbProcessing.Text = text;
			tbProcessing.SetVisible(true);
		}

		return Disposable.Create(() =>
		{
			if (--_processingCount == 0)
			{
				Grid.IsEnabled = true;
				tbProcessing.SetVisible(false);
			}
		});
	}

	public void SetEditorMessage(string? message)
	{
		toolbar.lblEditorMessage.Content = message ?? "";
		toolbar.lblEditorMessage.SetVisible(!string.IsNullOrEmpty(message));
	}
}

class GridToolBar : Border, IApplyTheme
{
	StackPanel _left, _right;
	public ToolButton btnEdit, btnAddRow, btnDeleteRow, btnSave, btnDiscard;
	public Label lblDetail, lblWritingChanges, lblEditorMessage;
	public Border lblUnsaved;

	public FrameworkElement _focusTarget;
	public PopupButton btnInsertSpecial;

	static double StandardItemLength => 21;

	public GridToolBar(FrameworkElement focusTarget)
	{
		_focusTarget = focusTarget;

		_left = new() { Orientation = Orientation.Horizontal };
		_right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top }.SetDock(Dock.Right);

		AddRight(
			btnInsertSpecial =
			ControlFactory.ToolBarPopupButton("Insert Special",
				WpfMenuBuilder.CreateDeferred(_ =>
					_.AddRange(AllCommands.InsertNullIntoGrid, AllCommands.InsertNewLineIntoGrid, AllCommands.InsertGuidIntoGrid))));

		this.AddLeft(lblDetail = new Label
		{
			FontWeight            = FontWeights.Bold,
			Padding               = new (),
			VerticalContentAlignment = VerticalAlignment.Center,
		}.BindToTheme(Control.ForegroundProperty, nameof(ThemerX.GreenTextBrush))
		 .SetMargin(left: 3, right: 7))
		 .SetVisible(false);

		var editTooltip = GridClient.EnableEditing ? AllCommands.EditDataInGrid.GetGestureString() : "Premium edition only";
		this.AddLeft(btnEdit = new ToolButton("Edit Data", 3, WpfImages.Edit.ToImage(), editTooltip)
		{
			Command = AllCommands.EditDataInGrid,
			IsEnabled = GridClient.EnableEditing,
		});

		this.AddLeft(btnAddRow = new(true) { Command = AllCommands.AddRowToGrid }).SetVisible(false);
		this.AddLeft(btnDeleteRow = new(true) { Command = AllCommands.DeleteRowsFromGrid}).SetVisible(false);
		this.AddLeft(lblUnsaved = new Border
		{
			CornerRadius = ThemerX.DataEntryControlCornerRadius,
			VerticalAlignment = VerticalAlignment.Center,
			MaxHeight = 19,
		}
		.BindToTheme(Control.BackgroundProperty, nameof(ThemerX.PinkBrush))
		.SetMargin(left: 8, right: 3)
		.SetVisible(false))
			.AddChildren(new Label
			{
				Content = "  Unsaved changes  ",
				FontWeight = FontWeights.Bold,
				Padding = new (),
				VerticalAlignment = VerticalAlignment.Center,
			}
			.SetMargin(top: -ThemerX.TextBottomMarginAdjustment));

		this.AddLeft(lblWritingChanges = new Label
		{
			Content = "Saving...",
			FontWeight = FontWeights.Bold,
			Padding = new (),
			VerticalContentAlignment = VerticalAlignment.Center,
		}.BindToTheme(Control.ForegroundProperty, nameof(ThemerX.GreenTextBrush))
		 .SetMargin(left: 5, right: 3)
		 .SetVisible(false));

		this.AddLeft(btnSave = new(true) { Command = GridContainer.SaveChangesCommand}).SetVisible(false);
		this.AddLeft(btnDiscard = new ToolButton("Discard", 3, WpfImages.Revert.ToImage()) { Command = GridContainer.DiscardChangesCommand})
			.SetVisible(false);

		this.AddLeft(lblEditorMessage = new Label
		{
			FontWeight                = FontWeights.Bold,
			Padding                   = new(),
			VerticalContentAlignment = VerticalAlignment.Center,
		}.BindToTheme(Control.ForegroundProperty, nameof(ThemerX.GreenTextBrush))
		 .SetMargin(left: 8, right: 4)
		 .SetPadding(4, 2, 4, 2))
			.SetVisible(false);

		UpdateButtons();

		Child = new DockPanel().AddChildren(_right, _left);
		Padding = new Thickness(2.5, 2.5, 3.5, 2.5);

		ApplyTheme(true);

		_focusTarget.IsKeyboardFocusWithinChanged += (s, e) => UpdateButtons();
	}

	void UpdateButtons()
	{
		btnAddRow.SetText("Add Row", 3, WpfImages.Plus.ToImage(), _focusTarget.IsKeyboardFocusWithin ? AllCommands.AddRowToGrid.GetGestureString() : null);
		btnDeleteRow.SetText("Delete Row(s)", 3, WpfImages.Delete.ToImage(), _focusTarget.IsKeyboardFocusWithin ? AllCommands.DeleteRowsFromGrid.GetGestureString() : null);
		btnSave.SetText("Save", 3, WpfImages.Save.ToImage(), _focusTarget.IsKeyboardFocusWithin ? AllCommands.SaveChangesToGrid.GetGestureString() : null);
	}

	T AddLeft<T>(T element) where T : FrameworkElement
	{
		element.VerticalAlignment = VerticalAlignment.Stretch;
		element.Height = StandardItemLength;
		_left.AddChildren(element);
		return element;
	}

	T AddRight<T>(T element, int leftMargin = 0) where T : FrameworkElement
	{
		element.VerticalAlignment = VerticalAlignment.Stretch;
		element.Height = StandardItemLength;
		element.Margin = new Thickness(leftMargin, 0, 0, 0);
		_right.AddChildren(element);
		return element;
	}

	public void ApplyTheme(bool init)
	{
		if (ThemerX.UseMica && ThemerX.NativeMicaAvailable)
			Background = ThemerX.ContainerLowerBrush.Color.WithTransparency(180).ToBrush();
		else
			Background = ThemerX.ContainerLowerBrush;

		foreach (var child in _left.Children.OfType<IApplyTheme>().Concat(_right.Children.OfType<IApplyTheme>()))
			child.ApplyTheme(init);
	}
}

#endif
