/*
 * Edits one grid cell's text in place, on top of a syntax editor control. The constructor binds
 * the editor text to the column's binding path through GridValueConverter with a LostFocus
 * trigger, so the row's source is written only when the editor loses focus. It also makes
 * RemoteValue cells read-only, takes MaxLength from the data field, and installs a red error
 * template and a context menu. OnDocumentTextChanging flags the row as interactively edited,
 * rejects text beyond MaxLength, records the first accepted text for Escape, and switches margins
 * and scroll bars between single-line and multi-line layouts. OnPreviewKeyDown commits the edit
 * and forwards the key to the grid when navigation reaches the text's edges, and turns Escape into
 * revert-then-cancel.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Effects;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor;
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Text.Implementation;
using System.Windows.Input;
using LINQPad.UI;
using LINQPad.RemoteGrid;
using System.Runtime.CompilerServices;
using LINQPad.UI.RemoteGrid;
using static LINQPad.UI.AllCommands;

using InputGestureCollection = System.Windows.Input.InputGestureCollection;


namespace LINQPad.UI.RemoteGrid
{
	class QuaneniaCellEditor : CustomSyntaxEditor
	{
		public readonly TextColumnEx Column;
		public readonly VirtualRowBase Row;
		/// <summary>
		/// Zero means no limit: Constrained returns false whenever MaxLength is 0, which is its
		/// value when neither the column nor a detail row supplies a data field.
		/// </summary>
		public readonly int MaxLength;
		/// <summary>
		/// Holds the text after the first accepted change and is never reset, so Escape can restore
		/// it.
		/// </summary>
		string _initialText;

		GridClient GridClient => Column.GridClient;

		const double
			TopMarginAdjustment = -1,
			BottomMarginAdjustment = -2,
			RightMarginAdjustment = -1,
			AutoHeightAdjustment = 1;

		public QuaneniaCellEditor(TextColumnEx column, DataGridCell cell, VirtualRowBase row)
			: base(false)
		{
			(Column, Row) = (column, row);

			FontFamily = GridClient.CellFontFamily;
			FontSize = GridClient.Grid.FontSize;
			IsOutliningMarginVisible = IsIndicatorMarginVisible = false;

			SelectionMarginWidth = 2;

			HorizontalScrollBarVisibility = VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
			IsTextDataBindingEnabled = true;
			BorderThickness = new Thickness();
			IsViewLineMeasureEnabled = true;
			MinWidth = 40;
			MaxHeight = 600;
			Padding = new Thickness();
			this.SetMargin ((double?) null, row is VirtualDetailRow ? TopMarginAdjustment : TopMarginAdjustment, null, null);
			SelectionMarginBackground = Background = Brushes.Transparent;
			ScrollToCaretOnSelectAll =
				IsVirtualSpaceAtLineEndEnabled =
				CanScrollPastDocumentEnd =
				AcceptsTab =
				false;
			
			// Cells whose decorated value is a RemoteValue open as read-only.
			if (row.GetValueDecorator (Column.ColumnIndex).Value is RemoteValue)
				Document.IsReadOnly = true;

			// Shared by the GotFocus handler so that only the first focus selects all text, and
			// later refocusing keeps the caret where it was.
			var focused = false;
			GotFocus += (sender, args) =>
			{
				if (focused) return;
				focused = true;
				ActiveView.Selection.SelectAll();
			};

			LostFocus += (_, __) =>
			{
				// When the binding has no pending change, the row is no longer counted as edited.
				if (!GetBindingExpression(TextProperty).IsDirty)
					row.SourceUntyped.ControlEditedInteractively = false; // the ControlEditedInteractively flag is set in OnDocumentTextChanging
				GridClient.SetEditorMessage (null);
			};

			var columnBinding = (Binding)column.Binding;

			// A fresh binding on the column's path is used here: the converter is constructed with
			// true, the source updates only on LostFocus, and a null value appears as the text
			// "null".
			var binding = new Binding(columnBinding.Path.Path)
			{
				Converter = new GridValueConverter (GridClient, true),
				UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
				TargetNullValue = "null",
			};

			SetBinding(TextProperty, binding);

			var dataField = Column.DataField ?? (Row as VirtualDetailRow)?.DataField;
			if (dataField != null)
				MaxLength = dataField.MaxInputLength;

			CanSplitHorizontally = false;

			// Take over the error template to ensure that it works regardless of maximum size
			// (the default adds a width="NaN" element which isn't good to have with input sizing in effect)

			SetValue (Validation.ErrorTemplateProperty, new ControlTemplate
			{
				VisualTree = new FrameworkElementFactory (typeof (AdornedElementPlaceholder))
					.AddChild (new FrameworkElementFactory (typeof (Border))
						.AddSetter (Border.BorderThicknessProperty, new Thickness(1))
						.AddSetter (FrameworkElement.MarginProperty, new Thickness(-2.5, BottomMarginAdjustment, -2.5, - 2))
						.AddSetter (Border.BorderBrushProperty,  ThemerX.RedTextBrush))
					.AddSetter (EffectProperty, new DropShadowEffect
						{
							BlurRadius = 10,
							Color = Color.FromRgb (255, 0, 0),
							Opacity = ThemerX.IsDark ? 1 : .6,
							ShadowDepth = 0
						})
			});

			// The context menu is built lazily and offers cut, copy, paste, and Find and Replace
			// that are limited to this cell.
			ContextMenu = WpfMenuBuilder.CreateDeferred (builder =>
					builder.AddRange (Cut, Copy, Paste)
						.AddSeparator()
						.Add (Find, "Search Inside This Cell")
						.Add (Replace, "Replace Inside This Cell")
				);
		}

		protected override async void OnDocumentTextChanging (EditorSnapshotChangingEventArgs args)
		{
			base.OnDocumentTextChanging (args);

			// A change counts as interactive when at least one of its operations is not a
			// programmatic replacement.
			if (args.TextChange.Operations.Any(o => !o.IsProgrammaticTextReplacement))
				Row.SourceUntyped.ControlEditedInteractively = true;

			if (Constrained())
			{
				args.Cancel = true;

				// Trim off excess input. This is only done when it's a simple insertion - that way it's not too noticeable.

				var excess = args.NewSnapshot.Length - MaxLength;
				ITextChangeOperation op;

				// Only one pure insertion that is at least as long as the excess can be trimmed
				// and reinserted; any other oversized change is simply dropped.
				if (args.TextChange.Operations.Count == 1 && (op = args.TextChange.Operations.First()) != null &&
					op.DeletionLength == 0 &&
					op.InsertedText.Length >= excess)
				{
					// The reinsert waits for a background-priority yield so it runs after this
					// cancelled change has finished, rather than inside its changing callback.
					await DispatcherExtensions.YieldBackground ();
					Document.InsertText(
						args.TextChange.Type,
						op.StartOffset,
						op.InsertedText.Substring(0, op.InsertedText.Length - excess));
				}

				for (var i = 0; i < 1; i++)
				{
					// A yellow glow shows for 200 ms to signal that input was rejected.
					Effect = new DropShadowEffect
						{
							BlurRadius = 10,
							Color = Color.FromRgb (255, 255, 0),
							Opacity = ThemerX.IsDark ? 1 : .7,
							ShadowDepth = 0
						};
					await Task.Delay(200);
					Effect = null;
				}

				return;
			}

			_initialText ??= args.NewSnapshot.GetText(LineTerminator.CarriageReturnNewline);

			// Multi-line text drops the right and bottom margin adjustments to 0 and lets the
			// scroll bars appear automatically; single-line text restores the adjustments and
			// keeps both scroll bars disabled.
			bool hasNewLine = args.NewSnapshot.Lines.Count > 1;
			var newVerticalScrollBar = hasNewLine;
			this.SetMargin ((double?) null, null, newVerticalScrollBar ? 0 : RightMarginAdjustment, hasNewLine ? 0 : BottomMarginAdjustment);
			VerticalScrollBarVisibility = (newVerticalScrollBar ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled);
			HorizontalScrollBarVisibility = (args.NewSnapshot.Lines.Count > 1 ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled);

			// Example: with MaxLength 2, typing "nul" (length 3) is accepted because text of
			// length 4 or less may be a case-insensitive prefix of "null", while "abc" or "nulls"
			// is rejected.
			bool Constrained()
			{
				if (MaxLength == 0 || args.NewSnapshot.Length <= MaxLength)
					return false;

				if (args.NewSnapshot.Length > 4)
					return true;

				// allow "null" to be typed into short fields
				return args.NewSnapshot.GetText(LineTerminator.CarriageReturnNewline).ToLowerInvariant() is not ("nu" or "nul" or "null");
			}
		}

		protected override void OnPreviewKeyDown (KeyEventArgs args)
		{
			base.OnPreviewKeyDown(args);

			var noModifiers = KeyboardManager.Modifiers == ModifierKeys.None;
			var shift = KeyboardManager.Modifiers == ModifierKeys.Shift;
			var selection = ActiveView.Selection;
			// nlPos is the index of the first newline in the text, or -1 when the text is a single
			// line.
			var text = Document.CurrentSnapshot.GetText(LineTerminator.CarriageReturnNewline);
			var allSelected = selection.Length == Document.CurrentSnapshot.Length;

			GridClient.SetEditorMessage(null);
			var nlPos = text.IndexOf('\n');

			// With a bare caret, Up on the first line jumps to offset 0 and Down on the last line
			// jumps to the end; for "abc" with the caret at 1, Up moves it to 0, and a second Up
			// then meets the edge check below and leaves the cell.
			if (ActiveView.Selection.Length == 0 && noModifiers)
			{
				if (args.Key == Key.Up)
				{
					if (selection.StartOffset > 0 && (nlPos == -1 || selection.StartOffset < nlPos))
					{
						args.Handled = true;
						selection.StartOffset = 0;
						return;
					}
				}

				if (args.Key == Key.Down)
				{
					if (selection.StartOffset < text.Length && selection.StartOffset > text.LastIndexOf('\n'))
					{
						args.Handled = true;
						selection.StartOffset = text.Length;
						return;
					}
				}
			}

			// Enter commits only for single-line text or when a selection exists; otherwise it
			// reaches the editor and inserts a new line.
			var isEnter = IsFocusedForReal &&
						  noModifiers &&
						  args.Key == Key.Return &&
						  (nlPos < 0 || selection.Length > 0);

			// Keys that move toward the start (or end) are treated as leaving the cell when the
			// caret already sits at offset 0 (or at the text length) with nothing selected.
			var isHome = noModifiers && args.Key is Key.Prior or Key.Home or Key.Left or Key.Up ||
						 EditorCommands.MoveToDocumentStart.InputGestures.Matches(args) ||
						 EditorCommands.MoveToLineStart.InputGestures.Matches(args);
			var isEnd = noModifiers && args.Key is Key.Next or Key.End or Key.Right or Key.Down ||
						EditorCommands.MoveToDocumentEnd.InputGestures.Matches(args) ||
						EditorCommands.MoveToLineEnd.InputGestures.Matches(args);

			// these cases are usually handled natively, but if we're just entering a field, the
			// text doesn't get fully ctrl+A'd, and in the case of a single line won't do anything at all

			var selectAllOnNativeNavKey =
				!isEnter &&
				(allSelected && noModifiers && args.Key is Key.Prior or Key.Next or Key.Up or Key.Down ||
				allSelected && shift && args.Key is Key.Up or Key.Down);

			// we just escape the grid completely on any arrow-upward/left if the cursor is at position 0,
			// or downward/right if the cursor is at the end and there's no selection.

			if (isEnter || selectAllOnNativeNavKey ||
				(isHome && selection.StartOffset == 0 && selection.Length == 0) ||
				(isEnd && selection.StartOffset == text.Length && selection.Length == 0) ||
				(noModifiers | shift) && args.Key == Key.Tab)
			{
				// The key is forwarded so the grid can navigate only after a successful commit;
				// the key is consumed either way, so a failed commit leaves the editor open.
				if (GridClient.Grid.CommitEdit())
					GridClient.Grid.ForwardKeyDown(args);

				args.Handled = true;
				return;
			}

			if (args.Key == Key.F2 && noModifiers && allSelected)
			{
				args.Handled = true;
				// F2 with everything selected collapses the selection to a caret at the start.
				selection.StartOffset = selection.EndOffset = 0;
				return;
			}

			if (args.Key == Key.Escape && noModifiers && IsFocusedForReal)
			{
				// The first Escape after changes restores _initialText as a replacement that keeps
				// the selection and revalidates without writing to the source; a discard message
				// with the undo gesture appears only when the undo stack holds more than two
				// entries.
				var changed = Document.CurrentSnapshot.GetText(LineTerminator.CarriageReturnNewline) != _initialText;

				if (changed)
				{
					Document.SetText(TextChangeTypes.TextReplacement, _initialText, new TextChangeOptions { RetainSelection = true });
					GetBindingExpression(TextProperty).ValidateWithoutUpdate();

					if (Document.UndoHistory.UndoStack.Count > 2)
						GridClient.SetEditorMessage("Cell edits discarded. " + Undo.GetGestureString() + " to undo.");

					return;
				}

				// When the text is unchanged, the edit is cancelled only while the undo stack
				// holds two entries or fewer, and the selection is then reduced to the current
				// cell.
				if (Document.UndoHistory.UndoStack.Count > 2)
					return;

				GridClient.Grid.CancelEdit();
				GridClient.Grid.SelectedCells.Clear();
				GridClient.Grid.SelectedCells.Add (GridClient.Grid.CurrentCell);
			}
		}

		protected override Size MeasureOverride(Size constraint)
		{
			// this helps properly "shrink to fit"
			if (Column.GridClient.Grid.ActualWidth > 200 && constraint.Width > Column.GridClient.Grid.ActualWidth / 2)
				constraint.Width = Column.GridClient.Grid.ActualWidth / 2;
			var presenter = this.FindParent<DataGridCellsPresenter>();
			// When the enclosing cells presenter has no fixed height (NaN), the editor is capped
			// at 124 high.
			if (presenter != null && double.IsNaN(presenter.Height))
			{
				if (constraint.Height > 124)
					constraint.Height = 124;
			}

			return base.MeasureOverride(constraint);
		}

		protected override void OnCutCopyDrag (CutCopyDragEventArgs e)
		{
			// make ctrl+c export the grid selection to the clipboard
			// when the grid has a selection

			if (e.Action == CutCopyDragAction.Copy && GridClient.HasGridSelection)
			{
				e.Handled = true;
				GridClient.GridExporter.ExportToClipboard(false);
				return;
			}

			base.OnCutCopyDrag(e);
		}
	}
}
